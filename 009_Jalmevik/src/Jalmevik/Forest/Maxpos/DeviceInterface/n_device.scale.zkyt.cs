/*
 * Reads weight frames from a scale over the serial port held by the base class and publishes each
 * new stable reading. readthread loops until the port is null or closed, collecting up to 20 bytes
 * per frame, checking for a "WGT" header and a stability flag, then parsing five ASCII characters
 * as the weight.
 */
using Velvovio;
using System;
using System.Text;
using Jalmevik.Database;
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
	//------------------------------------------------------------ 
	// Function		:zkyt - 中科亿通 天平设备, 485通讯接口
	// Configfile	:无
	//------------------------------------------------------------------------
	public class n_device_scale_zkyt:n_device_scale_comm
    {
        /// <summary>
        /// Accepts any item name and returns true; "AutoRead" has no handling of its own.
        /// </summary>
        override protected bool GetConfig(string as_item)
        {
            bool b = false;
            switch (as_item)
            {
                case "AutoRead":

                    break;
            }
            b = true;
            return b;
        }
		override protected void readthread()
		{
			byte[] cont = new byte[20];
			int bytesRead;
			int readRet = 0;
			while (true)
			{

				bytesRead = 0;

				// Closing or clearing the port elsewhere ends the thread on its next pass.
				if (_COMx == null || !_COMx.IsOpen)
					return; 

				using (var memoryStream = new System.IO.MemoryStream())
				{
					// Reads one byte per call so that a zero-byte read ends the frame early; at
					// most 20 bytes are kept.
					while (bytesRead < 20)
					{
						readRet = _COMx.Read(cont, bytesRead, 1);
						if (readRet == 0)
						{
							break;
						}
						memoryStream.Write(cont, bytesRead, readRet);
						bytesRead++;
					}
					cont = memoryStream.ToArray();
				}
				if (cont[0] != (byte)'W' || cont[1] != (byte)'G' || cont[2] != (byte)'T')
				{
					continue;
				}

				// Byte 11 must be 'P' for a stable reading; otherwise only the status changes and
				// no weight is published.
				if (cont[11] != (byte)'P')
				{
					this.status = "重量不稳";
					continue;
				}
				// Bytes 6 to 10 hold the weight text.
				var res = System.Text.Encoding.ASCII.GetString(cont, 6, 5);
                ReadTime = DateTime.Now;
				// ReadTime is refreshed first, so a repeated value still counts as a fresh read
				// but raises no event.
				if (res == __last_info)
					continue;
				__last_info = res;
				this.status = "正常";
				decimal w = decimal.Parse(res);
                NetWeight = w;
				OnWeightChanged(w);
			}
		}
	}
}
