using System;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// The scale sends space-separated text. The last field is an integer in thousandths, so "ST
    /// 1234" means 1.234.
    /// </summary>
    public class n_device_scale_dh2 : n_device_scale_comm
    {
        //重写父类的声明事件方法
        protected override void COMx_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            string ls_weight_info = string.Empty;
            string strtemp = string.Empty;
            byte[] data = new byte[100];
            string[] strs = null; ;

            if (this._COMx == null) return;

            // NetWeight and status keep their last values until a message parses, so a short or
            // bad message leaves the last known weight in place.

            int lint = this._COMx.Read(data, 0, 100);
            // 获得实际字符串
            string wu_chuan = Encoding.Default.GetString(data, 0, lint);

            if (wu_chuan.Length < 3)
                return;

            try
            {
                // 截取获得的最后一次实际上传的数据
                WeigthInfo = wu_chuan;

                strs = wu_chuan.Trim().Replace("\r\n", "").Replace("\n", "").Split(' ');

                // An integer in thousandths becomes a decimal weight. For example 1234 * 0.001 =
                // 1.234.
                decimal value = (int.Parse(strs[strs.Length - 1]) * (decimal)0.001);

                NetWeight = value;
                ReadTime = System.DateTime.Now;

                status = "正常";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public override decimal GetWeight()
        {
            string ls_weight_info = string.Empty;
            string cs_item = string.Empty;
            byte[] readBuffer = new byte[100];
            string[] temp_arr = null;

            // This returns the cached NetWeight when no port exists, so the direct read below
            // runs only when _COMx is set.
            if (this._COMx == null) return NetWeight;
            status = "";
            NetWeight = -1;

            // 接收读取串口数据列表
            // 一次性读取缓冲区的所有数据（最大只能有一个字符串的大小）
            int lint = this._COMx.Read(readBuffer, 0, 100);

            // 获得实际字符串
            string wu_chuan = Encoding.Default.GetString(readBuffer, 0, lint);

            if (wu_chuan.Length < 3)
                return -1;

            // 截取获得的最后一次实际上传的数据
            WeigthInfo = wu_chuan;

            temp_arr = wu_chuan.Trim().Replace("\r\n", "").Replace("\n", "").Split(' ');

            int li_grams;
            if (!int.TryParse(temp_arr[temp_arr.Length - 1], out li_grams)) return -1;
            decimal lwe_value = (li_grams * (decimal)0.001);

            NetWeight = lwe_value;

            ReadTime = System.DateTime.Now;

            status = "正常";

            return NetWeight;
        }
    }
}
