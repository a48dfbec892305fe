// Part of the HQ server stand-in: the face-pay authinfo service (POST /wxpayface/authinfo on the HTTP
// port), which the till's WxpayFaceJalmevik reaches through the settings' host lookup. The company's
// face-pay account is the server database's system_config row 正禾支付 ({"appid":…,"SecretKey":…});
// a request signed with its secret gets an authinfo for the device, signed the same way.
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace HqServer;

public static class FaceAuth
{
    public static Row Answer(Row body)
    {
        Row cfg;
        using (var c = new MySqlConnection(new MySqlConnectionStringBuilder(Program.DbConnection) { Database = Program.DefaultDb() }.ConnectionString))
        {
            c.Open();
            using var cmd = new MySqlCommand("select message from system_config where code='正禾支付' limit 1", c);
            cfg = Json.ParseRow(cmd.ExecuteScalar() as string ?? "{}");
        }
        var secret = cfg.Str("SecretKey");
        if (secret == "" || cfg.Str("appid") != body.Str("corpcode") || Sign(body, secret) != body.Str("sign"))
            return new Row { ["return_code"] = "FAILURE", ["return_msg"] = "商户未开通刷脸支付或签名错误" };
        var reply = new Row
        {
            ["return_code"] = "SUCCESS", ["authinfo"] = Guid.NewGuid().ToString("N"), ["expires_in"] = "3600",
            ["appid"] = cfg.Str("appid"), ["mch_id"] = cfg.Str("mch_id"), ["sub_mch_id"] = cfg.Str("sub_mch_id")
        };
        reply["sign"] = Sign(reply, secret);
        return reply;
    }

    /// <summary>As the till signs: the non-empty values in key order as k=v&amp;…&amp;key=secret, MD5 in upper-case hex.</summary>
    static string Sign(Row r, string secret) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(string.Concat(
        r.Where(kv => kv.Key != "sign" && Json.Text(kv.Value) != "").OrderBy(kv => kv.Key, StringComparer.Ordinal)
         .Select(kv => kv.Key + "=" + Json.Text(kv.Value) + "&")) + "key=" + secret)));
}
