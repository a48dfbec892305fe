/*
 * Drives a scale through the native lf_pos_dll library at 115200 baud. Open converts the COM name
 * to a port number and initialises the library. Each GetWeight call performs one native read under
 * __DeviceLocker, maps the return code to a status and parses the ASCII weight. Failures are
 * logged with the raw buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_lf : n_device_scale_comm
    {
        #region Method Block        
        public n_device_scale_lf()
        {
            // The baud rate is set in the constructor so that Open passes it to init_escale.
            this.baud = 115200;
        }
        [DllImport("lf_pos_dll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int init_escale(int port, int baud);


        [DllImport("lf_pos_dll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int read_standard(byte[] str);

        public override bool Open(string port)
        {
            int iport = 0;
            IsOpen = true;
            // "COM3" or "com3" becomes 3. A name whose remainder is not an integer makes int.Parse
            // throw, so Open fails by exception rather than returning false.
            iport = (int.Parse(port.ToLower().Replace("com", "")));
            // The result of init_escale is not checked. Open reports success in every case where
            // parsing succeeds.
            init_escale(iport, this.baud);
            IsConnected = true;
            return true;
        }
        #endregion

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
                    result = read_standard(ret_str);

                    switch (result)
                    {
                        // -2 and -1 set their own status text and log the code with the raw
                        // buffer. No weight is returned for them.
                        case -2:
                            status = "过载";
                            g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            break;
                        case -1:
                            status = "欠载";
                            g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            break;

                        // 240 is the only code that yields a weight. Bit 0 of byte 0 chooses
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
                                // A non-numeric weight text becomes the status, and NetWeight
                                // keeps its previous value.
                                status = weight;
                                g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            }
                            break;
                        default:
                            // Any other code gives a status that includes the code, for example 7
                            // produces the failure text followed by "(7)".
                            status = "失败" + "(" + result + ")";
                            g.xerr.save(new Exception("x:" + result + "\r\n" + System.Text.Encoding.Default.GetString(ret_str, 0, ret_str.Length)));
                            break;

                    }
                  
                    // ReadTime is updated inside the lock for every return code. Only an exception
                    // skips it.
                    ReadTime = DateTime.Now;

                }
            }
            catch (Exception ex)
            {
                // An exception sets status and isstatus from its message, logs it and leaves the
                // returned weight at 0.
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
