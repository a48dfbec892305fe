// Stand-in for the pay API (a payment service) that 013 JalmevikPay posts to: JSON POSTs to
// /trade/pay, /trade/query and /trade/close, signed with the rule of g.Utils.HashSign (items but "sign"
// and empty ones sorted by key as "k=v&", then "key=<secret>", MD5 in upper-case hex). It refuses a
// request with a wrong sign and signs every reply the same way. A trade stays WAIT_BUYER_PAY until a
// test marks it paid: POST /paid {"trade_no":…} (TRADE_SUCCESS); an unpaid trade can be closed.
//   dotnet run --project stubs/PayApi -- [--port 3443] [--secret paysecret]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PayApi;

public static class Server
{
    static readonly Dictionary<string, Dictionary<string, object>> trades = new();

    public static void Main(string[] args)
    {
        int port = 3443;
        string secret = "paysecret";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--secret") secret = args[i + 1];
            else throw new ArgumentException("unknown option " + args[i]);
        }
        Start(port, secret);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves on http://127.0.0.1:port/ on a thread of its own; secret signs for every corpcode.</summary>
    public static void Start(int port, string secret)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, secret));
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine($"pay API stand-in on http://127.0.0.1:{port}/");
    }

    static void Answer(HttpListenerContext context, string secret)
    {
        var path = context.Request.Url.AbsolutePath.Trim('/');
        var req = new Dictionary<string, string>();
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        using (var doc = JsonDocument.Parse(reader.ReadToEnd()))
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind != JsonValueKind.Null)
                    req[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        var no = req.GetValueOrDefault("trade_no", "");
        Dictionary<string, object> reply;
        lock (trades)
        {
            trades.TryGetValue(no, out var trade);
            if (path == "paid")
            {
                if (trade != null && (string)trade["trade_status"] == "WAIT_BUYER_PAY") trade["trade_status"] = "TRADE_SUCCESS";
                reply = trade == null ? Fail("trade not found") : Ok(trade);
            }
            else if (Sign(req, secret) != req.GetValueOrDefault("sign")) reply = Fail("invalid sign");
            else if (path == "trade/pay")
            {
                if (trade == null)
                    trades[no] = trade = new Dictionary<string, object>
                    {
                        ["trade_no"] = no,
                        ["total_amount"] = int.Parse(req.GetValueOrDefault("total_amount", "0")),
                        ["trade_status"] = "WAIT_BUYER_PAY",
                    };
                reply = Ok(trade);
            }
            else if (path != "trade/query" && path != "trade/close") reply = Fail("unknown path " + path);
            else if (trade == null) reply = Fail("trade not found");
            else if (path == "trade/query") reply = Ok(trade);
            else if ((string)trade["trade_status"] == "TRADE_SUCCESS") reply = Fail("trade paid");
            else
            {
                trade["trade_status"] = "TRADE_CLOSED";
                reply = Ok(trade);
            }
            reply["nonce"] = Guid.NewGuid().ToString("N");
            reply["sign"] = Sign(reply.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString()), secret);
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} /{path} trade_no={no} -> {reply["return_code"]} {reply.GetValueOrDefault("trade_status") ?? reply["return_msg"]}");
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static Dictionary<string, object> Ok(Dictionary<string, object> trade) =>
        new(trade) { ["return_code"] = "SUCCESS" };

    static Dictionary<string, object> Fail(string msg) => new() { ["return_code"] = "FAILURE", ["return_msg"] = msg };

    static string Sign(Dictionary<string, string> dic, string secret)
    {
        var sb = new StringBuilder();
        foreach (var k in dic.Keys.OrderBy(k => k, StringComparer.Ordinal))
            if (k != "sign" && !string.IsNullOrEmpty(dic[k])) sb.Append(k).Append('=').Append(dic[k]).Append('&');
        sb.Append("key=").Append(secret);
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
