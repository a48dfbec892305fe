/*
 * Reads weights from the native pos_ad_dll library into an unmanaged buffer that Open allocates
 * and Close frees. GetWeight calls read_standard under __DeviceLocker and copies the buffer into
 * the Standard layout. It stores the net weight text as NetWeight when that text is numeric. Open
 * creates no serial port and no reader thread, so readings are taken only when GetWeight is
 * called.
 */
using System;
using System.Runtime.InteropServices;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// 友电电子秤
    /// </summary>
    public class n_device_scale_ya : n_device_scale_comm
    {
        /// <summary>
        /// 友尊电子秤驱动库名称
        /// </summary>
        private const string sdkdll = "pos_ad_dll.dll";

        /// <summary>
        /// Unmanaged buffer for read_standard. It is valid from Open until Close and is IntPtr.Zero
        /// outside that span.
        /// </summary>
        private IntPtr _p;

        /// <summary>
        /// 基础信息结构体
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

        /// 标准数据结构体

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

        #region Method Block
        [DllImport(sdkdll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int read_baseinfo(IntPtr s);
        [DllImport(sdkdll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int read_standard(IntPtr s);
        public override bool Open(string port)
        {
            var lb_ret = true;
            var size = Marshal.SizeOf(typeof(Standard));
            // The buffer is one byte larger than the marshalled Standard size.
            _p = Marshal.AllocHGlobal(size + 1);

            IsOpen = true;
            IsConnected = true;
            return lb_ret;
        }


        public override bool Close(bool cTimer = true)
        {
            // Freeing only a non-zero pointer and then zeroing it lets Close run more than once
            // without freeing twice.
            if (_p != IntPtr.Zero)
            {
                try
                {
                    Marshal.FreeHGlobal(_p);
                }
                catch { }
                _p = IntPtr.Zero;
            }
            return base.Close(true);
        }


        public override decimal GetWeight()
        {
            lock (__DeviceLocker)
            {

                // -1 means the library call failed. Every other value is treated as a filled
                // buffer.
                var l = read_standard(_p);
                if (l == -1)
                {
                    status = "异常";
                    WeigthInfo = "┗━┛";
                    g.xerr.save(new Exception("x:" + l + "\r\nDll Exception"));
                }
                else
                {

                    Standard s = (Standard)Marshal.PtrToStructure(_p, typeof(Standard));
                    if (s.net_weight.IsNumber())
                    {
                        status = "正常";
                        WeigthInfo = s.net_weight;
                        // The net weight text is trimmed before parsing. On either failure branch
                        // NetWeight keeps its previous value, and that value is returned.
                        NetWeight = decimal.Parse(s.net_weight.Trim());
                    }
                    else
                    {
                        status = "异常:" + s.net_weight;
                        g.xerr.save(new Exception("x:" + l + "\r\n" + s.net_weight));
                    }
                }
                // ReadTime is updated on every call, including failed reads.
                ReadTime = System.DateTime.Now;
                return NetWeight;
            }
        }
        #endregion


    }
}
