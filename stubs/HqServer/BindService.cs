// Stand-in for the device-binding (sign-in) service the settings screen calls: HTTP POST of a JSON
// body to <ApiClient.BaseUrl>/ant/user/BindDevice, and /<app>/user/authen. It accepts any non-empty
// corpid, logid and password ({"ReturnCode":"OK"}) and refuses the rest ({"errmsg":…}). The face-pay
// authinfo service (FaceAuth.cs) answers on the same port.
using System.Net;
using System.Text;

namespace HqServer;

public static class BindService
{
    public static void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }) { IsBackground = true }.Start();
    }

    static void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url.AbsolutePath.TrimEnd('/');
        string text;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
        Row body;
        try { body = Json.Parse(text) as Row ?? new Row(); }
        catch (System.Text.Json.JsonException) { body = new Row(); }
        var missing = new[] { "corpid", "logid", "password" }.FirstOrDefault(k => body.Str(k) == "");
        Row reply;
        var bind = path.Equals("/ant/user/BindDevice", StringComparison.OrdinalIgnoreCase);
        if (path.Equals("/wxpayface/authinfo", StringComparison.OrdinalIgnoreCase)) reply = FaceAuth.Answer(body);
        else if (!bind && !path.EndsWith("/user/authen", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 404;
            reply = new Row { ["errmsg"] = "not found: " + path };
        }
        else if (missing != null) reply = new Row { ["errmsg"] = missing + " 不能为空" };
        else if (bind) reply = new Row { ["ReturnCode"] = "OK" };
        else reply = new Row { ["ReturnCode"] = "OK", ["window_config"] = new List<object>(), ["operator_pur"] = new List<object>() };
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {path} corpid={body.Str("corpid")} logid={body.Str("logid")} -> {reply.Str("ReturnCode")}{reply.Str("errmsg")}");
        var bytes = Encoding.UTF8.GetBytes(Json.Write(reply));
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
