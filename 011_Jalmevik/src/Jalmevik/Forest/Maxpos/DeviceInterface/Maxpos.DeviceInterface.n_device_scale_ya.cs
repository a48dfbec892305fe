/*
 * Reads a scale through the cdecl functions in pos_ad_dll.dll. Open allocates an unmanaged buffer
 * for the Standard record without using the port name; GetWeight has read_standard fill that
 * buffer, copies it into a Standard struct and parses net_weight; Close frees it. GetWeight and
 * Close both hold __DeviceLocker, so the buffer cannot be freed in the middle of a read.
 */
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface;

public class n_device_scale_ya : n_device_scale_comm
{
    private const string sdkdll = "pos_ad_dll.dll";

    private IntPtr _p;

    /// <summary>
    /// Pack = 1 lays the fields out back to back with no padding, matching the byte layout
    /// read_baseinfo works with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct EBalanceInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        internal int[] maxRange;

        internal int minRange;

        internal int maxTare;

        internal int maxPreTare;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        internal int[] resolution;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string weightUnit;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        internal string moneyUnit;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        internal string systemVersion;
    }

    /// <summary>
    /// Field order sets the record layout: status character, seven-character net weight, separator,
    /// seven-character tare weight and end flag.
    /// </summary>
    internal struct Standard
    {
        internal char status;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        internal string net_weight;

        internal char FixSeparator;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        internal string tare_weight;

        internal char endflag;
    }

    [DllImport("pos_ad_dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "read_baseinfo")]
    internal static extern int read_baseinfo(IntPtr s);

    [DllImport("pos_ad_dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "read_standard")]
    internal static extern int read_standard(IntPtr s);



    public override bool Open(string port)
    {
        bool b = true;
        int size = Marshal.SizeOf(typeof(Standard));
        // One byte beyond the struct size is allocated for read_standard to write into.
        _p = Marshal.AllocHGlobal(size + 1);

        IsOpen = true;
        IsConnected = true;

        return b;
    }

    public override bool Close(bool cTimer = true)
    {

        lock (__DeviceLocker)
        {
            // Freeing once and then zeroing _p makes repeated Close calls harmless and makes
            // GetWeight return the last NetWeight instead of reading.
            if (_p != nint.Zero)
            {
                try
                {
                    Marshal.FreeHGlobal(_p);
                }
                catch { }
                _p = IntPtr.Zero;
            }
        }

        return base.Close();
    }

    public override decimal GetWeight()
    {
        lock (__DeviceLocker)
        {
            if (_p == IntPtr.Zero)
                return NetWeight;
            int x = read_standard(_p);
            // A result of -1 marks a library failure: the status changes, the error is logged and
            // the previous NetWeight is returned.
            if (x == -1)
            {
                status = "异常";
                WeigthInfo = "┗━┛";

                g.xerr.save(new Exception("x:" + x.ToString() + "\r\nDll Exception"));
            }
            else
            {
                Standard objStandard = (Standard)Marshal.PtrToStructure(_p, typeof(Standard));
                // The weight text is trimmed before parsing, since the fixed seven-character field
                // can carry padding.
                if (base_function.IsNumber(objStandard.net_weight))
                {
                    status = "正常";
                    WeigthInfo = objStandard.net_weight;
                    NetWeight = decimal.Parse(objStandard.net_weight.Trim());
                }
                else
                {
                    status = "异常:" + objStandard.net_weight;
                    g.xerr.save(new Exception("x:" + x.ToString() + "\r\n" + objStandard.net_weight));
                }
            }
            // ReadTime is updated on failure too, so it shows when a read was last attempted
            // rather than when one last succeeded.
            ReadTime = DateTime.Now;
            return NetWeight;
        }
    }
}
