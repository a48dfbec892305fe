using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Jalmevik;
using Maxpos.Tests.Foundation;
using SSPOS;
using SSPOS.Windows;
using Xunit;

namespace Maxpos.Tests.Jobs;

// Devices behind the HQ stand-in: the bank terminal (F7 with creditcard_type 正禾软件, through the
// server's Bankmis service) and the face-pay device (刷脸支付 in the self-service till's pay dialog).
// One collection with OnlinePayTests: their stand-ins share the server database, which that class makes afresh.
[Collection(nameof(HqStandIn))]
public class DeviceTests(HqStandIn hq) : IClassFixture<HqStandIn>
{
    // posetup of the screen's key_function pointed at the stand-in for this test only.
    void Server(Till t)
    {
        t.Fun.SYS.posetup["server_name"] = "127.0.0.1";
        t.Fun.SYS.posetup["server_port"] = hq.Port.ToString();
    }

    Till Login()
    {
        MariaDb.OpenTestDatabase(HqStandIn.Database).Close();
        var t = Till.Login();
        Server(t);
        return t;
    }

    [AvaloniaFact]
    public void Bank_card_is_refused_until_the_terminal_reads_one_then_books_a_credit_card_tender()
    {
        using var t = Login();
        t.Fun.SYS.BankType = "正禾软件";
        t.Scan("6901234500011");
        var id = t.Bill.id;
        t.Press(Key.F7);
        Assert.Equal("[XX]终端未读到银行卡,交易取消", t.Alert());
        Assert.Equal("0", t.Value($"select count(*) from salestender where id={id}"));
        Till.Db.Execute($"insert into {HqStandIn.Database}.hq_bank_cards values('POS01','6222000011112222')");
        t.Press(Key.F7);
        Assert.Equal("信用卡 2.00 6222000011112222", t.Value($"select concat(payment,' ',sum_sell,' ',cardid) from salestender where id={id}"));
    }

    // The self-service till opens from the welcome page; the face code the device reads (with an
    // authinfo from the server's face-pay account) is paid online and stays unpaid until marked paid.
    [AvaloniaFact]
    public void Face_pay_in_the_self_service_till_is_paid_online_and_totals_the_sale()
    {
        using var t = Login();
        var server = MariaDb.Connect(HqStandIn.Database);
        server.Open();
        server.Execute($"create table if not exists system_config like {Till.Db.Database}.system_config");
        server.Execute("replace into system_config(corpid,code,message) values('100001','正禾支付','{\"appid\":\"wx100001\",\"SecretKey\":\"s3cret\"}')");
        server.Close();
        SessionInfo.sInfo["payapi.example"] = $"http://127.0.0.1:{hq.BindPort}";
        SessionInfo.sInfo["pType"] = "自助收银机";
        var fun = AppSettings.Fun;
        try
        {
            var welcome = new WelcomePage();
            t.Main.Navigation.SetMain(welcome);
            Till.Tap(welcome.GetLogicalDescendants().OfType<Label>().First(l => l.Content as string == "开始购物"));
            var main = t.Dialog<w_sspos_main>();
            Server(t);
            t.Fun.SYS.posetup["wfacepay"] = "微信";
            main.txtInput = "6901234500011";
            main.w_pos_main_KeyDown(null, new KeyEventArgs { Key = Key.Enter, RoutedEvent = InputElement.KeyDownEvent });
            // 确认支付 does nothing until the scanned line is on the bill.
            Assert.True(Till.Until(() => t.Bill.total > 0));
            var (id, receipt) = (t.Bill.id, t.Bill.receipt);
            main.cmbPay_Tapped(null, null);
            Till.Tap(t.Dialog<w_sspos_pay>(30000).GetLogicalDescendants().OfType<Label>().First(l => l.Content as string == "刷脸支付"));
            var billid = Till.Until(() => t.Value($"select o.billid from vip_orders o join {HqStandIn.Database}.hq_pay_orders h on h.billid=o.billid where o.receipt='{receipt}'") is var b && b != "" ? b : null);
            Assert.Equal("微支付 WAIT_BUYER_PAY", t.Value($"select concat(payment,' ',trade_status) from {HqStandIn.Database}.hq_pay_orders where billid='{billid}'"));
            Till.Db.Execute($"update {HqStandIn.Database}.hq_pay_orders set trade_status='TRADE_SUCCESS' where billid='{billid}'");
            Assert.True(Till.Until(() => t.Value($"select suspend from sales_bak where id={id}") == "9", 15000));
            Assert.Equal("微支付 2.00", t.Value($"select concat(payment,' ',sum_sell) from salestender_bak where id={id}"));
            // The till finishes the sale (receipt, uploads) after saving it, then clears the bill.
            Assert.True(Till.Until(() => t.Bill.id == 0));
            // Back to the welcome page as a customer leaves, so no screen of this till runs on.
            Till.Tap(t.Shown<w_sspos_pay>().GetLogicalDescendants().OfType<Label>().First(l => l.Content as string == "取消付款"));
            main.cmbCancel_Tapped(null, null);
            Assert.NotNull(Till.Until(() => t.Shown<WelcomePage>()));
        }
        finally
        {
            // The welcome page made a key_function of its own: the touch till's comes back.
            SessionInfo.sInfo["pType"] = "触屏收银机";
            AppSettings.Fun = fun;
        }
    }

    // What the default printer received while print ran, once done holds for it (at most 3 s), or null;
    // the printer writes to a folder of this call's own.
    static string Printed(Action print, Func<string, bool> done)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("MAXPOS_PRINT_DIR", dir);
        try
        {
            print();
            var prn = Path.Combine(dir, "default.prn");
            return Till.Until(() => File.Exists(prn) && System.Text.Encoding.GetEncoding("gbk").GetString(File.ReadAllBytes(prn)) is var x && done(x) ? x : null, 3000);
        }
        finally { Environment.SetEnvironmentVariable("MAXPOS_PRINT_DIR", null); }
    }

    // A receipt with a QR code is printed as image chunks: its text still reaches the printer.
    [Fact]
    public void A_receipt_in_image_chunks_reaches_the_printer()
    {
        var p = new Jalmevik.Forest.Maxpos.DeviceInterface.n_device_printer();
        p.Open();
        var text = Printed(() => p.Print(p.uf_print_bmp("店名\r\n[二维码]合计 2.00", "二维码"), "LPT1"), x => x.Length > 0);
        Assert.NotNull(text);
        Assert.Contains("合计 2.00", text);
    }

    // Slips sent one after another, as segment printing sends a long receipt, reach the printer in that order.
    [Fact]
    public void Slips_sent_one_after_another_print_in_that_order()
    {
        var p = new Jalmevik.Forest.Maxpos.DeviceInterface.n_device_printer();
        p.Open();
        var slips = Enumerable.Range(1, 40).Select(i => $"第{i:00}段\n").ToArray();
        var all = string.Concat(slips);
        Assert.Equal(all, Printed(() => { foreach (var slip in slips) p.Print(slip, "LPT1"); }, x => x.Length >= all.Length));
    }

    // A coupon slip with a card number and two pages prints each page once, with the card's barcode.
    [AvaloniaFact]
    public void A_coupon_slip_of_two_pages_prints_each_page_once()
    {
        using var t = Till.Login();
        var style = Path.Combine(Directory.CreateTempSubdirectory().FullName, "券.txt");
        File.WriteAllText(style, "顾客联 {card_num} {ShopName}\n</CUT>\n存根联 {card_num}\n", System.Text.Encoding.GetEncoding("gbk"));
        var coupon = new g.xdic { ["card_num"] = "9900000000001" };
        var text = Printed(() => t.Main.n_printer.uf_print_cardfq(new g.xdic { ["Result"] = new List<g.xdic> { new() { ["list"] = new List<g.xdic> { coupon } } } }, style), x => x.Contains("存根联"));
        Assert.Equal(1, text.Split("顾客联 9900000000001").Length - 1);
        Assert.Equal(1, text.Split("存根联 9900000000001").Length - 1);
    }
}
