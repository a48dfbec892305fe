using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Jalmevik.Forest;
using Maxpos.Tests.Foundation;
using SSPOS;
using Xunit;

namespace Maxpos.Tests.Jobs;

// Functions of the seed's keymap on the touch till: a value typed into the barcode box, then the
// function's key (P 改价, J 联营单价, R 单品折让, Z 整单折让, C 卡查询) or its 功能 tile. The card
// jobs ask the HQ stand-in for the card, which holds the till's cards.
[Collection(nameof(HqStandIn))]
public class KeyTests(HqStandIn hq) : IClassFixture<HqStandIn>
{
    Till CardLogin()
    {
        var t = Till.Login();
        var server = MariaDb.OpenTestDatabase(HqStandIn.Database);
        foreach (var table in new[] { "vip_cards", "vip_customers", "vip_bags" })
            server.Execute($"create table if not exists {table} like {Till.Db.Database}.{table}; replace into {table} select * from {Till.Db.Database}.{table}");
        server.Close();
        t.Fun.SYS.posetup["server_name"] = "127.0.0.1";
        t.Fun.SYS.posetup["server_port"] = hq.Port.ToString();
        return t;
    }

    [AvaloniaFact]
    public void Price_change_sells_the_last_line_at_the_typed_price()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        t.Type("1.5");
        t.Press(Key.P);
        Assert.Equal("1.50", t.Value($"select sell_price from salesitems where id={t.Bill.id} and line_no=1"));
        Assert.Equal(1.50m, t.Bill.total);
    }

    // 联营单价 (J) is only for items without a catalogue price.
    [AvaloniaFact]
    public void Consignment_price_is_refused_on_an_item_with_a_catalogue_price()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        t.Press(Key.J);
        t.Answer<Jalmevik.Forest.w_invoice>("1.5");
        Assert.Contains("仅联营号商品才能使用联营单价功能", t.Alert());
        Assert.Equal("2.00", t.Value($"select sell_price from salesitems where id={t.Bill.id} and line_no=1"));
    }

    [AvaloniaFact]
    public void Item_rebate_takes_the_typed_amount_off_the_last_line()
    {
        using var t = Till.Login();
        t.Scan("6901234500028");
        t.Type("0.5");
        t.Press(Key.R);
        Assert.Equal("4.00", t.Value($"select sum_sell from salesitems where id={t.Bill.id} and line_no=1"));
        Assert.Equal(4.00m, t.Bill.total);
    }

    [AvaloniaFact]
    public void Bill_rebate_lowers_the_amount_due_and_a_rebate_above_it_is_refused()
    {
        using var t = Till.Login();
        t.Scan("6901234500028");
        t.Type("9");
        t.Press(Key.Z);
        Assert.Contains("折让金额错误", t.Alert());
        t.Type("1");
        t.Press(Key.Z);
        Assert.Equal("1.00", t.Value($"select rebate from sales where id={t.Bill.id}"));
        Assert.Equal(3.50m, t.Bill.pay_total);
    }

    [AvaloniaFact]
    public void Card_query_shows_the_balance_of_the_card_read()
    {
        using var t = CardLogin();
        t.Press(Key.C);
        t.Answer<w_cardinput>("8800000000000001");
        t.Answer<w_invoice>("80000001");
        var money = t.Dialog<w_cardmoney>();
        Assert.NotNull(money);
        Assert.Equal(100m, money.bf.GetDecimal("card_money"));
    }

    // Cashier 1002 has no right to 改价 (code 18): its tile asks for a supervisor, and a wrong
    // password leaves the price as it was.
    [AvaloniaFact]
    public void A_tile_without_the_right_asks_a_supervisor_and_refuses_a_wrong_password()
    {
        using var t = Till.Login("1002", "2");
        t.Scan("6901234500011");
        t.Type("1.5");
        Till.Tap(t.Main.FindControl<Button>("MoreButton1"));
        Till.Tap(t.Main.FindControl<ItemsControl>("xlist1").GetLogicalDescendants().OfType<Border>()
            .First(b => b.DataContext is g.xdic d && d.GetString("name") == "改价"));
        var authen = t.Dialog<w_authen>();
        authen.FindControl<TextBox>("Entry_Code").Text = "1001";
        authen.FindControl<TextBox>("Entry_Password").Text = "9";
        authen.Close(authen.bf);
        Assert.Contains("无效的授权用户", t.Alert());
        Assert.Equal(2.00m, t.Bill.total);
    }
}
