/*
 * Drives a scale through two paths: GetWeight polls the native ScaleLib.dll for a weight string, a
 * tare string and state flags, and COMx_DataReceived parses fixed 31-byte frames arriving on the
 * serial port. Open turns a port name into a number for OpenPort and runs Config(true) once the
 * port opens. Both paths store the weight in NetWeight, set status and raise OnWeightChanged. The
 * _index field carries a partly read frame from one DataReceived event to the next, and a failed
 * serial read reports zero and closes the device.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface;

public class n_device_scale_qh : n_device_scale_comm
{
    public delegate void pFunCallback(IntPtr data, int length, IntPtr net);
    [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
    public extern static IntPtr Load_library(string strName);
    [DllImport("Kernel32.dll", EntryPoint = "FreeLibrary")]
    public extern static IntPtr Free_library(IntPtr hModule);

    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "OpenPort")]
    public extern static int OpenPort(int Port, int Buadrate);
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "GetStringWeight")]
    public extern static IntPtr GetStringWeight();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "GetTareValue")]
    public extern static IntPtr GetTareValue();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "Zero")]
    public extern static int Zero();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "IsStable")]
    public extern static int IsStable();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "IsZero")]
    public extern static int IsZero();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "IsTare")]
    public extern static int IsTare();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "Tare")]
    public extern static int Tarex();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "ForceZero")]
    public extern static int ForceZero();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "SetPreTare")]
    public extern static int SetPreTare(double SetPreTare);
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "CloseScale")]
    public extern static int CloseScale();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "GetSettings")]
    public extern static int GetSettings();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "SetCalibration")]
    public extern static int SetCalibration(double caliWeight);
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "GetPointNumer")]
    public extern static int GetPointNumer();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "SetZeroPoint")]
    public extern static int SetZeroPoint();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "GetISN")]
    public extern static IntPtr GetISN();
    [DllImport("ScaleLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "SetDeceimalNumber")]
    public extern static int SetDeceimalNumber(int number);



    /// <summary>
    /// _length is the fixed frame size; _index counts the bytes of the current frame already in
    /// readBuffer and survives between DataReceived events, so a frame split across events is
    /// finished later.
    /// </summary>
    private const int _length = 31;
    private int _index = 0;

    public override bool Open(string port)
    {
        int nport = 0;
        // Example: "com3" becomes "COM3" and then "3", so OpenPort gets 3; a name like "USB1"
        // fails the number test and Open returns false without calling the library.
        string s1 = port.ToUpper().Replace("COM", "");
        if (g.xapi.IsNumber(s1))
        {
            nport = int.Parse(s1);
        }
        else
        {
            return false;
        }
        // Only a result of 1 from OpenPort counts as an open port, and only then does Config(true)
        // run.
        if (OpenPort(nport, baud) == 1)
        {
            IsOpen = true;
            IsConnected = true;
            Config(true);
        }
        else
        {
            IsOpen = false;
            IsConnected = true;
        }
        return true;
    }

    public override decimal GetWeight()
    {
        try
        {
            // Locking on the instance keeps concurrent callers from interleaving the sequence of
            // native reads below.
            lock (this)
            {
                IntPtr ptr = default;
                string ptr1 = string.Empty;
                ptr = GetStringWeight();
                ptr1 = Marshal.PtrToStringAnsi(ptr);
                // decimal.Parse throws on text it cannot read; the catch below logs it and the
                // method returns whatever NetWeight holds at that point.
                NetWeight = decimal.Parse(ptr1);

                ptr = GetTareValue();
                string tare = Marshal.PtrToStringAnsi(ptr);
                Tare = decimal.Parse(tare);

                // These three flags feed only the console line; the status logic below queries the
                // library again.
                int issable = IsStable(), iiszero = IsZero(), istare = IsTare();

                Console.WriteLine("isSable: " + issable.ToString() + " isTare: " + istare.ToString() + " isZero: " + iiszero.ToString() + " weight: " + ptr1);

                // The stability test runs last and assigns in both branches, so it sets the final
                // status: "正常" when IsStable returns 1, "状态不稳" otherwise.
                status = "";
                if (IsZero() != 1)
                {
                    status = "未置零";
                }
                if (IsStable() != 1)
                {
                    status = "状态不稳";
                }
                else
                {
                    status = "正常";
                }

                OnWeightChanged(NetWeight);
            }
        }
        catch (Exception ex)
        {
            g.xerr.save_exception(ex);
        }
        return NetWeight;
    }

    protected override void COMx_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (readBuffer is null) readBuffer = new byte[_COMx.ReadBufferSize + 1];
        while (_index < _length)
        {
            int read_letgth;
            // With no frame in progress, bytes are read one at a time until the start byte 0x3d is
            // found and kept at position 0.
            if (_index == 0)
            {
                read_letgth = _COMx.Read(readBuffer, _index, 1);
                if (read_letgth != 1)
                {
                    ReadFailed();
                    return;
                }
                // Any other byte is overwritten at position 0 on the next pass; if nothing more is
                // buffered, the search resumes on the next event.
                if (readBuffer[_index] != 0x3d)
                {
                    if (_COMx.BytesToRead == 0) return;
                    else continue;
                }
                _index++;
            }
            // Reads the rest of the frame, capped by the bytes still missing. Example: after the
            // start byte _index is 1; if 12 bytes arrive, _index becomes 13, the method returns,
            // and the next event asks for at most 18 more.
            read_letgth = _COMx.Read(readBuffer, _index, Math.Min(_length - _index, _COMx.ReadBufferSize));
            if (read_letgth == 0) { ReadFailed(); return; }
            _index += read_letgth;
            if (_index != _length) return;
        }
        // A full frame is buffered; resetting _index makes the next event search for a new start
        // byte.
        _index = 0;
        // Frames whose second byte is not 0x2b are dropped.
        if (readBuffer[1] != 0x2b) return;
        try
        {
            // Bytes 11 to 30 become a 20-character string: characters 0 to 6 hold the weight text
            // and character 14, frame byte 25, selects the status text.
            string s = System.Text.Encoding.ASCII.GetString(readBuffer, 11, 20);
            Debug.WriteLine(s);
            ReadTime = DateTime.Now;
            __last_info = s;
            // A status character missing from __status_text yields "未知".
            status = __status_text.ContainsKey(s[14]) ? __status_text[(int)s[14]] : "未知";
            // Example: "001.250" parses to 1.250, which becomes NetWeight and is raised through
            // OnWeightChanged; text that fails to parse is swallowed by the empty catch after
            // status and ReadTime were already updated.
            decimal dt = decimal.Parse(s.Substring(0, 7));
            NetWeight = dt;
            Debug.WriteLine(status + NetWeight);
            OnWeightChanged(dt);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marks the scale faulty, reports zero to listeners and closes the device after a failed
    /// serial read.
    /// </summary>
    private void ReadFailed()
    {
        status = "电子称异常";
        OnWeightChanged(decimal.Zero);
        Close();
    }
}
