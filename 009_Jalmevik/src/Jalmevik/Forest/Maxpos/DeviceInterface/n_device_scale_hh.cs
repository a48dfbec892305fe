/*
 * Reads weights through the native pos_ad_dll library's standard read rather than the serial port.
 * Open only marks the device open and connected, with no serial port or reader thread. Each
 * GetWeight call performs one native read under __DeviceLocker and maps the return code to a
 * status text. It logs the raw buffer for every outcome other than a good reading.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_hh : n_device_scale_comm
    {
        /// <summary>
        /// 以标准模式读秤数据
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        [DllImport("pos_ad_dll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int read_standard_stdcall(byte[] str);


        public override bool Open(string port)
        {
            // The library does its own port handling, so opening sets the flags and always
            // succeeds.
            IsOpen = true;
            IsConnected = true;
            return true;
        }

        public override decimal GetWeight()
        {
            int result = 0;
            byte[] ret_str = new byte[32];
            string isstatus = "";
            string weight = string.Empty;
            decimal ldec_weight = decimal.Zero;
            try
            {
                lock (__DeviceLocker)
                {
                    // The lock serialises native reads. The 32-byte buffer receives a status byte
                    // followed by ASCII weight text.
                    result = read_standard_stdcall(ret_str);

                    switch (result)
                    {
                        // -2 and -1 each set their own status text and log the code with the raw
                        // buffer. The returned weight stays 0.
                        case -2:
                            status = "过载";
                            g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            break;
                        case -1:
                            status = "欠载";
                            g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            break;

                        // 240 is the only code that can yield a weight. Bit 0 of byte 0 selects
                        // between the two status texts.
                        case 240:
                            //protocol is E1
                            isstatus = "";
                            byte p = ret_str[0];
                            if ((p & 0x01) == 0x01)
                            {
                                isstatus += "稳定";
                                status = "正常";
                            }
                            else
                            {
                                isstatus += "动态";
                                status = "异常";
                            }
                            if ((p & 0x04) == 0x04)
                            {
                                isstatus += "有皮重";
                            }
                            else
                            {
                                isstatus += "无皮重";
                            }
                            isstatus = System.Text.Encoding.Default.GetString(ret_str, 1, ret_str.Length - 1);
                            // The weight is the 7 characters after the status byte, trimmed. For
                            // example " 01.250" gives 1.250.
                            weight = System.Text.Encoding.Default.GetString(ret_str, 1, 7).Trim();
                            if (weight.IsNumber())
                            {
                                NetWeight = decimal.Parse(weight);
                                ldec_weight = NetWeight;
                                WeigthInfo = isstatus;

                            }
                            else
                            {
                                // A non-numeric weight text becomes the status itself, and
                                // NetWeight keeps its previous value.
                                status = weight;
                                g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            }
                            break;
                        default:
                            // Any other code gives a status that includes the code, for example 5
                            // produces the failure text followed by "(5)".
                            status = "失败" + "(" + result + ")";
                            g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            break;
                    }
                    // ReadTime is updated inside the lock for every return code, including
                    // failures. An exception skips it.
                    ReadTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // On an exception, status and isstatus carry the message and 0 is returned.
                isstatus = "异常" + ex.Message.ToString();
                status = "异常" + ex.Message.ToString();
                g.xerr.save_exception(ex);
            }
            Console.WriteLine(isstatus);
            // Returns the measured weight, or zero when no valid reading was taken; NetWeight holds it too.
            return ldec_weight;
        }
    }
}
