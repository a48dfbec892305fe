/*
 * Reads one burst of up to 100 bytes on each GetWeight call and looks for a line that starts with
 * ST, US, SU or UT. It takes the third space-separated field of that line as the weight. Every
 * rejected input returns -1.
 */
using System;
using System.Text;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_jianyu : n_device_scale_comm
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
            int length = this._COMx.Read(buffer, 0, 100);
            string Weight = Encoding.Default.GetString(buffer, 0, length);
            WeigthInfo = Weight;

            // Fewer than 10 characters is rejected before any line is searched. Only the first
            // matching line is used.
            if (Weight.Length < 10)
                return -1;
            string[] infos = Weight.Split('\n');
            foreach (var info1 in infos)
            {
                if (info1.StartsWith("ST") || info1.StartsWith("US") || info1.StartsWith("SU") || info1.StartsWith("UT"))
                {
                    stb = info1;
                    break;
                }
            }
            if (stb.Length < 10) return -1;
            string[] infos2 = stb.Split(' ');
            if (infos2.Length < 3) return -1;
            // "STN" maps to the normal status text. Any other first field becomes the status
            // unchanged.
            status = infos2[0] == "STN" ? "正常" : infos2[0];
            // T and t are removed and W or w become a minus sign. For example the line "STN GS
            // 012.345" gives 12.345.
            str = infos2[2].Replace("T", "").Replace("t", "").Replace("W", "-").Replace("w", "-");
            if (str.IsNumber())
            {
                NetWeight = decimal.Parse(str);
                this.ReadTime = System.DateTime.Now;
                return NetWeight;
            }
            return -1;
        }
    }
}
