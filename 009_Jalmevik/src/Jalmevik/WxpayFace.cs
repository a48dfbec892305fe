/*
 * Face-payment support through a native SDK DLL. WxpayFaceAPI sends each command as a UTF-8 JSON
 * dictionary carrying cmd, version and a unix timestamp, and parses the JSON reply into an xdic.
 * WxpayFace keeps an authorization string obtained by sending the SDK's raw data to a server. It
 * uses that string to fetch a face code and to report payment results. Each subclass calls its own
 * server, signs its own requests and records the app and merchant ids. Results travel as
 * dictionaries carrying return_code and return_msg.
 */
using g;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmevik
{
    /// <summary>
    /// 刷脸账户管理
    /// </summary>
    public abstract class WxpayFace
    {
        /// <summary>
        /// Store and device values come from subclass constructors. The app and merchant ids are
        /// set by get_wxpayface_authinfo on each successful refresh.
        /// </summary>
        protected string __storeid = null;
        protected string __storename = null;
        protected string __deviceid = null;
        private string __authinfo = null;
        private DateTime __authinfo_expiretime = DateTime.MinValue;
        protected string __appid = null;
        protected string __subappid = null;
        protected string __mchid = null;
        protected string __submchid = null;

        /// <summary>
        /// 初始化
        /// </summary>
        public static void init()
        {
            WxpayFaceAPI.initWxpayface();
        }

        /// <summary>
        /// 释放
        /// </summary>
        public static void release()
        {
            WxpayFaceAPI.releaseWxpayface();
        }

        /// <summary>
        /// 获取刷脸的认证码
        /// </summary>
        public xdic getauthcode()
        {
            // A failed authorization result is returned unchanged. Otherwise the face code request
            // uses the ids recorded by the last refresh.
            xdic ret = getwxpayfaceauthinfo();
            if (!wx_ext.returnok(ret))
                return ret;
            return WxpayFaceAPI.getWxpayfaceCode(__appid, __mchid, __subappid, __submchid, __storeid, ret.str("authinfo"));
        }

        /// <summary>
        /// 更新刷脸支付结果
        /// </summary>
        public xdic updatestatus(bool paysuccess)
        {
            xdic ret = getwxpayfaceauthinfo();
            if (!wx_ext.returnok(ret))
                return ret;
            return WxpayFaceAPI.updateWxpayfacePayResult(__appid, __mchid, __storeid, ret.str("authinfo"), paysuccess);
        }

        /// <summary>
        /// 获取刷脸授权信息
        /// </summary>
        private xdic getwxpayfaceauthinfo()
        {
            // Refreshes only when nothing is cached or the adjusted expiry has passed.
            if (__authinfo == null || __authinfo_expiretime < DateTime.Now)
            {
                xdic rq = WxpayFaceAPI.getWxpayfaceRawdata();
                if (!wx_ext.returnok(rq))
                    return rq;
                string rawdata = rq.str("rawdata");
                // The subclass returns null on success or an error dictionary. Both subclasses
                // first write null and DateTime.MinValue to the out fields, so after an error the
                // next call retries.
                xdic ret = get_wxpayface_authinfo(rawdata, out __authinfo, out __authinfo_expiretime);
                if (ret != null)
                    return ret;

                // Moves the expiry five minutes earlier. For example, expires_in 7200 leaves the
                // cache valid for 6900 s, so it is refreshed before the server's own expiry.
                __authinfo_expiretime = __authinfo_expiretime.AddSeconds(-5 * 60);
            }
            return new xdic { ["return_code"] = "SUCCESS", ["authinfo"] = __authinfo };
        }

        /// <summary>
        /// 获取刷脸授权信息
        /// </summary>
        protected abstract xdic get_wxpayface_authinfo(string rawdata, out string authinfo, out DateTime expiretime);
    }

    public static class WxpayFaceAPI
    {
        /// <summary>
        /// The response buffer belongs to the DLL and must be handed back through
        /// wxpayReleaseResponse.
        /// </summary>
        [DllImport("WxpayFaceSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int wxpayCallFaceService(IntPtr reqBuf, uint reqSize, out IntPtr pRespBuf, out uint pRespSize);
        [DllImport("WxpayFaceSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int wxpayReleaseResponse(out IntPtr pRespBuf);

        private static bool _init = false;

        public static event Action InitCompleted = null;
        public static string status { get; private set; } = null;

        public static void initWxpayface()
        {
            if (_init == true)
                return;
            // The flag is set before the attempt, so a failed initialization is not tried again by
            // a later call.
            _init = true;

            Action action = () => {
                var req = newbasereqdic("initWxpayface");
                var reqstr = xjson.stringify(req);
                // Each pass decrements the counter and sleeps 1 s while it is still positive. This
                // allows at most 60 calls and 59 sleeps. A first-call success still sleeps once,
                // since the counter is 59.
                int retrycount = 60;   //最多重试60次
                string resultstr = null;
                int rc;
                do
                {
                    resultstr = string.Empty;
                    rc = CallWxpayFaceService(reqstr, ref resultstr);
                    if ((retrycount -= 1) > 0)
                        System.Threading.Thread.Sleep(1000);
                } while (rc != 0 && retrycount>0);
                // status is empty on success, "code:msg" when the SDK reports failure, and a fixed
                // message when no call returned 0. InitCompleted is raised in all three cases.
                if (rc == 0)
                {
                    var result = xjson.dictify(resultstr);
                    if (result.str("return_code") == "SUCCESS")
                    {
                        status = string.Empty;
                    }
                    else
                    {
                        status = result.str("return_code") + ":" + result.str("return_msg");
                    }
                }
                else
                {
                    status = "刷脸设备初始化失败";
                }
                InitCompleted?.Invoke();
            };
            // The action runs synchronously on the caller's thread, so init can block for about a
            // minute.
            action.Invoke();
        }

        public static xdic getWxpayfaceRawdata()
        {
            return request(newbasereqdic("getWxpayfaceRawdata"));
        }

        public static xdic getWxpayfaceCode(string appid, string mchid, string subappid, string submchid, string storeid, string authinfo)
        {
            var req = newbasereqdic("getWxpayfaceCode");
            req["appid"] = appid;
            req["mch_id"] = mchid;
            // sub_appid is sent only when valid, while sub_mch_id is always sent.
            if (xapi.valid(subappid))
            {
                req["sub_appid"] = subappid;
            }
            req["sub_mch_id"] = submchid;
            req["store_id"] = storeid;
            req["face_authtype"] = "FACEPAY";
            req["authinfo"] = authinfo;
            req["face_code_type"] = "1";

            return request(req);
        }

        public static xdic updateWxpayfacePayResult(string appid, string mchid, string storeid, string authinfo, bool paysuccess)
        {
            var req = newbasereqdic("updateWxpayfacePayResult");
            req["appid"] = appid;
            req["mch_id"] = mchid;
            req["store_id"] = storeid;
            req["authinfo"] = authinfo;
            req["payresult"] = paysuccess ? "SUCCESS" : "ERROR";

            return request(req);
        }

        private static void reportInfo__()
        {
        }

        public static void reportOrder(string mchid, string submchid, string out_trade_no)
        {
            xdic req = newbasereqdic("reportOrder");
            req["mch_id"] = mchid;
            req["sub_mch_id"] = submchid;
            req["out_trade_no"] = out_trade_no;
            // The reply is discarded.
            request(req);
        }

        public static xdic releaseWxpayface()
        {
            return request(newbasereqdic("releaseWxpayface"));
        }

        private static xdic request(xdic dicreq)
        {
            string strreq = xjson.stringify(dicreq);
            string strresp = string.Empty;
            int ret = CallWxpayFaceService(strreq, ref strresp);
            // A non-zero DLL code becomes a DLL_ERROR dictionary with the code in return_msg;
            // otherwise the parsed reply is returned as is.
            if (ret != 0)
                return new xdic { ["return_code"] = "DLL_ERROR", ["return_msg"] = ret.ToString() };

            var result = xjson.dictify(strresp);

            return result;
        }

        private static xdic newbasereqdic(string cmd) => new xdic { { "cmd", cmd }, { "version", "1" }, { "now", xapi.unixtime(DateTime.Now) } };

        private static int CallWxpayFaceService(string req, ref string resp)
        {
            var reqbytes = Encoding.UTF8.GetBytes(req);
            // The request is copied without a terminator, since its length is passed explicitly.
            // The buffer is freed after the call.
            var reqintptr = Marshal.AllocHGlobal(reqbytes.Length);

            Marshal.Copy(reqbytes, 0, reqintptr, reqbytes.Length);

            int ret;
            IntPtr pRespBuf;
            uint pRespSize;
            ret = wxpayCallFaceService(reqintptr, (uint)reqbytes.Length, out pRespBuf, out pRespSize);
            // The response is copied and released only on success; on failure resp keeps whatever
            // the caller passed in.
            if (ret == 0)
            {
                byte[] bytes = new byte[pRespSize];
                Marshal.Copy(pRespBuf, bytes, 0, (int)pRespSize);
                resp = Encoding.UTF8.GetString(bytes);

                wxpayReleaseResponse(out pRespBuf);
            }

            Marshal.FreeHGlobal(reqintptr);//释放内存空间 
            return ret;
        }
    }

    public class WxpayFaceFubei : WxpayFace
    {
        public static string merchant_id = string.Empty;
        public static string store_id = string.Empty;
        public static string AppSecret = string.Empty;
        private xdic cfg = null;
        /// <summary>
        /// The store id comes from the "organ" key, and the whole dictionary is kept for the
        /// request fields.
        /// </summary>
        public WxpayFaceFubei(xdic p)
        {
            __storeid = p.GetString("organ");
            __storename = p.GetString("storename");
            __deviceid = p.GetString("deviceid");
            cfg = p;
        }

        /// <summary>
        /// 获取刷脸授权信息
        /// </summary>
        protected override xdic get_wxpayface_authinfo(string rawdata, out string authinfo, out DateTime expiretime)
        {
            string biz_content = string.Empty;

            authinfo = null;
            expiretime = DateTime.MinValue;
            string sign = string.Empty;
            string url = "https://shq-api.51fubei.com/gateway/agent";
            xdic datapost = new xdic();
            datapost["biz_content"] = "";
            datapost["vendor_sn"] = cfg.GetString("vendor_sn");
            datapost["method"] = "openapi.agent.facepay.getauthinfo";
            datapost["format"] = "json";
            datapost["sign_method"] = "md5";
            datapost["nonce"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + DateTime.Now.Ticks.ToString();
            datapost["version"] = "1.0";
            datapost["biz_content"] = "" ;
            xdic bizcontent = new xdic("merchant_id", cfg.GetString("merchant_id")
                                        , "store_id", cfg.GetString("store_id")
                                        , "store_name", cfg.GetString("store_name")
                                        , "device_id", cfg.GetString("device_id"));
            datapost["biz_content"] = bizcontent;
            // Builds the string to sign from fields sorted by key, with biz_content as JSON. For
            // example:
            // biz_content={...}&format=json&method=...&nonce=...&sign_method=md5&vendor_sn=...&version=1.0.
            // The sign field is added only afterwards, so it is not part of this string.
            var lstdata = datapost.OrderBy(s => s.Key);
            foreach (var dicItem in lstdata)
            {
                if (biz_content.Trim() == "")
                    biz_content = "";
                else
                    biz_content += "&";
                if (dicItem.Key == "biz_content")
                {

                    biz_content += string.Format("{0}={1}", dicItem.Key, xjson.to_string(dicItem.Value));
                }
                else
                {
                    biz_content += dicItem.Key + "=" + dicItem.Value;
                }
            }

            // The signature is the uppercase MD5 of that string with AppSecret appended.
            sign = xapi.md5(biz_content + cfg.GetString("AppSecret")).ToUpper();
            datapost["sign"] = sign;
            // In the posted body, biz_content is a JSON string rather than a nested object.
            datapost["biz_content"] = xjson.to_string(bizcontent);
            biz_content = xjson.to_string(datapost);
            var text = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, biz_content);
            var post_result = xjson.dictify(text);
            // An unparseable reply, a result_code other than "200", or a missing data object each
            // yields FAILURE. The server's result_message is passed on when present.
            if (post_result == null)
            {
                post_result = new xdic();
                post_result["return_code"] = "FAILURE";
                post_result["return_msg"] = "返回结果解析失败!";
                return post_result;
            }
            if (post_result.GetString("result_code") != "200")
            {
                post_result["return_code"] = "FAILURE";
                post_result["return_msg"] = post_result["result_message"];
                return post_result;
            }
            xdic dic = post_result["data"] as xdic;
            if (dic == null)
            {
                post_result["return_code"] = "FAILURE";
                post_result["return_msg"] = "返回结果解析失败2!";
                return post_result;
            }
            // On success, records the authorization, its expiry and the ids; null tells the caller
            // there was no error.
            authinfo = dic.str("authinfo");
            expiretime = DateTime.Now.AddSeconds(dic.int32("expires_in"));
            __appid = dic.str("appid");
            __subappid = dic.str("sub_appid");
            __mchid = dic.str("mch_id");
            __submchid = dic.str("sub_mch_id");
            return null;
        }
    }

    public class WxpayFaceJalmevik : WxpayFace
    {
        private string __corpcode = null;
        private string __corpsecret = null;

        public WxpayFaceJalmevik(string corpcode, string corpsecret, string store_id, string store_name, string device_id)
        {
            __storeid = store_id;
            __storename = store_name;
            __deviceid = device_id;
            __corpcode = corpcode;
            __corpsecret = corpsecret;
        }

        /// <summary>
        /// 获取刷脸授权信息
        /// </summary>
        protected override xdic get_wxpayface_authinfo(string rawdata, out string authinfo, out DateTime expiretime)
        {
            authinfo = null;
            expiretime = DateTime.MinValue;

            xdic authinforeq = new xdic
            {
                ["corpcode"] = __corpcode,
                ["nonce"] = xapi.nonce(),
                ["store_id"] = __storeid,
                ["store_name"] = __storename,
                ["device_id"] = __deviceid,
                ["rawdata"] = rawdata
            };
            // The signature covers the request fields before "sign" is added, computed with the
            // corporation secret.
            authinforeq["sign"] = Utils.HashSign(authinforeq, __corpsecret);

            string url = "https://payapi.pos-vendor.example/wxpayface/authinfo";
            string reqstr = xjson.stringify(authinforeq);
            string respstr = xhttp.postText(url, reqstr, "application/json");
            xdic resp = xjson.dictify(respstr);
            // An unsuccessful reply is returned unchanged, before any signature check.
            if (!wx_ext.returnok(resp))
                return resp;

            // Recomputes the signature over the reply with the same secret and rejects any
            // mismatch.
            var vrspsign = Utils.HashSign(resp, __corpsecret);
            if (vrspsign != resp.str("sign"))
                return new xdic { ["return_code"] = "FAILURE", ["return_msg"] = "ZG:invalid sign" };

            authinfo = resp.str("authinfo");
            expiretime = DateTime.Now.AddSeconds(resp.int32("expires_in"));
            __appid = resp.str("appid");
            __subappid = resp.str("sub_appid");
            __mchid = resp.str("mch_id");
            __submchid = resp.str("sub_mch_id");

            return null;
        }
    }
}
