/*
 * Reads one burst of up to 100 bytes from the serial port on each call. It takes the last
 * space-separated field as a gram count and returns the weight, or -1 when the data cannot be
 * used.
 */
using System;
using System.Text;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_dh2 : n_device_scale_comm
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
            string[] info=null;

            // status and NetWeight are reset first, so every early return leaves NetWeight at -1
            // and status empty.
            this.status = "";
            this.NetWeight = -1;
            int length = this._COMx.Read(buffer, 0, 100);
            string Weight = Encoding.Default.GetString(buffer, 0, length);
            // Fewer than 3 decoded characters is treated as no reading. WeigthInfo is then left as
            // it was.
            if (Weight.Length < 3)
                return -1;
            WeigthInfo = Weight;
            info= Weight.Trim().Replace("\r\n","").Replace("\n","").Split(' ');
            // The last field is an integer count of grams, so "1234" becomes 1.234 kg; a
            // non-numeric field returns -1.
            int grams;
            if (!int.TryParse(info[info.Length - 1], out grams))
                return -1;
            var ldec=grams * 0.001M;
            this.NetWeight = ldec;
            this.ReadTime = System.DateTime.Now;
            status = "正常";

            return NetWeight;
        }
    }
}
