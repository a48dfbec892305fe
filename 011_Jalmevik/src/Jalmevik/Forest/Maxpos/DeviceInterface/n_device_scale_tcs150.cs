/*
 * Reads a text scale whose last space-separated token is an integer in hundredths, through both
 * the DataReceived handler and GetWeight. Both read up to 100 bytes, keep the raw text in
 * WeigthInfo and scale the token by 0.01. Neither raises OnWeightChanged; results are published
 * only through NetWeight, ReadTime and status.
 */
using System;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_tcs150 : n_device_scale_comm
    {
        //重写父类的声明事件方法
        protected override void COMx_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            string ls_weight_info = string.Empty;
            string strtemp = string.Empty;
            byte[] data = new byte[100];
            string[] strs = null;


            // status and NetWeight are reset before reading, so a short or unparsable message
            // leaves an empty status and -1 until the next good message.
            status = "";
            NetWeight = -1;

            try
            {
                int lint = this._COMx.Read(data, 0, 100);

                string wu_chuan = Encoding.Default.GetString(data, 0, lint);

                if (wu_chuan.Length < 3) return;

                WeigthInfo = wu_chuan;

                // Line breaks are removed and the text is split on spaces, so text ending in "
                // 1234" yields the token "1234", which gives 12.34.
                strs = wu_chuan.Trim().Replace("\r\n", "").Replace("\n", "").Split(' ');

                // The local NetWeight hides the property, and the next line copies it into
                // this.NetWeight. A token that is not an integer throws, and the exception is only
                // printed to the console.
                decimal NetWeight = (int.Parse(strs[strs.Length - 1]) * (decimal)0.01);

                this.NetWeight = NetWeight;
                this.ReadTime = System.DateTime.Now;
                this.status = "正常";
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
            byte[] data = new byte[100];
            string[] strs = null;



            // A cached value is returned when no port exists, so the direct read runs only when
            // _COMx is set.
            if (this._COMx == null) return NetWeight;
            // With a port present, the cached weight is discarded: status and NetWeight are reset
            // before the read, so every failure path leaves NetWeight at -1.
            status = "";
            NetWeight = -1;
            int lint = this._COMx.Read(data, 0, 100);

            // 获得实际字符串
            string wu_chuan = Encoding.Default.GetString(data, 0, lint);

            if (wu_chuan.Length < 3) return -1;

            WeigthInfo = wu_chuan;

            strs = wu_chuan.Trim().Replace("\r\n", "").Replace("\n", "").Split(' ');

            int li_value;
            // TryParse turns a bad token into a return of -1 instead of an exception.
            if (!int.TryParse(strs[strs.Length - 1], out li_value)) return -1;
            decimal lwe_value = (li_value * (decimal)0.01);

            NetWeight = lwe_value;

            ReadTime = System.DateTime.Now;

            status = "正常";

            return NetWeight;
        }
    }
}
