using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace Maxpos.Tests.Jobs;

// Item entry on the touch till: the keys go through w_pos_touch.w_pos_main_KeyDown, keymap and
// key_function as a cashier's keys do (seed keymap: F4 数量, F5 更正, F6 会员卡, D 单品折扣, B 整单折扣).
public class SaleTests
{
    [AvaloniaFact]
    public void Scan_opens_a_bill_and_adds_the_item_by_barcode()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        Assert.True(t.Bill.id > 0);
        Assert.Equal("10000001", t.Value($"select code from salesitems where id={t.Bill.id}"));
        Assert.Equal(2.00m, t.Bill.total);
    }

    // Typed by hand, the last digits of a barcode find the item (seed: BarcodeWInput YES).
    [AvaloniaFact]
    public void The_last_digits_of_a_barcode_typed_by_hand_add_the_item()
    {
        using var t = Till.Login();
        t.Scan("500011");
        Assert.Equal("10000001", t.Value($"select code from salesitems where id={t.Bill.id}"));
    }

    [AvaloniaFact]
    public void An_unknown_barcode_adds_no_line_and_says_so()
    {
        using var t = Till.Login();
        t.Scan("6999999999999");
        Assert.Contains("无效商品资料", t.Alert());
        Assert.Equal("0", t.Value($"select count(*) from salesitems where id={t.Bill.id}"));
    }

    [AvaloniaFact]
    public void Quantity_typed_before_F4_changes_the_last_line()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        t.Type("3");
        t.Press(Key.F4);
        Assert.Equal("3.0000", t.Value($"select amount from salesitems where id={t.Bill.id} and line_no=1"));
        Assert.Equal(6.00m, t.Bill.total);
    }

    [AvaloniaFact]
    public void Correct_voids_the_item_scanned_again()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        t.Scan("6901234500028");
        t.Scan("6901234500011");
        t.Press(Key.F5);
        Assert.Equal(4.50m, t.Bill.total);
        Assert.Equal("0.00", t.Value($"select sum(sum_sell) from salesitems where id={t.Bill.id} and code='10000001'"));
    }

    [AvaloniaFact]
    public void Item_and_bill_discounts_lower_the_amount_due()
    {
        using var t = Till.Login();
        t.Scan("6901234500028");
        t.Type("80");
        t.Press(Key.D);
        Assert.Equal(3.60m, t.Bill.total);
        t.Scan("6901234500011");
        t.Type("50");
        t.Press(Key.B);
        Assert.Equal(50m, decimal.Parse(t.Value($"select discount from sales where id={t.Bill.id}")));
        Assert.Equal(2.80m, t.Bill.pay_total);
    }

    [AvaloniaFact]
    public void Member_card_found_locally_is_put_on_the_bill()
    {
        using var t = Till.Login();
        var card = t.Value("select card_id from vip_cards limit 1");
        t.Scan("6901234500011");
        t.Press(Key.F6);
        t.Answer<SSPOS.w_vipcard>(card);
        Assert.True(Till.Until(() => t.Value($"select cardid from sales where id={t.Bill.id}") == card));
        Assert.Equal(t.Value("select card_face from vip_cards limit 1"), t.Bill.card_face);
        Assert.Equal("1.80", t.Value($"select sell_price from salesitems where id={t.Bill.id} and line_no=1"));
    }
}
