/*
 * Drives a scale through ZQEBSDK.dll: Open connects with the port name and brate, and GetWeight
 * fetches a weight string, maps the library's return code to a status text and cleans the string
 * into a decimal, returning -1 whenever the code or the text is unusable.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Jalmevik.Forest.Maxpos.DeviceInterface;


public class n_device_scale_zq : n_device_scale_comm
{
    [DllImport(@"ZQEBSDK.dll", EntryPoint = "Connect")]
    public static extern bool Connect(string strPort, int nBaudrate);
    [DllImport(@"ZQEBSDK.dll", EntryPoint = "Disconnect")]
    public static extern bool Disconnect();
    [DllImport(@"ZQEBSDK.dll", EntryPoint = "SetNetWeight")]
    public static extern bool SetNetWeight();
    [DllImport(@"ZQEBSDK.dll", EntryPoint = "SetZero")]
    public static extern bool SetZero();
    [DllImport(@"ZQEBSDK.dll", EntryPoint = "GetWeight", SetLastError = true)]
    public static extern int __GetWeight(bool bIsAuto, StringBuilder pstrWeight);



    public override bool Open(string port)
    {
        var har = Connect(port, brate);
        IsConnected = har;
        return har;
    }

    public override decimal GetWeight()
    {
        StringBuilder sb = new StringBuilder();
        int bHave = 0;
        string netweight = string.Empty;

        bHave = __GetWeight(false, sb);
        switch (bHave)
        {
            case -3:
                status = "数据错误";
                break;
            case -2:
                status = "读取错误";
                break;
            case -1:
                status = "端口错误";
                break;
            case 0:
                status = "正常";
                break;
            case 1:
                status = "重量错误";
                break;
            case 2:
                status = "超重";
                break;
        }
        // Only codes 0 and -3 go on to parsing; -3 keeps its "数据错误" status until a successful
        // parse sets "正常".
        if ((bHave != 0) && (bHave != -3)) return decimal.MinusOne;

        // Lower-casing and stripping unit letters turns, for example, "00.350KG" into "00.350".
        netweight = sb.ToString().ToLower().Replace("kg", "").Replace("k", "").Replace("c", "").Replace("n", "").Replace("d", "");

        // A "00." not preceded by a digit becomes "0.", so "00.350" becomes "0.350" and "-00.5"
        // becomes "-0.5", while "100.5" is untouched.
        netweight = Regex.Replace(netweight.Replace("e", ""), @"(?<![0-9])00\.", "0.");

        if (!base_function.IsNumber(netweight))
        {
            // If base_function.IsNumber still rejects the text, one trailing character is dropped
            // and the test repeated, so "0.350g" becomes "0.350"; text of two characters or fewer
            // is tested unchanged.
            netweight = netweight.Length > 2 ? netweight.Substring(0, netweight.Length - 1) : netweight;
            if (!base_function.IsNumber(netweight))
            {
                Console.WriteLine("Error Result:" + netweight);
                return decimal.MinusOne;
            }
        }
        status = "正常";

        NetWeight = decimal.Parse(netweight);
        ReadTime = DateTime.Now;

        return NetWeight;
    }
}
