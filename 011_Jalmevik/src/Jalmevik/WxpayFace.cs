/*
 * Obtains face-payment codes and reports payment results through the native SDK wrapper, caching
 * one authorisation string per instance. getauthcode and updatestatus both call
 * getwxpayfaceauthinfo first. That method reuses the cached authinfo until it nears expiry;
 * otherwise it asks the SDK for rawdata and hands it to the subclass exchange. Each subclass sends
 * the exchange to a remote service, returns null on success or an error dictionary otherwise, and
 * sets the app and merchant ids that the base later passes to the SDK. init and release bracket
 * the SDK's lifetime.
 */
using g;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik;

public abstract class WxpayFace{
    protected string? __storeid = null;
    protected string? __storename = null;
    protected string? __deviceid = null;
    /// <summary>
    /// Null until the first successful exchange, and reset to null whenever a subclass exchange
    /// fails.
    /// </summary>
    private string? __authinfo = null;
    private DateTime __authinfo_expiretime = DateTime.MinValue;
    /// <summary>
    /// Set by the subclass during the exchange; the SDK calls below depend on getwxpayfaceauthinfo
    /// having run first.
    /// </summary>
    protected string? __appid = null;
    protected string? __subappid = null;
    protected string? __mchid = null;
    protected string? __submchid = null;
    public static void init(){
        WxpayFaceAPI.initWxpayface();
    }
    public static void release(){
        WxpayFaceAPI.releaseWxpayface();
    }
    public xdic getauthcode(){
        var r = this.getwxpayfaceauthinfo();
        if(!wx_ext.returnok(r)) return r;
        return WxpayFaceAPI.getWxpayfaceCode(__appid!, __mchid!, __subappid!, __submchid!, __storeid!, r.str("authinfo"));
    }
    public xdic updatestatus(bool paysuccess){
        var r = this.getwxpayfaceauthinfo();
        if(!wx_ext.returnok(r)) return r;
        return WxpayFaceAPI.updateWxpayfacePayResult(__appid!, __mchid!, __storeid!, r.str("authinfo"), paysuccess);
    }
    private xdic? getwxpayfaceauthinfo(){
        // The out arguments write directly into the cache fields, so after a failed exchange they
        // are null and MinValue and the next call retries. On success five minutes are taken off
        // the lifetime: an expires_in of 7200 triggers a refresh after 6900 seconds.
        if(__authinfo == null || __authinfo_expiretime < DateTime.Now){ //空 or 过期需要重新获取
            var r = WxpayFaceAPI.getWxpayfaceRawdata();
            if(!wx_ext.returnok(r)) return r;
            var rawdata = r.str("rawdata");
            var r2 = this.get_wxpayface_authinfo(rawdata, out __authinfo, out __authinfo_expiretime);
            if(r2 != null) //错误
                return r2;
            //time to expire.
            __authinfo_expiretime = __authinfo_expiretime.AddSeconds(-300);
        }
        return new xdic{
            ["return_code"] = "SUCCESS",
            ["authinfo"] = __authinfo
        };
    }
    /// <summary>
    /// On success, return null and set authinfo and expiretime; on failure, return an error
    /// dictionary.
    /// </summary>
    protected abstract xdic? get_wxpayface_authinfo(string rawdata, out string? authinfo, out DateTime expiretime);
}
public class WxpayFaceFubei : WxpayFace{
    private xdic cfg = null;
    /// <summary>
    /// The store id comes from "organ"; the signing step later reads its remaining request fields
    /// from the same dictionary.
    /// </summary>
    public WxpayFaceFubei(xdic p){
        this.__storeid = p.GetString("organ");
        this.__storename = p.GetString("storename");
        this.__deviceid = p.GetString("deviceid");
        this.cfg = p;
    }
    protected override xdic? get_wxpayface_authinfo(string rawdata, out string? authinfo, out DateTime expiretime)
    {
        string text = string.Empty;
        authinfo = null;
        expiretime = DateTime.MinValue;
        string signstr = string.Empty;
        string apiurl = "https://shq-api.51fubei.com/gateway/agent";
        xdic dic = new xdic();

        dic["biz_content"] = ""; // 业务参数键值,将会被转成JSON格式
        dic["vendor_sn"] = cfg.GetString("vendor_sn"); // 平台分配的唯一编码
        dic["method"] = "openapi.agent.facepay.getauthinfo"; // API名称
        dic["format"] = "json"; // 响应格式[json]
        dic["sign_method"] = "md5"; // 签名方式[md5]
        dic["nonce"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + DateTime.Now.Ticks.ToString(); //数组,随机字符串
        dic["version"] = "1.0"; // API版本[1.0]
        dic["biz_content"] = "";

        xdic p = new xdic();
        p["merchant_id"] = cfg.GetString("merchant_id"); // 富友商家ID
        p["store_id"] = cfg.GetString("store_id"); // 门店ID
        p["store_name"] = cfg.GetString("store_name"); // 门店名称
        p["device_id"] = cfg.GetString("device_id"); // 设备编号
        dic["biz_content"] = p;
        // Keys are joined in sorted order, e.g.
        // biz_content={...}&format=json&method=...&nonce=...&sign_method=md5&vendor_sn=...&version=1.0;
        // the secret is appended before the MD5 hash is taken and uppercased.
        var v = dic.OrderBy(s => s.Key);
        foreach (var kv in v)
        {
            text += (text == string.Empty) ? "" : "&";
            if (kv.Key == "biz_content")
                text += kv.Key + "=" + kv.Value.to_string();
            else
                text += kv.Key + "=" + kv.Value.ToString();
        }
        signstr = xapi.md5(text + cfg.GetString("AppSecret")).ToUpper();
        // sign is added only after hashing, so it is not part of its own input.
        dic["sign"] = signstr;
        dic["biz_content"] = p.to_string(); //业务参数必须是字符串
        text = dic.to_string();
        var s = Jalmevik.Forest.n_httpobject.GetWebMethodResult(apiurl, "POST", null, text);
        var r = xjson.dictify(s);
        // Three cases give FAILURE: an unparsable reply, a result_code other than "200" (with
        // result_message copied over), and a missing data object.
        if (r == null)
        {
            r = new xdic();
            r["return_code"] = "FAILURE";
            r["return_msg"] = "返回结果解析失败!";
            return r;
        }
        if (r.GetString("result_code") != "200")
        {
            r["return_code"] = "FAILURE";
            r["return_msg"] = r["result_message"];
            return r;
        }
        var data = r["data"] as xdic;
        if (data == null)
        {
            r["return_code"] = "FAILURE";
            r["return_msg"] = "返回结果解析失败2!";
            return r;
        }

        authinfo = data.str("authinfo");
        // expires_in is counted in seconds from now.
        expiretime = DateTime.Now.AddSeconds(data.int32("expires_in"));
        this.__appid = data.str("appid");
        this.__subappid = data.str("sub_appid");
        this.__mchid = data.str("mch_id");
        this.__submchid = data.str("sub_mch_id");
        return null;
    }
    public static string merchant_id = string.Empty; // 富友商家ID
    public static string store_id = string.Empty; // 门店ID
    public static string AppSecret = string.Empty; // 厂商密钥
}
public class WxpayFaceJalmevik : WxpayFace
{
    private string? __corpcode = null;
    private string? __corpsecret = null;

    public WxpayFaceJalmevik(string corpcode, string corpsecret, string store_id, string store_name, string device_id)
    {
        this.__storeid = store_id;
        this.__storename = store_name;
        this.__deviceid = device_id;
        this.__corpcode = corpcode;
        this.__corpsecret = corpsecret;
    }

    protected override xdic? get_wxpayface_authinfo(string rawdata, out string? authinfo, out DateTime expiretime)
    {
        authinfo = null;
        expiretime = DateTime.MinValue;

        xdic dic = new xdic();
        dic["corpcode"] = __corpcode;
        dic["nonce"] = xapi.nonce();
        dic["store_id"] = __storeid;
        dic["store_name"] = __storename;
        dic["device_id"] = __deviceid;
        dic["rawdata"] = rawdata;
        // The corp secret signs the fields set above; the same call later recomputes the reply's
        // signature for comparison.
        dic["sign"] = Utils.HashSign(dic, __corpsecret!, "sign", "key");
        
        string url = "https://payapi.example/wxpayface/authinfo";
        string s = xhttp.postText(url, xjson.stringify(dic), "application/json");
        xdic r = xjson.dictify(s);
        // Service errors are returned unchanged; a success reply whose recomputed signature
        // differs from its sign field is rejected before any of its fields are read.
        if (!wx_ext.returnok(r)) return r;
        var sign = Utils.HashSign(r, __corpsecret!, "sign", "key");
        if (sign != r.str("sign"))
            return new xdic
            {
                ["return_code"] = "FAILURE",
                ["return_msg"] = "ZG:invalid sign"
            };

        authinfo = r.str("authinfo");
        expiretime = DateTime.Now.AddSeconds(r.int32("expires_in"));
        this.__appid = r.str("appid");
        this.__subappid = r.str("sub_appid");
        this.__mchid = r.str("mch_id");
        this.__submchid = r.str("sub_mch_id");
        return null;
    }
}
