using System.Diagnostics;
using System.Runtime.CompilerServices;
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
public class HqTests(HqStandIn hq) : IClassFixture<HqStandIn>
{
    const string Server = HqStandIn.Database;

    // A key for 会员充值 (X) beside the seed's keys; posetup pointed at the stand-in for this test only.
    Till Login()
    {
        Till.Db.Execute(@"replace into keymap (ID, CORPID, POSID, CODE, PROGRAM, NOTES, KEYCODE, KEYTAG, TYPE, STATE) values
            ('POS01->14', '100001', 'POS01', '14', 'ue_key_xk', '会员充值', 88, 'X', '功能键', 0)");
        var t = Till.Login();
        if (!hq.Made)
        {
            var sql = File.ReadAllText(Path.Combine(Repo(), "stubs/HqServer/hqdb.sql")).Replace("db100001", Server).Replace("maxpos.", Till.Db.Database + ".");
            MariaDb.OpenTestDatabase(Server, fresh: true).Close();
            var p = Process.Start(new ProcessStartInfo("mariadb", $"-h127.0.0.1 -uroot -p{MariaDb.Password}") { RedirectStandardInput = true });
            p.StandardInput.Write(sql);
            p.StandardInput.Close();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            hq.Made = true;
        }
        t.Fun.SYS.posetup["server_name"] = "127.0.0.1";
        t.Fun.SYS.posetup["server_port"] = hq.Port.ToString();
        return t;
    }

    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "../../.."));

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
}
