/*
 * Wraps a native face-payment library whose single entry point takes and returns UTF-8 JSON. Each
 * public call builds a dictionary with cmd, version and a Unix timestamp, adds its own fields and
 * sends it through request. request turns a non-zero native return code into a DLL_ERROR
 * dictionary. initWxpayface runs only once per process, retries for up to about a minute, and
 * reports its outcome through status and InitCompleted. On Windows the imported functions are
 * called directly; on other systems a managed WxpayFaceSDK class receives the same arguments.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using g;
using System.Security.Policy;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik
{
    public static class WxpayFaceAPI
    {
        [DllImport("WxpayFaceSDK.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int wxpayCallFaceService(System.IntPtr reqBuf, uint reqSize, out System.IntPtr pRespBuf, out uint pRespSize);
        [DllImport("WxpayFaceSDK.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern int wxpayReleaseResponse(out System.IntPtr pRespBuf);

        /// <summary>
        /// Set before the first attempt, so a failed initialisation is not retried by later calls.
        /// </summary>
        private static bool _init = false;
        /// <summary>
        /// Null before initialisation, empty after success, and otherwise the error text.
        /// </summary>
        public static string status
        {
            get;
            private set;
        } = null;
        public static event Action InitCompleted;
        public static void initWxpayface()
        {
            if (_init)
                return;
            _init = true;
            // Runs synchronously on the caller's thread, which stays blocked through every retry.
            Action action = ()=>{
                xdic dicreq = newbasereqdic("initWxpayface");
                string str = xjson.stringify(dicreq);
                // At most 60 calls with a one-second sleep after each of the first 59, roughly a
                // minute in all.
                Int32 count = 60;   //最多60秒超时,有一个设备会超时
                string respJson = null;
                int ret;
                do
                {
                    respJson = string.Empty;
                    ret = CallWxpayFaceService(str, ref respJson);
                    if (--count > 0)
                        Thread.Sleep(1000);
                }
                while (ret != 0 && count > 0);
                if (ret == 0)
                {
                    xdic dicresp = xjson.dictify(respJson);
                    if (dicresp.str("return_code") == "SUCCESS")
                    {
                        status = string.Empty;
                    }
                    else
                    {
                        status = dicresp.str("return_code") + ":" + dicresp.str("return_msg");
                    }
                }
                else
                {
                    //错误信息
                    status = "刷脸设备初始化失败";
                }
                // Raised once status is set, for every outcome.
                InitCompleted?.Invoke();
            };
            action();
        }
        /// <summary>
        /// WxpayFace passes this rawdata to its subclass exchange to obtain authinfo.
        /// </summary>
        public static xdic getWxpayfaceRawdata()
        {
            return request(newbasereqdic("getWxpayfaceRawdata"));
        }
        //1. 设备端如果期望提升SDK对于人脸是否正确的判断能力, 可以自行使用通用人脸识别功能判断是否有人脸才调用
        //2. 设备端获取rawdata有超时可能, 失败的可以尝试重试
        public static xdic getWxpayfaceCode(string appid, string mchid, string subappid, string submchid, string storeid, string authinfo)
        {
            xdic dicreq = newbasereqdic("getWxpayfaceCode");
            dicreq["appid"] = appid;
            dicreq["mch_id"] = mchid;
            // sub_appid is sent only when subappid passes valid(); sub_mch_id is always sent.
            if (subappid.valid())
            {
                dicreq["sub_appid"] = subappid;
            }
            dicreq["sub_mch_id"] = submchid;
            dicreq["store_id"] = storeid;
            dicreq["face_authtype"] = "FACEPAY";
            dicreq["authinfo"] = authinfo;

            //自定义校验码类型,接收值为1表示二维码,接收值为2表示条码
            dicreq["face_code_type"] = "1";
            return request(dicreq);
        }
        public static xdic updateWxpayfacePayResult(string appid, string mchid, string storeid, string authinfo, bool paysuccess)
        {
            xdic dicreq = newbasereqdic("updateWxpayfacePayResult");
            dicreq["appid"] = appid;
            dicreq["mch_id"] = mchid;
            dicreq["store_id"] = storeid;
            dicreq["authinfo"] = authinfo;
            // Any unsuccessful payment is reported as ERROR.
            dicreq["payresult"] = paysuccess ? "SUCCESS" : "ERROR";
            return request(dicreq);
        }

        
        static void reportInfo__()
        {
        }
        public static void reportOrder(string mchid, string submchid, string out_trade_no)
        {
            xdic dicreq = newbasereqdic("reportOrder");
            dicreq["mch_id"] = mchid;
            dicreq["sub_mch_id"] = submchid;
            dicreq["out_trade_no"] = out_trade_no;
            // The response is discarded.
            request(dicreq);
        }
        public static xdic releaseWxpayface()
        {
            return request(newbasereqdic("releaseWxpayface"));
        }
        /// <summary>
        /// Returns the parsed reply; a non-zero native code becomes return_code DLL_ERROR with the
        /// code as return_msg.
        /// </summary>
        private static xdic request(xdic dicreq)
        {
            string strreq = xjson.stringify(dicreq);
            string strresp = string.Empty;
            var ret = CallWxpayFaceService(strreq, ref strresp);
            if (ret != 0)
                return new xdic()
                {
                    ["return_code"] = "DLL_ERROR",
                    ["return_msg"] = ret.ToString()
                };
            xdic dicresp = xjson.dictify(strresp);
            return dicresp;
        }
        private static xdic newbasereqdic(string cmd)=> new xdic
        {
            ["cmd"] = cmd,
            ["version"] = "1",
            ["now"] = xapi.unixtime(DateTime.Now)
        };
        /// <summary>
        /// Copies the UTF-8 request into unmanaged memory and calls the native entry point. On
        /// success it copies sizeresp bytes out, decodes them as UTF-8 and releases the native
        /// buffer; on failure resp is left untouched. The request buffer is freed after either
        /// outcome.
        /// </summary>
        private static int CallWxpayFaceService(string req, ref string resp)
        {
            byte[] bytereq = Encoding.UTF8.GetBytes(req);
            IntPtr p = Marshal.AllocHGlobal(bytereq.Length);
            Marshal.Copy(bytereq, 0, p, bytereq.Length);

            int ret;
            IntPtr pointerresp;
            uint sizeresp;
            // Off Windows the device is the stand-in of stubs/WxpayFace.
            ret = OperatingSystem.IsWindows() ? wxpayCallFaceService(p, (uint)(bytereq.Length), out pointerresp, out sizeresp)
                : WxpayFaceSDK.wxpayCallFaceService(p, (uint)(bytereq.Length), out pointerresp, out sizeresp);
            if (ret == 0)
            {
                byte[] byteresp = new byte[sizeresp];
                Marshal.Copy(pointerresp, byteresp, 0, (Int32)sizeresp);
                resp = Encoding.UTF8.GetString(byteresp);
                if (OperatingSystem.IsWindows()) wxpayReleaseResponse(out pointerresp); else WxpayFaceSDK.wxpayReleaseResponse(out pointerresp);
            }
            Marshal.FreeHGlobal(p);
            return ret;
        }
    }
}
