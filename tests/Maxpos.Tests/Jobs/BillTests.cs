/*
 * Drives the touch till through Till and checks the sales tables and their _bak copies after each
 * bill action. Each test opens a Till with Login and disposes it at the end. It scans an item,
 * then pays, suspends, clears, returns or totals the bill. Where the till finishes the work later,
 * Until waits on a query before the checks.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Jalmevik.Forest;
using Xunit;

namespace Maxpos.Tests.Jobs;

// Bill control on the touch till: pay and total, suspend/recall (F8), clear (F11), return (F9).
public class BillTests
{
    [AvaloniaFact]
    public void Cash_payment_totals_the_sale_into_the_bak_tables()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        var id = t.Bill.id;
        var receipt = t.Bill.receipt;
        t.Pay("10");
        // Totalling is awaited until suspend reaches 9 in sales_bak; by then the lines have left
        // salesitems for salesitems_bak.
        Till.Until(() => t.Value($"select suspend from sales_bak where id={id}") == "9");
        Assert.Equal("9", t.Value($"select suspend from sales_bak where id={id}"));
        Assert.Equal("1", t.Value($"select count(*) from salesitems_bak where id={id}"));
        Assert.Equal("现金", t.Value($"select payment from salestender_bak where id={id}"));
        Assert.NotEqual("0", t.Value($"select count(*) from sell_waste_bak where receipt='{receipt}'"));
        Assert.Equal("0", t.Value($"select count(*) from salesitems where id={id}"));
    }

    [AvaloniaFact]
    public void Cash_more_than_500_over_the_total_is_refused()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        // One scan of this item totals 2.00 (as the suspend test shows), so 503 is 501 over the
        // total, past the 500 allowed.
        t.Pay("503");
        Assert.Contains("错误的付款", t.Alert());
        // Cancelling the payment window must leave no tender row for the bill.
        Till.Tap(t.Shown<SSPOS.w_touch_pay>().GetLogicalDescendants().OfType<Avalonia.Controls.Label>().First(l => l.Content as string == "取消"));
        Assert.Equal("0", t.Value($"select count(*) from salestender where id={t.Bill.id}"));
    }

    [AvaloniaFact]
    public void Suspend_parks_the_bill_and_the_key_again_recalls_it()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        var id = t.Bill.id;
        t.Press(Key.F8);
        Assert.Equal(0, t.Bill.id);
        Assert.Equal("1", t.Value($"select suspend from sales where id={id}"));
        t.Press(Key.F8);
        Assert.Equal(id, t.Bill.id);
        Assert.Equal("0", t.Value($"select suspend from sales where id={id}"));
        Assert.Equal(2.00m, t.Bill.total);
    }

    [AvaloniaFact]
    public void Suspend_is_refused_beyond_suspend_amou()
    {
        using var t = Till.Login();
        // Five bills are parked, one per scan. The sixth F8 is refused, and that bill stays open
        // with suspend 0.
        for (int i = 0; i < 5; i++) { t.Scan("6901234500011"); t.Press(Key.F8); }
        t.Scan("6901234500011");
        t.Press(Key.F8);
        Assert.Contains("系统最大允许挂单5笔", t.Alert());
        Assert.Equal("0", t.Value($"select suspend from sales where id={t.Bill.id}"));
    }

    [AvaloniaFact]
    public void Clear_voids_the_open_bill()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        var id = t.Bill.id;
        t.Press(Key.F11);
        Assert.Equal(0, t.Bill.id);
        Assert.Equal("8", t.Value($"select suspend from sales_bak where id={id}"));
    }

    [AvaloniaFact]
    public void Clear_is_refused_while_an_external_tender_exists()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        // A 微支付 tender of 2.00 is booked directly; the test needs uf_payment to return 1 before
        // trying F11.
        Assert.Equal(1, t.Fun.uf_payment("微支付", 2.00m, "", "", "", "", "B0001"));
        t.Press(Key.F11);
        Assert.Contains("存在微支付消费,不允许清除", t.Alert());
        Assert.NotEqual(0, t.Bill.id);
    }

    [AvaloniaFact]
    public void Return_by_receipt_number_brings_back_the_sold_lines()
    {
        using var t = Till.Login();
        t.Scan("6901234500028");
        var receipt = t.Bill.receipt;
        t.Pay("5");
        // The payment window must be closed before F9 starts the return, or the key would go to
        // it.
        Assert.True(Till.Until(() => t.Shown<SSPOS.w_touch_pay>() == null));
        t.Press(Key.F9);
        t.Answer<w_invoice>(receipt);
        // The receipt chooser shows each receipt as a Grid whose DataContext is an xdic. Tapping
        // the one for the paid receipt brings its line back as type 退货.
        Till.Tap(t.Dialog<SSPOS.w_receipt_choose>().GetLogicalDescendants().OfType<Avalonia.Controls.Grid>()
            .First(g => g.DataContext is g.xdic d && d.GetString("receipt") == receipt));
        Till.Until(() => t.Value($"select count(*) from salesitems where id={t.Bill.id} and type='退货'") == "1");
        Assert.Equal("10000002", t.Value($"select code from salesitems where id={t.Bill.id} and type='退货'"));
        Assert.Equal(-1, t.Bill.ReturnGoods);
    }

    // 结帐 on a bill already paid in full totals it and stops there: no payment window, no alert.
    [AvaloniaFact]
    public void Checkout_of_a_bill_paid_in_full_totals_it_and_opens_no_payment()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        var id = t.Bill.id;
        t.Type("2");
        // Entering 2 with F1 pays the 2.00 total in full before 结帐, so checkout finds nothing left
        // to pay.
        t.Press(Key.F1);
        t.Main.WindowButton_Clicked("结帐", null);
        Assert.True(Till.Until(() => t.Value($"select suspend from sales_bak where id={id}") == "9"));
        // Pumping for 1.5 seconds gives any late alert or payment window time to appear before
        // checking that none did.
        Till.Pump(1500);
        Assert.Null(t.Shown<SSPOS.w_display_alert>());
        Assert.Null(t.Shown<SSPOS.w_touch_pay>());
    }

    // A "debug" flag in the request of a self-service payment or of the total books no tender that was never paid.
    [AvaloniaFact]
    public void A_debug_flag_in_the_request_books_no_unpaid_tender()
    {
        using var t = Till.Login();
        t.Scan("6901234500011");
        var id = t.Bill.id;
        var corpid = t.Fun.SYS.corpid;
        // corpid is swapped for 500937 only for these calls and restored in finally, so later
        // tests see the original.
        t.Fun.SYS.corpid = "500937";
        try
        {
            var dic = new g.xdic { ["receipt"] = id.ToString(), ["payment"] = "微信", ["cur_pay"] = "2.00", ["total"] = "2.00", ["debug"] = "true", ["postype"] = "正禾Android" };
            // Exceptions from uf_SServicePospay are swallowed; only the tender tables afterwards
            // decide the test.
            try { t.Fun.uf_SServicePospay(Till.Db, null, dic); } catch { }
            _ = t.Fun.uf_total(Till.Db, dic);
            Till.Pump(500);
        }
        finally { t.Fun.SYS.corpid = corpid; }
        // Neither the live tender table nor its _bak copy may hold a row for this bill.
        Assert.Equal("0", t.Value($"select count(*) from salestender where id={id}"));
        Assert.Equal("0", t.Value($"select count(*) from salestender_bak where id={id}"));
    }
}
