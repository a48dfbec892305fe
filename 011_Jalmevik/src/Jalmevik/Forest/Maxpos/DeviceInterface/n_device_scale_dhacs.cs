/*
 * Reads a text scale whose message starts with a six-character integer, which is divided by 1000
 * to give the weight. The event handler and readthread follow the same steps. They read up to 100
 * bytes, drop line breaks and keep the raw text in WeigthInfo, then parse it and publish the
 * result through NetWeight, ReadTime, status and OnWeightChanged. GetWeight_OLD parses one read on
 * demand using the same layout.
 */
using System;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_dhacs : n_device_scale_comm
    {
        //重写父类的声明事件方法
        protected override void COMx_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (readBuffer == null)
                readBuffer = new byte[this._COMx.ReadBufferSize + 1];

            // Each event reads at most 100 bytes into a fresh array, and any longer backlog is
            // left for the next event.
            byte[] data = new byte[100];

            // 接收读取串口数据列表
            // 一次性读取缓冲区的所有数据（最大只能有一个字符串的大小）
            int lint = this._COMx.Read(data, 0, 100);

            // 获得实际字符串
            string wu_chuan = Encoding.Default.GetString(data, 0, lint);
            wu_chuan = wu_chuan.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
            // WeigthInfo takes the text before the length check, so even a rejected message shows
            // up there.
            WeigthInfo = wu_chuan;

            if (wu_chuan.Length < 4) return;

            // Padding to 10 characters ensures Substring(0, 6) has six characters once at least
            // four remain; for example, "1250" becomes "1250" followed by six spaces.
            wu_chuan = wu_chuan.PadRight(10, ' ');

            // The weight is taken only when the first six characters, trimmed, pass
            // base_function.IsNumber.
            if (!base_function.IsNumber(wu_chuan.Substring(0, 6).Trim()))
                return;

            // The integer is scaled by 0.001: "1250  " trims to "1250" and gives 1.250.
            decimal value = (int.Parse(wu_chuan.Substring(0, 6).Trim()) * (decimal)0.001);

            NetWeight = value;

            ReadTime = System.DateTime.Now;
            status = "正常";

            // OnWeightChanged is raised only for values above -999999, after NetWeight has been
            // set.
            if (value > -999999)
            {
                //有数据输出
                decimal NetWeight2 = value;
                NetWeight = NetWeight2;
                OnWeightChanged(NetWeight2);
            }
        }

        /// <summary>
        /// Loops with no exit condition, reading 100-byte chunks and parsing them like the event
        /// handler; it ends only when Read or the parsing throws. Short or non-numeric chunks are
        /// skipped.
        /// </summary>
        protected void readthread()
        {
            string ls_weight_info = string.Empty;
            string cs_item = string.Empty;
            byte[] readBuffer = new byte[100];
            while (true)
            {
                // 一次性读取缓冲区的所有数据（最大只能有一个字符串的大小）
                int lint = this._COMx.Read(readBuffer, 0, 100);

                // 获得实际字符串
                string wu_chuan = Encoding.Default.GetString(readBuffer, 0, lint);
                wu_chuan = wu_chuan.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                WeigthInfo = wu_chuan;
                if (wu_chuan.Length < 4) continue;

                wu_chuan = wu_chuan.PadRight(10, ' ');

                if (!base_function.IsNumber(wu_chuan.Substring(0, 6).Trim()))
                    continue;

                decimal lwe_value = (int.Parse(wu_chuan.Substring(0, 6).Trim()) * (decimal)0.001);

                NetWeight = lwe_value;

                ReadTime = System.DateTime.Now;

                status = "正常";

                if (lwe_value > -999999)
                {
                    //有数据输出
                    decimal NetWeight2 = lwe_value;
                    NetWeight = NetWeight2;
                    OnWeightChanged(NetWeight2);
                }
            }
        }


        /// <summary>
        /// Reads and parses once on demand, without the IsNumber guard. A message under four
        /// characters returns -1; a read or parse failure is logged and the previous NetWeight is
        /// returned.
        /// </summary>
        public decimal GetWeight_OLD()
        {
            string ls_weight_info = string.Empty;
            string cs_item = string.Empty;
            byte[] data = new byte[100];

            // 接收读取串口数据列表
            try
            {
                // 一次性读取缓冲区的所有数据（最大只能有一个字符串的大小）
                int lint = this._COMx.Read(data, 0, 100);

                // 获得实际字符串
                string wu_chuan = Encoding.Default.GetString(data, 0, lint);
                wu_chuan = wu_chuan.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                WeigthInfo = wu_chuan;

                if (wu_chuan.Length < 4) return -1;

                wu_chuan = wu_chuan.PadRight(10, ' ');

                decimal lwe_value = (int.Parse(wu_chuan.Substring(0, 6).Trim()) * (decimal)0.001);

                NetWeight = lwe_value;

                ReadTime = System.DateTime.Now;
                status = "正常";
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }

            return NetWeight;
        }
    }
}
