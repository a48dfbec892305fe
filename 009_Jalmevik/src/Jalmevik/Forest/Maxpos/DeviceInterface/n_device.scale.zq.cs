/*
 * Reads weight from a scale through the native ZQEBSDK.dll library rather than parsing serial
 * frames itself. Open connects on the given port at the base class baud rate and records the
 * result in IsConnected. GetWeight then polls the library once per call, maps its return code to a
 * status text, cleans the returned text into a number and stores it in NetWeight and ReadTime. A
 * return of -1 signals that no weight was read.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using Velvovio;
using Jalmevik.Database;
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    //------------------------------------------------------------ 
    // Function		:zq - 振庆 电子秤, 通过 ZQEBSDK.dll 读取重量
    // Configfile	:无
    //------------------------------------------------------------------------
    public class n_device_scale_zq : n_device_scale_comm
    {
        [DllImport("ZQEBSDK.dll", EntryPoint = "Connect")]
        public static extern bool Connect(string strPort, int nBaudrate);

        [DllImport("ZQEBSDK.dll", EntryPoint = "Disconnect")]
        public static extern bool Disconnect();

        [DllImport("ZQEBSDK.dll", EntryPoint = "SetNetWeight")]
        public static extern bool SetNetWeight();

        [DllImport("ZQEBSDK.dll", EntryPoint = "SetZero")]
        public static extern bool SetZero();

        /// <summary>
        /// Fills the StringBuilder with the weight text and returns a status code; GetWeight always
        /// passes false as the first argument.
        /// </summary>
        [DllImport("ZQEBSDK.dll", EntryPoint = "GetWeight", SetLastError = true)]
        public static extern int __GetWeight(bool bIsAuto, StringBuilder pstrWeight);

        public override bool Open(string port)
        {
            var b = Connect(port, brate);
            this.IsConnected = b;
            return b;
        }

        public override decimal GetWeight()
        {
            StringBuilder str = new StringBuilder();
            int iret = 0;
            string rs = string.Empty;
            iret = __GetWeight(false, str);
            switch (iret)
            {
                case -3:
                    this.status = "数据错误";
                    break;
                case -2:
                    this.status = "读取错误";
                    break;
                case -1:
                    this.status = "端口错误";
                    break;
                case 0:
                    this.status = "正常";
                    break;
                case 1:
                    this.status = "重量错误";
                    break;
                case 2:
                    this.status = "超重";
                    break;
            }
            // Only 0 and -3 go on to parsing. Every other code returns -1: listed codes set a
            // status first, and unlisted codes leave the previous status unchanged.
            if(iret != 0 && iret != -3)
                return -1;
            // Strips unit letters after lowercasing, so "1.25KG" becomes "1.25"; "kg" is removed
            // before "k" alone.
            rs = str.ToString().ToLower().Replace("kg","").Replace("k", "").Replace("c","").Replace("n", "").Replace("d","");
            // A "00." not preceded by a digit becomes "0.", so "00.512" turns into "0.512" while
            // "100.5" is untouched.
            rs = Regex.Replace(rs.Replace("e", ""), @"(?<![0-9])00\.", "0.");
            if(!base_function.IsNumber(rs))
            {
                // One trailing character is dropped and the check is repeated once, so "1.25x"
                // becomes "1.25"; text of two characters or fewer is rechecked unchanged.
                if(rs.Length > 2)
                    rs = rs.Substring(0, rs.Length - 1);
                if (!base_function.IsNumber(rs))
                {
                    Console.WriteLine("Error Result:" + rs);
                    return -1;
                }
            }
            // Status is reset here, so a -3 code whose text still parses ends as normal.
            this.status = "正常";            
            NetWeight = Decimal.Parse(rs);
			ReadTime = DateTime.Now;
			return NetWeight;
        }
    }
}
