/*
 * Reads a serial scale that sends 20-byte frames beginning with the bytes 87, 71 and 84.
 * COMx_DataReceived handles port events and readthread loops until the port is closed; both read a
 * frame one byte at a time, accept the weight only when byte 11 is 80 and skip a frame whose
 * weight text equals the last one reported. GetConfig answers true for every item.
 */
using System.IO.Ports;

namespace Jalmevik.Forest.Maxpos.DeviceInterface;

public class n_device_scale_zkyt : n_device_scale_comm
{
    protected override bool GetConfig(string as_item)
    {
        bool lb_return = false;
        switch (as_item)
        {
            case "AutoRead":
                break;
        }
        lb_return = true;
        return lb_return;
    }

    protected override void COMx_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        byte[] buffer = new byte[20];
        int index = 0;
        int read_length = 0;
        if (_COMx is null) return;
        if (readBuffer is null) readBuffer = new byte[_COMx.ReadBufferSize + 1];
        using (MemoryStream ms = new MemoryStream())
        {
            // Collects up to 20 bytes one at a time, stopping early if a read returns 0; the frame
            // is then the bytes actually collected.
            while (index < 20)
            {
                read_length = _COMx.Read(buffer, index, 1);
                if (read_length == 0)
                {
                    break;
                }
                ms.Write(buffer, index, read_length);
                index++;
            }
            buffer = ms.ToArray();
        }
        if (buffer[0] == (byte)87 && buffer[1] == (byte)71 && buffer[2] == (byte)84)
        {
            // With byte 11 not 80 only the status changes; NetWeight and listeners are left alone.
            if (buffer[11] != (byte)80)
            {
                status = "重量不稳";
            }
            else
            {
                // Bytes 6 to 10 hold the weight text; for example "01250" parses to 1250, exactly
                // as sent.
                string s = System.Text.Encoding.ASCII.GetString(buffer, 6, 5);
                ReadTime = DateTime.Now;
                // Identical text ends handling before the event, so listeners hear only changes,
                // though ReadTime still advances.
                if (s == __last_info) return;
                __last_info = s;
                status = "正常";
                decimal dt = decimal.Parse(s);
                NetWeight = dt;
                OnWeightChanged(dt);
            }
        }
    }

    protected void readthread()
    {
        byte[] buffer = new byte[20];
        int index;
        int read_length = 0;
        while (true)
        {
            index = 0;

            // Checked on each pass, so closing or dropping the port ends the thread after its
            // current frame.
            if (_COMx is null || !_COMx.IsOpen) return;
            using (MemoryStream ms = new())
            {
                while (index < 20)
                {
                    read_length = _COMx.Read(buffer, index, 1);
                    if (read_length == 0)
                    {
                        break;
                    }
                    ms.Write(buffer, index, read_length);
                    index++;
                }
                buffer = ms.ToArray();
            }
            if (buffer[0] == (byte)87 && buffer[1] == (byte)71 && buffer[2] == (byte)84)
            {
                if (buffer[11] != (byte)80)
                {
                    status = "重量不稳";
                }
                else
                {
                    string s = System.Text.Encoding.ASCII.GetString(buffer, 6, 5);
                    ReadTime = DateTime.Now;
                    // Here a repeated weight moves on to the next frame instead of returning.
                    if (s == __last_info)
                    {
                        continue;
                    }
                    __last_info = s;
                    status = "正常";
                    decimal dt = decimal.Parse(s);
                    NetWeight = dt;
                    OnWeightChanged(dt);
                }
            }
        }
    }
}
