using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Jalmevik;
using Jalmevik.Forest;
using Maxpos.Tests.Foundation;
using SSPOS;
using Xunit;

namespace Maxpos.Tests.Jobs;

// The HQ stand-in with its database made by stubs/HqServer/hqdb.sql from the till's tables, as .ci/start
// makes db100001: the shift-end upload, a member top-up (会员充值) and the picker's goods acceptance.
// One class at a time uses the stand-in's database (each makes it afresh).
[Collection(nameof(HqStandIn))]
public class HqTests(HqStandIn hq) : IClassFixture<HqStandIn>
{
    const string Server = HqStandIn.Database;

    // posetup pointed at the stand-in for this test only.
    Till Login()
    {
        var t = Till.Login();
        MakeServer();
        t.Fun.SYS.posetup["server_name"] = "127.0.0.1";
        t.Fun.SYS.posetup["server_port"] = hq.Port.ToString();
        return t;
    }

    void MakeServer()
    {
        if (hq.Made) return;
        var sql = File.ReadAllText(Path.Combine(HqStandIn.Repo(), "stubs/HqServer/hqdb.sql")).Replace("db100001", Server).Replace("maxpos.", Till.Db.Database + ".");
        MariaDb.OpenTestDatabase(Server, fresh: true).Close();
        var p = Process.Start(new ProcessStartInfo("mariadb", $"-h127.0.0.1 -uroot -p{MariaDb.Password}") { RedirectStandardInput = true });
        p.StandardInput.Write(sql);
        p.StandardInput.Close();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        hq.Made = true;
    }

    static void EndShift(Till t)
    {
        Assert.True(Till.Until(() => t.Main.DialogPage == null));
        t.Press(Key.End);
        Assert.NotNull(Till.Until(() => t.Shown<MaxposPage>(), 30000));
    }

    [AvaloniaFact]
    public void Shift_end_uploads_a_member_sale_with_its_points()
    {
        using var t = Login();
        t.Scan("6901234500011");
        var (id, receipt) = (t.Bill.id, t.Bill.receipt);
        t.Press(Key.F6);
        t.Answer<w_vipcard>("8800000000000001");
        t.Pay("10");
        Assert.True(Till.Until(() => t.Value($"select suspend from sales_bak where id={id}") == "9", 15000));
        EndShift(t);
        Assert.NotEqual("0", t.Value($"select count(*) from {Server}.sell_waste_day where receipt='{receipt}'"));
        Assert.Equal("8800000000000001", t.Value($"select card_id from {Server}.account_integral where receipt='{receipt}'"));
        Assert.Equal("0", t.Value($"select count(*) from sell_waste_day where receipt='{receipt}'"));
        Assert.Equal("0", t.Value($"select count(*) from account_integral where receipt='{receipt}'"));
    }

    // 会员充值: the member card on the bill, the amount typed, the top-up key; paid in cash, the top-up
    // bill goes to the server, which credits the card there once.
    [AvaloniaFact]
    public void A_top_up_paid_at_the_till_credits_the_card_at_the_server()
    {
        // The top-up bill's number is the till's own form when the program is Maxpos (GetSupplyInfo).
        typeof(NoName).GetField("_ModuleFileName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "Maxpos");
        using var t = Login();
        var before = decimal.Parse(t.Value($"select card_money from {Server}.vip_cards where card_id='8800000000000001'"));
        t.Press(Key.F6);
        t.Answer<w_vipcard>("8800000000000001");
        t.Type("50");
        t.Press(Key.X);
        Assert.Equal("会员充值", t.Bill.roomid);
        t.Pay("50");
        Assert.True(Till.Until(() => t.Value($"select count(*) from {Server}.supply_fath") != "0", 15000));
        Assert.True(Till.Until(() => t.Value($"select card_money from {Server}.vip_cards where card_id='8800000000000001'") == (before + 50).ToString("0.00")));
    }

    // 用券 (Y): the member's 代金券 at the server (seed: Q0001, 5.00) pays part of 全麦面包 under the seed's
    // 收券规则; the tender goes through the bill's vip_orders row, whose dates the code writes as text.
    [AvaloniaFact]
    public void A_member_coupon_pays_part_of_the_bill_and_cash_the_rest()
    {
        using var t = Login();
        t.Scan("6901234500042");
        var id = t.Bill.id;
        t.Press(Key.F6);
        t.Answer<w_vipcard>("8800000000000001");
        t.Press(Key.Y);
        Assert.Equal("微卡券 5.00 Q0001", t.Value($"select concat(payment,' ',sum_sell,' ',cardid) from salestender where id={id}"));
        Assert.Equal("1", t.Value($"select count(*) from vip_orders where receipt='{t.Bill.receipt}'"));
        t.Pay("1.5");
        Assert.True(Till.Until(() => t.Value($"select suspend from sales_bak where id={id}") == "9", 15000));
        Assert.Equal("微卡券 5.00,现金 1.50", t.Value($"select group_concat(payment,' ',sum_sell order by line_no) from salestender_bak where id={id}"));
    }

    // The picker (智能分货程序) on the stand-in's database, its first page in a window of its own.
    void Picker(Func<Jalmevik.Ava.IIIView> first, Action<Func<Type, Control>, TeroConnection> job)
    {
        var db = Till.Db;
        MakeServer();
        var tero = new TeroConnection { Server = "127.0.0.1", Port = hq.Port.ToString(), Database = Server };
        tero.Open();
        AppSettings.sqlca = tero;
        SessionInfo.sInfo["pType"] = "智能分货程序";
        var win = new Jalmevik.Ava.MainWindow(first());
        try
        {
            win.Show();
            Till.Pump(400);
            job(t => Till.Until(() => win.GetLogicalDescendants().OfType<Control>().LastOrDefault(t.IsInstanceOfType)), tero);
        }
        finally
        {
            win.Close();
            AppSettings.sqlca = db;
            SessionInfo.sInfo["pType"] = "触屏收银机";
        }
    }

    // Login on PickerPage, the 商品验收 tile, 供应商, a product found by its barcode, 称重 and 分货 in
    // w_operation, then 单据详情 → 确认提交, which posts the bill at the server (up_exchange_process).
    [AvaloniaFact]
    public void Picker_goods_acceptance_is_sorted_and_posted_at_the_server()
    {
        PickerPage page = null;
        Picker(() => page = new PickerPage(), (shown, tero) =>
        {
            var stock = decimal.Parse(tero.GetString("select sum(amount) from shop_stock where code='10000001'"));
            page.LogID.Text = "1001";
            page.LogPass.Text = "1";
            page.cmbEnter.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            var tiles = shown(typeof(SSPOS.Windows.w_picker_main));
            Till.Tap(Till.Until(() => tiles.GetVisualDescendants().OfType<Grid>().FirstOrDefault(x => (x.DataContext as g.xdic)?.GetString("application") == "w_bill_accept")));
            var bill = (w_bill_accept)shown(typeof(w_bill_accept));
            Till.Click(bill, "供应商");
            ((w_basic_choose)shown(typeof(w_basic_choose))).Close(tero.GetSQLJSon("select code from provider where code='000001'")[0]);
            bill.ScanBarcode.Text = "6901234500011";
            bill.KeyBoardFullmap_KeyButtonClicked(null, "确定");
            Till.Until(() => bill.GetVisualDescendants().OfType<Grid>().FirstOrDefault(x => (x.DataContext as g.xobsdic)?.GetString("code") == "10000001"))
                .RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null));
            var op = (w_operation)shown(typeof(w_operation));
            Till.Click(op, "称重");
            op.txtInput.Text = "3";
            Till.Click(op, "分货");
            Till.Click(op, "完成");
            Till.Click(bill, "单据详情");
            Till.Click(shown(typeof(w_bill_detailmx)), "确认提交");
            var alert = (w_display_alert)shown(typeof(w_display_alert));
            Assert.Equal("单据提交成功!", alert.bf.GetString("error_message"));
            Till.Click(alert, "确定");
            Assert.Equal("收银员 商品验收单 3.0000", tero.GetString("select concat(f.verifier,' ',f.bill_type,' ',sum(c.amount)) from datachange_fath f join datachange_chi c on c.id=f.id group by f.id"));
            Assert.Equal(stock + 3, decimal.Parse(tero.GetString("select sum(amount) from shop_stock where code='10000001'")));
        });
    }

    // A bill the server does not hold is refused by up_exchange_process; w_bill_detailmx shows why and stays open.
    [AvaloniaFact]
    public void Submitting_a_bill_the_server_does_not_hold_shows_its_refusal()
    {
        w_bill_detailmx detail = null;
        Picker(() => detail = new w_bill_detailmx(new g.xobsdic { ["id"] = "19990101000000000", ["corpid"] = "100001", ["operator"] = "收银员" }, new List<g.xdic>()), (shown, tero) =>
        {
            Till.Click(detail, "确认提交");
            var alert = (w_display_alert)shown(typeof(w_display_alert));
            Assert.StartsWith("单据不存在", alert.bf.GetString("error_message"));
            Till.Click(alert, "确定");
            Assert.NotNull(shown(typeof(w_bill_detailmx)));
        });
    }

    // A point row whose card the till does not hold goes to the server too before the upload deletes it.
    [AvaloniaFact]
    public void Upload_sends_the_points_of_a_card_the_till_does_not_hold()
    {
        using var t = Login();
        Till.Db.Execute("delete from account_integral where kd='T18'; insert into account_integral(busdate,book_id,card_id,resume,sum_price,integral,state,kd) values(now(),'NOCARD','NOCARD','消费',10,10,1,'T18')");
        t.Fun.uf_upload(null, null);
        Assert.Equal("NOCARD", t.Value($"select card_id from {Server}.account_integral where kd='T18'"));
        Assert.Equal("0", t.Value("select count(*) from account_integral where kd='T18'"));
    }

    // Two upload passes started together send a pending top-up bill once: the card is credited once.
    [AvaloniaFact]
    public void Two_supply_passes_credit_a_pending_top_up_once()
    {
        using var t = Login();
        var before = decimal.Parse(t.Value($"select card_money from {Server}.vip_cards where card_id='8800000000000001'"));
        Till.Db.Execute("delete from supply_fath where id='T21'; delete from supply_chi where id='T21';" +
            "insert into supply_fath(id,busdate,operator,bill_type) values('T21',now(),'收银员','提货卡续款单');" +
            "insert into supply_chi(id,card_id,card_face,money,money_pre,kd,tick) values('T21','8800000000000001','8800000000000001',10,0,'T21,1',0)");
        t.Fun.uf_salesitems_supply(null, null, null);
        t.Fun.uf_salesitems_supply(null, null, null);
        Assert.True(Till.Until(() => t.Value("select ifnull(verifier,'') from supply_fath where id='T21'") != "", 15000));
        Till.Pump(2000);
        Assert.Equal((before + 10).ToString("0.00"), t.Value($"select card_money from {Server}.vip_cards where card_id='8800000000000001'"));
    }
}
