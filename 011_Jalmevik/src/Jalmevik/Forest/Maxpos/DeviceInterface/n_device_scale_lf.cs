/*
 * Reads a scale through the native lf_pos_dll library. Open turns the COM name into a port number
 * and passes it with baud to init_escale. GetWeight polls read_standard under __DeviceLocker and
 * decodes the return code, the flag byte and the weight text, and Zero sends the zero command.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_lf : n_device_scale_comm
    {
        /// <summary>
        /// This attribute applies to init_escale; the comment line between them does not detach it.
        /// </summary>
        [DllImport("lf_pos_dll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        //声明函数
        public static extern int init_escale(int port, int baud);

        // read_standard也可直接命名为read_standard，未加这两个参数，C#调用时会出错，所以加上。
        [DllImport("lf_pos_dll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]

        public static extern int read_standard(byte[] str);

        [DllImport("lf_pos_dll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int send_zero();

        /// <summary>
        /// Sets baud before Open, which passes it to init_escale.
        /// </summary>
        public n_device_scale_lf()
        {
            // 115200
            baud = 115200;
        }

        public override bool Open(string port)
        {
            int ln_port = 0;
            // IsOpen is set before the library is called, and init_escale's return value is not
            // checked, so Open returns true whenever the port number parses.
            this.IsOpen = true;

            // 端口号取出非数字部分
            ln_port = int.Parse(port.ToLower().Replace("com", ""));

            init_escale(ln_port, this.baud);

            this.IsConnected = true;

            return true;
        }

        public override decimal GetWeight()
        {
            //日志模块
            int readAD = 0;     // read_standard()返回值，ad采集数据
            byte[] buffer = new byte[32]; // string型充当了字符数组
            string lsTxt = "";
            string ls_weight;
            decimal ldec_weight = decimal.Zero;

            try
            {
                lock (this.__DeviceLocker)
                {
                    // Native reads are serialized by __DeviceLocker, so concurrent GetWeight calls
                    // run one at a time.
                    readAD = read_standard(buffer);

                    // Only 0xf0 produces a weight. -1, -2 and other codes set a status and log the
                    // code together with the whole buffer.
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
                            // Bit 0 of buffer[0] selects "正常" or "异常", and bit 2 selects the tare
                            // word; for example, 0x01 gives "正常" with no tare.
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

                            // The flag text is overwritten by the raw bytes 1 to 31, so WeigthInfo
                            // holds the scale's own text rather than the flag words.
                            lsTxt = Encoding.Default.GetString(buffer, 1, buffer.Length - 1);
                            // The weight text is bytes 1 to 7, trimmed before the numeric check.
                            ls_weight = Encoding.Default.GetString(buffer, 1, 7).Trim();
                            if (base_function.IsNumber(ls_weight))
                            {
                                this.NetWeight = decimal.Parse(ls_weight);
                                ldec_weight = this.NetWeight;
                                this.WeigthInfo = lsTxt;
                            }
                            else
                            {
                                // Weight text that is not numeric becomes the status, and
                                // NetWeight is left as it was.
                                this.status = ls_weight;
                                g.xerr.save(new Exception("x:" + readAD.ToString() + "\r\n" + System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length)));
                            }

                            break;
                        default:
                            this.status = "失败(" + readAD.ToString() + ")";
                            g.xerr.save(new Exception("x:" + readAD.ToString() + "\r\n" + System.Text.Encoding.Default.GetString(buffer, 0, buffer.Length)));
                            break;
                    }

                    // ReadTime is set after every native call that returns, whatever its code.
                    this.ReadTime = System.DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a status prefixed with "异常" and is logged; the method then
                // returns zero.
                lsTxt = "异常" + ex.Message.ToString();
                this.status = "异常" + ex.Message.ToString();

                g.xerr.save_exception(ex);
            }

            Console.WriteLine(lsTxt);
            // Returns the measured weight, or zero when no valid reading was taken. The reading is also published through NetWeight and status.
            return ldec_weight;
        }

        /// <summary>
        /// Sends the zero command and reports true even if send_zero throws; the command's return
        /// value is not checked.
        /// </summary>
        public override bool Zero()
        {
            try
            {
                send_zero();
            }
            catch { }

            return true;
        }
    }
}
