/*
 * Runs the Tero request/reply protocol end to end over loopback, and checks a refused HTTP
 * download. Serve accepts a single socket and answers a fixed number of requests on it in turn.
 * Before each reply it reads the head and then the body. Meanwhile one TeroClient sends every
 * request in order over the same connection.
 */
using System.Net;
using System.Net.Sockets;
using Tero;
using Xunit;

namespace Maxpos.Tests.Foundation;

// Tero request and response over a loopback socket, both ends through the program's own TeroRequest/TeroResponse.
public class TeroTests
{
    /// <summary>
    /// The order readhead, readbody, answer, flush must hold for each request, because the next
    /// request is read from the same socket. The task ends after requests replies, so its Wait
    /// shows whether all of them arrived.
    /// </summary>
    static Task Serve(TcpListener listener, int requests, Action<TeroRequest, TeroResponse> answer) => Task.Run(() =>
    {
        using var sck = listener.AcceptSocket();
        for (int i = 0; i < requests; i++)
        {
            var req = new TeroRequest { BaseSocket = sck };
            req.readhead(true);
            req.readbody();
            var res = new TeroResponse { BaseSocket = sck };
            answer(req, res);
            res.flush();
        }
    });

    [Fact]
    public void Request_and_reply_keep_action_headers_body_and_status_on_one_socket()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A body of 100,000 characters checks that a large payload arrives whole and in order.
        var big = new string('码', 100_000);
        var server = Serve(listener, 3, (req, res) =>
        {
            if (req.Action == "fail") { res.StatusCode = 500; res.Write("{\"type\":\"x\",\"message\":\"bad\"}"); return; }
            res.Write(req.Action + "|" + req.Headers["access_token"] + "|" + req.Body);
        });

        using var client = new TeroClient();
        client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        var r1 = client.GetResponse("GetString", new System.Collections.Specialized.NameValueCollection { ["access_token"] = "tok" }, "{\"sql\":\"中文\"}");
        Assert.Equal(200, r1.StatusCode);
        Assert.Equal("GetString|tok|{\"sql\":\"中文\"}", r1.Body);

        // No headers are sent on this call, so the access_token part of the echo is empty, giving
        // "echo||" followed by the body.
        Assert.Equal("echo||" + big, client.GetString("echo", big));

        // A 500 reply still carries its body to the client. This is the third request, so the
        // server task may now finish, and Wait must see it end within 5 seconds.
        var r3 = client.GetResponse("fail", null);
        Assert.Equal(500, r3.StatusCode);
        Assert.Contains("bad", r3.Body);
        Assert.True(server.Wait(5000));
        listener.Stop();
    }

    // A file the server does not have is reported as not downloaded, and no error page is saved in its place.
    [Fact]
    public void A_download_the_server_refuses_fails_and_writes_no_file()
    {
        var port = Maxpos.Tests.Jobs.HqStandIn.FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Only the first request is answered, with 404 and a text body, which DownloadFileAsync
        // must not save in place of the file.
        var answer = server.GetContextAsync().ContinueWith(c => { c.Result.Response.StatusCode = 404; c.Result.Response.OutputStream.Write("not found"u8); c.Result.Response.Close(); });
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        Assert.False(Jalmevik.FWS.fdown.DownloadFileAsync("127.0.0.1", port.ToString(), "t", "f", file, new()).Result);
        Assert.False(File.Exists(file));
        Assert.True(answer.Wait(5000));
    }
}
