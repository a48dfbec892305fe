/*
 * Replaces the frame reader with a loop that reads up to 100 bytes at a time. The first six
 * characters of each read are taken as a weight in thousandths. Each parsed value updates
 * NetWeight, ReadTime and status and raises OnWeightChanged. GetWeight_OLD performs the same parse
 * once on demand.
 */
using System;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_dhacs : n_device_scale_comm
    {
        protected override void readthread()
        {
            //具体见文档“顶尖电子称二次开发说明.doc”
            string str = string.Empty;
            string stb = string.Empty;
            byte[] buffer = new byte[100];
            while (true)
            {
                // The loop has no exit of its own. It ends when Read throws, for example after the
                // port closes, and startthread's handler logs the exception.
                int length = this._COMx.Read(buffer, 0, 100);
                string Weight = Encoding.Default.GetString(buffer, 0, length);
                Weight = Weight.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                WeigthInfo = Weight;
                if (Weight.Length < 4)
                    continue;
                // Padding to 10 characters guarantees that Substring(0, 6) has enough characters
                // once the length check has passed.
                Weight = Weight.PadRight(10, ' ');
                if (!Weight.Substring(0, 6).Trim().IsNumber()) continue;
                // For example "001250" is parsed as 1250 and scaled to 1.250.
                decimal ldec = int.Parse(Weight.Substring(0, 6).Trim()) * 0.001M;
                NetWeight = ldec;
                this.ReadTime = System.DateTime.Now;
                status = "正常";
                if (ldec > -999999M)
                {
                    var ld2 = ldec;
                    this.NetWeight = ld2;
                    this.OnWeightChanged(ld2);
                }
            }
        }

        /// <summary>
        /// Reads once and parses like readthread. It returns -1 for fewer than 4 characters, and on
        /// an exception it logs it and returns the previous NetWeight.
        /// </summary>
        public decimal GetWeight_OLD()
        {
            //具体见文档“顶尖电子称二次开发说明.doc”
            string str = string.Empty;
            string stb = string.Empty;
            byte[] buffer = new byte[100];
            try
            {
                int length = this._COMx.Read(buffer, 0, 100);
                string Weight = Encoding.Default.GetString(buffer, 0, length);
                Weight = Weight.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                WeigthInfo = Weight;
                if (Weight.Length < 4)
                    return -1;
                Weight = Weight.PadRight(10, ' ');
                decimal ldec = int.Parse(Weight.Substring(0, 6).Trim()) * 0.001M;
                this.NetWeight = ldec;
                this.ReadTime = System.DateTime.Now;
                status = "正常";

                return NetWeight;
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }
            return NetWeight;
        }
    }
}
