/*
 * Reads one burst of up to 100 bytes on each GetWeight call and takes the last space-separated
 * field as an integer in hundredths. It stores and returns the scaled weight, or -1 when the data
 * cannot be used.
 */
using System;
using System.Text;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_tcs150 : n_device_scale_comm
    {
        /// <summary>
        /// 从电子称读入重量
        /// </summary>
        /// <returns>重量</returns>
        public override decimal GetWeight()
        {
            //具体见文档“顶尖电子称二次开发说明.doc”
            string str = string.Empty;
            string stb = string.Empty;
            byte[] buffer = new byte[100];
            string[] info;

            // The reset means every early return leaves NetWeight at -1 and status empty.
            this.status = "";
            this.NetWeight = -1;
            int length = this._COMx.Read(buffer, 0, 100);
            string Weight = Encoding.Default.GetString(buffer, 0, length);
            if (Weight.Length < 3)
                return -1;
            WeigthInfo = Weight;
            info = Weight.Trim().Replace("\r\n", "").Replace("\n", "").Split(' ');
            int lval;
            if (!int.TryParse(info[info.Length - 1], out lval))
                return -1;
            // For example a last field of "1234" gives 12.34, and a non-integer field returns -1
            // instead.
            var ldec=lval * 0.01M;
            this.NetWeight = ldec;
            this.ReadTime = System.DateTime.Now;
            status = "正常";

            return NetWeight;
        }

    }
}
