/*
 * Reads a text scale on demand. GetReadType always reports "定时读取", so the inherited Open attaches
 * no handler and starts no thread, and each GetWeight call reads the port once and parses the
 * first status line.
 */
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_jianyu : n_device_scale_comm
    {
        public override string GetReadType(string as_type)
        {
            return "定时读取";
        }

        public override decimal GetWeight()
        {
            string ls_weight_info = string.Empty;
            string cs_item = string.Empty;
            byte[] data = new byte[100];
            string[] lsa_temp = null;

            // Reads up to 100 bytes; -1 is returned for any text too short to hold a status line.
            int lint = this._COMx.Read(data, 0, 100);

            // 获得实际字符串
            string wu_chuan = Encoding.Default.GetString(data, 0, lint);

            WeigthInfo = wu_chuan;

            if (wu_chuan.Length < 10)
                return -1;

            lsa_temp = wu_chuan.Split('\n');

            foreach (var item in lsa_temp)
            {
                // The first line starting with ST, US, SU or UT is used, and later lines are
                // ignored.
                if (item.StartsWith("ST") || item.StartsWith("US") || item.StartsWith("SU") || item.StartsWith("UT"))
                {
                    cs_item = item;
                    break;
                }
            }

            if (cs_item.Length < 10)
                return -1;

            lsa_temp = cs_item.Split(' ');

            if (lsa_temp.Length < 3)
                return -1;

            // A first field of "STN" maps to "正常"; any other first field becomes the status as it
            // is.
            status = lsa_temp[0] == "STN" ? "正常" : lsa_temp[0];

            // T is dropped and W becomes a minus sign, so "W1.500" gives -1.500; NetWeight changes
            // only when the result is numeric.
            ls_weight_info = lsa_temp[2].Replace("T", "").Replace("t", "").Replace("W", "-").Replace("w", "-");

            if (base_function.IsNumber(ls_weight_info))
            {
                NetWeight = decimal.Parse(ls_weight_info);

                ReadTime = System.DateTime.Now;

                return NetWeight;
            }
            else
                return -1;
        }
    }
}
