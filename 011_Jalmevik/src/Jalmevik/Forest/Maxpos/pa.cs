/*
 * Adapts a WxpayFace face-payment object to the WFacePay interface. Init records the machine MAC
 * address in C:\serial.txt when that file is absent, copies WxpayFaceAPI.status into
 * WxpayFaceStatus once initialisation completes, and starts WxpayFace.init. Each subclass calls
 * the base Init first and then builds _pay from the sys_profile settings, so GetAuthCode and
 * ReportResult need a subclass Init before use. Results come back as xdic maps.
 */
using g;
using System.IO.Ports;
using System.Text;
using System.Data;

namespace Jalmevik.Forest.Maxpos
{
    public class WxFacePay : WFacePay
    {
        protected WxpayFace _pay = null;
        public override object Init(sys_profile SYS)
        {

            string s_info_path = @"C:\serial.txt";
            // Failures writing the serial file are swallowed, so face-payment startup continues
            // without it.
            try
            {
                if (!System.IO.File.Exists(s_info_path))
                    System.IO.File.WriteAllText(s_info_path, g.xapi.mac_addr, Encoding.Default);
            }
            catch { }
            WxpayFaceAPI.InitCompleted += () => this.WxpayFaceStatus = WxpayFaceAPI.status;

            WxpayFace.init();
            return null;
        }

        public override object GetAuthCode(object obj)
        {
            g.xdic rs = new xdic();
            g.xdic rsAPI = _pay.getauthcode();
            // Only return_code SUCCESS yields errcode SUCCESS with the face_code in code;
            // otherwise the return code and message are passed through as errcode and errmsg.
            if (rsAPI.GetString("return_code") == "SUCCESS")
            {
                rs["errcode"] = "SUCCESS";
                rs["code"] = rsAPI["face_code"];
            }
            else
            {
                rs["errcode"] = rsAPI["return_code"];
                rs["errmsg"] = rsAPI["return_msg"];
            }
            return rs;
        }

        public override object Release()
        {
            WxpayFace.release();
            return null;
        }

        public override object ReportResult(object obj)
        {
            string s = obj as string;
            // Any value other than the exact string "true", including a non-string, is reported as
            // false.
            _pay.updatestatus(s == "true");
            return "ok";
        }
    }
    public class WxFacePayFubei : WxFacePay
    {
        public override object Init(sys_profile SYS)
        {
            base.Init(SYS);
            g.xdic rs = new xdic {
                ["corpid"] = SYS.corpid,
                ["organ"] = SYS.Organ,
                ["merchant _id"] = SYS.posetup["corpcode"],
                ["store_id"] = SYS.Organ,
                ["Organ_Name"] = SYS.posetup["organ_name"],
                ["storename"] = SYS.posetup["organ_name"],
                ["AppID"] = SYS.posetup["corpcode"],
                ["vendor_sn"] = "YOUR_VENDOR_SN",
                ["AppSecret"] = "YOUR_APP_SECRET",
                ["device_id"] = g.xapi.host_name
            };
            _pay = new WxpayFaceFubei(rs);
            return null;
        }
    }

    public class WxFacePayJalmevik : WxFacePay
    {

        public override object Init(sys_profile SYS)
        {
            base.Init(SYS);
            _pay = new WxpayFaceJalmevik(SYS.posetup["corpcode"], SYS.posetup["AppSecret"], SYS.Organ, SYS.posetup["ShopName"], SYS.posid);
            return null;
        }
    }
}
