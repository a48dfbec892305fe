// Example: the libraries 013 (QueueTimer and its status server, ForestWebSocketServer/Client, JalmevikPay)
// and 006 (LittleTracer) used the way a caller would, each printing what it did. The pay API is the
// stand-in stubs/PayApi, started here; the trace viewer is the few lines of Viewer below.
//   dotnet run --project examples/Libraries
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using g;
using Jalmevik;
using Jalmevik.QueueTimer;
using Velvovio.Diag;

static class Program
{
    static void Main()
    {
        Queue();
        Exchange();
        Viewer();
        Pay();
    }

    static xdic Next(BlockingCollection<xdic> got) => got.TryTake(out var dic, 10000) ? dic : throw new TimeoutException();

    static void Stock() => Console.WriteLine("action Stock runs");
    static void Report() => Console.WriteLine("action Report runs");

    // Two actions on a QueueTimer (which starts the status server, 7290); /status/port names the
    // status WebSocket, which reports each action's start and stop.
    static void Queue()
    {
        using var qt = new QueueTimer();
        using var http = new HttpClient();
        var host = xjson.dictify(http.GetStringAsync("http://127.0.0.1:7290/status/port").Result).str("host");
        Console.WriteLine("status server: WebSocket at " + host);
        var got = new BlockingCollection<xdic>();
        var ws = new ForestWebSocketClient();
        ws.MessageReceived += (_, dic) => got.Add(dic);
        ws.Start("ws://" + host);
        Console.WriteLine("status WebSocket: " + Next(got).str("type"));
        qt.Queue(0, 0, Stock, Report);
        for (int i = 0; i < 4; i++)
        {
            var dic = Next(got);
            Console.WriteLine($"status WebSocket: {dic.str("type")} {dic.str("name")}");
        }
        ws.Stop();
    }

    // One JSON message each way between ForestWebSocketServer and ForestWebSocketClient.
    static void Exchange()
    {
        var server = new ForestWebSocketServer<object>();
        server.MessageReceived += (cnn, dic) =>
        {
            Console.WriteLine("server got: " + xjson.stringify(dic));
            cnn.Client.Send(xjson.stringify(new xdic { ["type"] = "reply", ["text"] = dic.str("text").ToUpper() }));
        };
        server.Start(7292);
        var got = new BlockingCollection<xdic>();
        var client = new ForestWebSocketClient();
        client.Opened += _ => client.Send(new xdic { ["type"] = "hello", ["text"] = "hello from the client" });
        client.MessageReceived += (_, dic) => got.Add(dic);
        client.Start("ws://127.0.0.1:7292");
        Console.WriteLine("client got: " + xjson.stringify(Next(got)));
        client.Stop();
        server.Stop();
    }

    // 006 sends Trace lines to its default host (through the settings: this machine) and port 7255,
    // where a viewer reads them line by line.
    static void Viewer()
    {
        var viewer = new TcpListener(IPAddress.Any, 7255);
        viewer.Start();
        LittleTracer.SendTo();
        using var cnn = viewer.AcceptTcpClient();
        Thread.Sleep(300); // the sender keeps its socket once its Connect has returned
        Trace.WriteLine("trace line 1");
        Trace.WriteLine("trace line 2");
        var reader = new StreamReader(cnn.GetStream());
        for (var line = ""; line is not (null or "trace line 2");)
            Console.WriteLine("trace viewer got: " + (line = reader.ReadLine()));
        viewer.Stop();
    }

    // TradePay, TradeQuery and TradeClose against the pay API stand-in: the code's host over plain http
    // (the settings point it at this machine), signed with the company's secret.
    static void Pay()
    {
        PayApi.Server.Start(3443, "paysecret");
        JalmevikPay.usehost(JalmevikPay.formalpayapihost.Replace("https:", "http:"));
        var no = "EX" + DateTime.Now.ToString("yyyyMMddHHmmss");
        Show("TradePay", JalmevikPay.TradePay("100001", "paysecret", no, "134567890123456789", "矿泉水", 2.00m));
        Show("TradeQuery", JalmevikPay.TradeQuery("100001", "paysecret", no));
        Show("TradeClose", JalmevikPay.TradeClose("100001", "paysecret", no));
    }

    static void Show(string call, xdic reply) =>
        Console.WriteLine($"{call}: {reply.str("return_code")} {reply.str("trade_no")} {reply.str("trade_status")}{reply.str("return_msg")}");
}
