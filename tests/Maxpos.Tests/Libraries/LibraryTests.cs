using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using g;
using Jalmevik;
using Jalmevik.QueueTimer;
using Maxpos.Tests.Jobs;
using Xunit;

namespace Maxpos.Tests.Libraries;

// The pay API stand-in (stubs/PayApi), built beside the tests and started on a free port.
public sealed class PayApiStandIn : IDisposable
{
    public const string Secret = "paysecret";
    public readonly int Port = HqStandIn.FreePort();
    readonly Process process;

    public PayApiStandIn()
    {
        var dotnet = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "../../../dotnet"));
        var dir = Path.Combine(AppContext.BaseDirectory, "payapi");
        Process.Start(dotnet, $"build \"{HqStandIn.Repo()}/stubs/PayApi/PayApi.csproj\" -o \"{dir}\" -p:BaseIntermediateOutputPath=\"{dir}-obj/\" -v q -nologo").WaitForExit();
        process = Process.Start(new ProcessStartInfo(dotnet, $"\"{dir}/PayApi.dll\" --port {Port} --secret {Secret}") { RedirectStandardOutput = true });
        Assert.Contains("pay API stand-in", process.StandardOutput.ReadLine());
    }

    // A test's own call: the trade is paid.
    public void Paid(string tradeNo) =>
        new HttpClient().PostAsync($"http://127.0.0.1:{Port}/paid", new StringContent(xjson.stringify(new xdic { ["trade_no"] = tradeNo }))).Result.EnsureSuccessStatusCode();

    public void Dispose() => process.Kill();
}

// 013 used as a library, the way a caller would: a QueueTimer with its status server and WebSocket,
// and JalmevikPay against the pay API stand-in.
public class LibraryTests(PayApiStandIn pay) : IClassFixture<PayApiStandIn>
{
    static xdic Next(BlockingCollection<xdic> got) => got.TryTake(out var dic, 10000) ? dic : null;

    // The status page's way in: /status/port (asked twice on one connection) names the WebSocket.
    [Fact]
    public void A_queue_runs_two_actions_in_order_and_reports_them_on_the_status_websocket()
    {
        var ran = new List<string>();
        using var qt = new QueueTimer();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var port = http.GetStringAsync("http://127.0.0.1:7290/status/port").Result;
        Assert.Equal(port, http.GetStringAsync("http://127.0.0.1:7290/status/port").Result);
        var got = new BlockingCollection<xdic>();
        var ws = new ForestWebSocketClient();
        ws.MessageReceived += (_, dic) => got.Add(dic);
        ws.Start("ws://" + xjson.dictify(port).str("host"));
        Assert.Equal("init", Next(got)?.str("type"));
        qt.Queue(0, 0, [Title("first")] () => ran.Add("first"), [Title("second")] () => ran.Add("second"));
        var events = Enumerable.Range(0, 4).Select(_ => Next(got) is { } d ? d.str("type") + " " + d.str("name") : null).ToList();
        ws.Stop();
        Assert.Equal(new[] { "action start first", "action stop first", "action start second", "action stop second" }, events);
        Assert.Equal(new[] { "first", "second" }, ran);
    }

    // The code's pay host over plain http: the settings point it at this machine.
    [Fact]
    public void A_signed_trade_waits_until_paid()
    {
        JalmevikPay.usehost($"http://payapi2.example:{pay.Port}");
        var no = "T" + DateTime.Now.Ticks;
        var r = JalmevikPay.TradePay("100001", PayApiStandIn.Secret, no, "134567890123456789", "矿泉水", 2.00m);
        Assert.Equal("SUCCESS WAIT_BUYER_PAY 200", $"{r.str("return_code")} {r.str("trade_status")} {r.str("total_amount")}");
        Assert.Equal("WAIT_BUYER_PAY", JalmevikPay.TradeQuery("100001", PayApiStandIn.Secret, no).str("trade_status"));
        pay.Paid(no);
        r = JalmevikPay.TradeQuery("100001", PayApiStandIn.Secret, no);
        Assert.Equal("SUCCESS TRADE_SUCCESS", r.str("return_code") + " " + r.str("trade_status"));
    }

    // A reply that says paid but is signed with another key is refused.
    [Fact]
    public void A_reply_with_a_wrong_signature_is_refused()
    {
        var port = HqStandIn.FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var answer = server.GetContextAsync().ContinueWith(t =>
        {
            var reply = new xdic { ["return_code"] = "SUCCESS", ["trade_no"] = "T1", ["trade_status"] = "TRADE_SUCCESS" };
            reply["sign"] = Utils.HashSign(reply, "another key");
            var bytes = System.Text.Encoding.UTF8.GetBytes(xjson.stringify(reply));
            t.Result.Response.OutputStream.Write(bytes);
            t.Result.Response.Close();
        });
        JalmevikPay.usehost($"http://127.0.0.1:{port}");
        var r = JalmevikPay.TradeQuery("100001", PayApiStandIn.Secret, "T1");
        answer.Wait();
        Assert.Equal("FAILURE ZG:invalid sign", r.str("return_code") + " " + r.str("return_msg"));
    }
}
