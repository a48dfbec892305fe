// Stand-in for the face-pay device's SDK (WxpayFaceSDK.dll, a native Windows library driving a camera):
// off Windows, WxpayFaceAPI sends its JSON commands here. The device starts at once; its rawdata is a
// token of this device; a face read gives a face code (a payment code: 18 digits starting 13) for the
// authinfo the caller got from its server. No face is looked at.
using System;
using System.Runtime.InteropServices;
using System.Text;
using g;

namespace Jalmevik;

static class WxpayFaceSDK
{
    [ThreadStatic] static IntPtr last;

    public static int wxpayCallFaceService(IntPtr reqBuf, uint reqSize, out IntPtr pRespBuf, out uint pRespSize)
    {
        var req = xjson.dictify(Marshal.PtrToStringUTF8(reqBuf, (int)reqSize));
        var resp = new xdic { ["return_code"] = "SUCCESS", ["return_msg"] = "" };
        switch (req.str("cmd"))
        {
            case "getWxpayfaceRawdata":
                resp["rawdata"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xapi.host_name + "|" + xapi.nonce()));
                break;
            case "getWxpayfaceCode" when req.str("authinfo") == "":
                resp["return_code"] = "PARAM_ERROR";
                resp["return_msg"] = "authinfo 为空";
                break;
            case "getWxpayfaceCode":
                resp["face_code"] = "13" + Random.Shared.NextInt64(0, 10_000_000_000_000_000).ToString("D16");
                break;
        }
        var bytes = Encoding.UTF8.GetBytes(xjson.stringify(resp));
        pRespBuf = last = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pRespBuf, bytes.Length);
        pRespSize = (uint)bytes.Length;
        return 0;
    }

    public static int wxpayReleaseResponse(out IntPtr pRespBuf)
    {
        Marshal.FreeHGlobal(last);
        pRespBuf = last = IntPtr.Zero;
        return 0;
    }
}
