/*
 * Reads a scale through the native pos_ad_dll library, polled by GetWeight. Open only marks the
 * device open and connected; it does not use the port name or call the library. Each GetWeight
 * call fills a 32-byte buffer under __DeviceLocker, maps the return code and the flag byte to a
 * status, and parses the weight text that follows the flag byte.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_hh : n_device_scale_comm
    {
        // read_standard也可直接命名为read_standard，未加这两个参数，C#调用时会出错，所以加上。
        [DllImport("pos_ad_dll.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int read_standard_stdcall(byte[] str);

        public override bool Open(string port)
        {
            // No hardware call is made here, so Open succeeds even if the library or the scale is
            // absent; problems first appear in GetWeight.
            IsOpen = true;
            IsConnected = true;
            return true;
        }

        public override decimal GetWeight()
        {
            //日志模块
            int readAD = 0;     // read_standard_stdcall()返回值，ad采集数据
            byte[] buffer = new byte[32]; // string型充当了字符数组
            string lsTxt = "";
            string ls_weight;
            decimal ldec_weight = decimal.Zero;

            try
            {
                lock (this.__DeviceLocker)
                {
                    // Native reads are serialized by __DeviceLocker.
                    readAD = read_standard_stdcall(buffer);


                    // Only 0xf0 yields a weight. -1, -2 and any other code set a status and log
                    // the return code together with the raw buffer.
                    switch (readAD)
                    {
                        case -1: // AD出现欠载
                            this.status = "欠载";
                            g.xerr.save(new Exception("x:" + readAD.ToString() + "\r\n" + System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length)));
                            break;
                        case -2: // AD出现过载
                            this.status = "过载";
                            g.xerr.save(new Exception("x:" + readAD.ToString() + "\r\n" + System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length)));
                            break;
                        case 0xf0: //AD采集正常
                            lsTxt = "";
                            // Bit 0 of buffer[0] picks the status: 0x05 has bit 0 set and gives
                            // "正常", while 0x04 does not and gives "异常". Bit 2 adds the tare word.
                            switch (buffer[0] & 0x1)
                            {
                                case 1:  //稳定
                                    lsTxt += "稳定";
                                    this.status = "正常";
                                    break;
                                default: //动态
                                    lsTxt += "动态";
                                    this.status = "异常";
                                    break;
                            }

                            if ((buffer[0] & 0x4) == 0x4)
                                lsTxt += "有皮重";
                            else
                                lsTxt += "无皮重";

                            // The flag words built above are replaced by the raw text of bytes 1
                            // to 31, and that raw text is what WeigthInfo receives.
                            lsTxt = System.Text.Encoding.Default.GetString(buffer, 1, buffer.Length - 1);
                            // The weight is bytes 1 to 7, trimmed; for example, " 1.2345" parses
                            // to 1.2345.
                            ls_weight = System.Text.Encoding.Default.GetString(buffer, 1, 7).Trim();
                            if (base_function.IsNumber(ls_weight))
                            {
                                this.NetWeight = decimal.Parse(ls_weight);
                                ldec_weight = this.NetWeight;
                                this.WeigthInfo = lsTxt;
                            }
                            else
                            {
                                // Weight text that is not numeric becomes the status itself, and
                                // NetWeight keeps its old value.
                                this.status = ls_weight;
                                g.xerr.save(new Exception("x:" + readAD.ToString() + "\r\n" + System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length)));
                            }
                            break;
                        default:
                            this.status = "失败(" + readAD.ToString() + ")";
                            g.xerr.save(new Exception("x:" + readAD.ToString() + "\r\n" + System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length)));
                            break;
                    }

                    // ReadTime advances for every return code, not only for successful reads.
                    this.ReadTime = System.DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // A thrown exception, such as DllNotFoundException when the library is missing,
                // becomes a status prefixed with "异常" and is logged.
                lsTxt = "异常" + ex.Message.ToString();
                this.status = "异常" + ex.Message.ToString();
                g.xerr.save_exception(ex);
            }

            Console.WriteLine(lsTxt);
            // Returns the measured weight, or zero when no valid reading was taken. The reading is also published through NetWeight and status.
            return ldec_weight;
        }
    }
}
