/*
 * Reads one serial frame of up to 100 bytes and parses the weight from six text bytes starting at
 * offset 3. Some header byte values make it return -1 without changing NetWeight or status.
 */
using System;
using System.Text;
using System.Runtime;
using System.IO.Ports;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_barsit : n_device_scale_comm
    {
        public override decimal GetWeight()
        {
            string ls = string.Empty;
            string test = string.Empty;

            byte[] readBuffer = new byte[100];
            int jh = 1;
            decimal weight = 0.0M;

            string ls_ok = "异常";
            // Fills at most 100 bytes into a fresh zeroed buffer. The checks below read only
            // indexes 0 to 8.
            int num_read = _COMx.Read(readBuffer, 0, 100);    //0.1S
            if (readBuffer[0] == 0x01)
            {
                return -1;
            }
            else if (readBuffer[1] == 0x02)
            {
                return -1;
            }
            else if (readBuffer[2] == 0x46)
            {
                return -1;
            }
            else if (readBuffer[2] == 0x55)
            {
                return -1;
            }
            else if(readBuffer[3] == 0x2D)
            {
                jh = -1;
            }

            //从设备指令地址之后开始,重量占6字节
            string sDate = System.Text.Encoding.Default.GetString(readBuffer, 3, 6);

            ls = sDate.Trim();
            WeigthInfo = ls;
            try
            {
                // "异常" is set before parsing. If Parse throws, status stays "异常" and -1 is
                // returned.
                status = ls_ok;
                weight = decimal.Parse(ls) * jh;

                NetWeight = decimal.Parse(ls);
                ReadTime = DateTime.Now;
                status = "正常";
                return NetWeight;
            }
            catch
            {
                return -1;
            }
        }
    }
}
