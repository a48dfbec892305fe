/*
 * Defines the scale-device base class and a factory that builds concrete scales by name. GetDevice
 * maps the name to a subclass name, creates that subclass by reflection, sets its port and type,
 * and calls Config. Config can start a timer that first fires after 30 ms and then every 120 ms.
 * On each tick it reopens the device when it looks closed, calls GetWeight, and raises
 * WeightChanged when the weight or status moved. Subclasses supply Open(string), GetWeight, Close
 * and Zero; the base versions touch no device. n_style only holds text, item, alignment, length
 * and precision values.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.IO.Ports;
using System.Runtime.Remoting;


namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    // 电子秤，商品识别设备等的总接口
    public class n_style
    {
        public string Text = string.Empty;
        public string Item = string.Empty;
        public string Alignment = "L";
        public int Length = 0;
        public int Prec = 0;
    }
    public class n_device_scale
    {
        public string DeviceType = string.Empty;
        /// <summary>
        /// Starts as "NUL"; GetDevice replaces it with the caller's port before Config runs.
        /// </summary>
        public string DevicePort = "NUL";
        public int brate = 9600;
        public int baud = 9600;
        public bool IsWorking = false;
        /// <summary>
        /// Subclasses write a text state here. The timer compares it with "串口关闭" and "设备未就绪" to
        /// decide on a reopen, and with OldStatus to decide whether to raise WeightChanged.
        /// </summary>
        public string status = string.Empty;
        /// <summary>
        /// OldStatus and OldWeight hold the values from just before the latest timer-driven
        /// GetWeight call.
        /// </summary>
        public string OldStatus = string.Empty;
        public string unit = string.Empty;

        public decimal NetWeight = 0.00M;
        public decimal OldWeight = 0.00M;
        public decimal Tare = 0.00M;
        public decimal Grossweight = 0.00M;

        public string WeigthInfo = string.Empty;
        private System.IO.Ports.SerialPort __COMx = null;
        /// <summary>
        /// Both the getter and the setter clear IsOpen whenever the underlying port is null, so a
        /// missing port always reads as closed. Setting a non-null port leaves IsOpen as it was.
        /// </summary>
        public System.IO.Ports.SerialPort _COMx
        {
            get { if (__COMx == null) IsOpen = false; return __COMx; }
            set { __COMx = value; if (__COMx == null) IsOpen = false; }
        }
        /// <summary>
        /// Copied into RunningInfo["WeightInfo"] by OnWeightChanged.
        /// </summary>
        public string __last_info = null;
        protected byte[] readBuffer = null;
        public bool IsOpen = false;
        public bool IsConnected = false;

        public DateTime ReadTime = DateTime.Now;

        /// <summary>
        /// Raised from the timer callback on a pool thread, or from OnWeightChanged, so handlers
        /// may run off the UI thread.
        /// </summary>
        public event Action<object, decimal> WeightChanged;

        public event Action<object, object> CommodityListChanged;

        /// <summary>
        /// Stops the polling timer before Close so no further ticks call into a device that is
        /// being torn down.
        /// </summary>
        ~n_device_scale()
        {
            using (__weight_read_timer)
            {
                __weight_read_timer?.Dispose();
                __weight_read_timer = null;
            }
            Close();
        }

        /// <summary>
        /// Same as the three-argument overload with ab_read true, so timer polling starts.
        /// </summary>
        public static n_device_scale GetDevice(string devname, string as_port)
        {
            return GetDevice(devname, as_port, true);
        }

        /// <summary>
        /// The name is upper-cased and trimmed before matching, so "vtop " finds the same class as
        /// "VTOP". Unknown names fall to n_device_scale_std. Returns null if creation fails, the
        /// object is not an n_device_scale, or Config throws, because the catch swallows every
        /// exception.
        /// </summary>
        public static n_device_scale GetDevice(string devname, string as_port, bool ab_read)
        {
            n_device_scale dev = null;
            string as_device_type = string.Empty;
            ObjectHandle handle = null;
            switch (devname.ToUpper().Trim())
            {
                case "VTOP":
                    as_device_type = "n_device_scale_vtop";
                    break;
                case "JIANYU":
                case "建宇":
                case "建宇TCS":
                    as_device_type = "n_device_scale_jianyu";
                    break;
                case "中崎":
                    as_device_type = "n_device_scale_zq";
                    break;
                case "巴斯特BL15A":
                    as_device_type = "n_device_scale_barsit";
                    break;
                case "大华ACS":
                    as_device_type = "n_device_scale_dhacs";
                    break;
                case "DH2":
                case "DH-2":
                case "大华2":
                    as_device_type = "n_device_scale_dh2";
                    break;
                case "有安":
                    as_device_type = "n_device_scale_ya";
                    break;
                case "THDL":
                    as_device_type = "n_device_scale_thdl";
                    break;
                case "TCS150":
                    as_device_type = "n_device_scale_tcs150";
                    break;
                case "衡顶":
                    as_device_type = "n_device_scale_hd";
                    break;
                case "AB1560":
                    as_device_type = "n_device_scale_ab1560";
                    break;
                case "映拓":
                    as_device_type = "n_device_scale_yt";
                    break;
                case "辉宏":
                    as_device_type = "n_device_scale_hh";
                    break;
                case "龙飞":
                    as_device_type = "n_device_scale_lf";
                    break;
                case "中科英泰":
                    as_device_type = "n_device_scale_zkyt";
                    break;
                case "佰伦斯AI":
                    // This device reports weight through its own loop, so the base timer is not
                    // started for it.
                    ab_read = false;
                    as_device_type = "n_device_scale_blsai";
                    break;
                case "STD":
                case "标准COM称":
                default:
                    as_device_type = "n_device_scale_std";
                    break;
            }

            try
            {
                // With a null assembly name, CreateInstance searches the executing assembly, and
                // the type lookup is case-sensitive. The lower-cased name must therefore match the
                // class exactly, e.g. "VTOP" gives "…n_device_scale_vtop".
                handle = Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos.DeviceInterface." + as_device_type.ToLower());
                var obj_dev = handle.Unwrap();
                if (obj_dev is n_device_scale)
                {
                    dev = obj_dev as n_device_scale;
                    // Port and type are set before Config so an overriding Config can use them.
                    dev.DevicePort = as_port;
                    dev.DeviceType = devname;
                    dev.Config(ab_read);
                }
            }
            catch
            {

            }

            return dev;
        }

        public virtual bool Config(bool ab_read)
        {
            // The timer is created at most once per instance, and only when ab_read is true.
            // Config returns true either way.
            if (__weight_read_timer == null && ab_read)
            {
                __weight_read_timer = new System.Threading.Timer(state =>
                {
                    // A reentrancy guard: the tick claims the flag by swapping 0 to 1. If a slow
                    // earlier tick still holds it, this tick returns at once, so ticks are skipped
                    // rather than overlapping. The finally block releases the flag.
                    if (System.Threading.Interlocked.CompareExchange(ref __weight_reading, 1, 0) != 0) return;
                    try
                    {
                        // Nothing is polled until Open() has set IsConnected.
                        if (IsConnected)
                        {
                            if (!(IsOpen && (status != "串口关闭")) || status == "设备未就绪")
                            {
                                // Passing false keeps the timer alive. The default true would
                                // dispose the very timer running this callback.
                                Close(false);
                                System.Threading.Thread.Sleep(50);
                                Open();
                                System.Threading.Thread.Sleep(100);
                            }
                            OldStatus = status;
                            OldWeight = NetWeight;
                            GetWeight();
                            if ((NetWeight != OldWeight) || (status != OldStatus))
                            {
                                this.WeightChanged?.Invoke(this, NetWeight);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception text goes into status. The next successful read then
                        // differs from OldStatus and raises WeightChanged.
                        g.xerr.save_exception(ex);
                        status = ex.Message;
                    }
                    finally
                    {
                        System.Threading.Interlocked.Exchange(ref __weight_reading, 0);
                    }
                }, null, 30, 120);
            }
            return true;
        }


        public virtual bool Open()
        {
            bool result = false;

            result = Open(this.DevicePort);
            // Set even when Open(port) fails, so the timer keeps retrying the reopen path.
            IsConnected = true;

            return result;
        }

        public virtual bool Open(string port)
        {
            return true;
        }

        /// <summary>
        /// -1 means no reading.
        /// </summary>
        public virtual decimal GetWeight()
        {
            return -1M;
        }

        /// <summary>
        /// 读取方式: "事件驱动", "定时读取", or empty for the reading thread.
        /// </summary>
        public virtual string GetReadType(string as_type)
        {
            return string.Empty;
        }

        /// <summary>
        /// 置零; the base class has no device.
        /// </summary>
        public virtual bool Zero()
        {
            return true;
        }

        /// <summary>
        /// cTimer false closes only the device and leaves polling running, as the reconnect path in
        /// the timer needs.
        /// </summary>
        public virtual bool Close(bool cTimer = true)
        {
            if (cTimer)
            {
                __weight_read_timer?.Dispose();
                __weight_read_timer = null;
            }
            return true;
        }
        /// <summary>
        /// RunningInfo errors are ignored so the event still fires. Handlers receive the NetWeight
        /// field, not the weigth argument.
        /// </summary>
        protected virtual void OnWeightChanged(decimal weigth)
        {
            try
            {
                this.RunningInfo["status"] = this.status;
                this.RunningInfo["NetWeight"] = this.NetWeight;
                this.RunningInfo["WeightInfo"] = this.__last_info;
                this.RunningInfo["error_message"] = string.Empty;
            }
            catch
            {

            }
            this.WeightChanged?.Invoke(this, NetWeight);
        }
        protected virtual void OnCommodityListChanged(List<object> list)
        {
            this.CommodityListChanged?.Invoke(this, list);
        }
        /// <summary>
        /// Decides by the runtime class name: only n_device_scale_dhacs and n_device_scale_yt give
        /// true, whatever as_item is.
        /// </summary>
        protected virtual bool GetConfig(string as_item)
        {
            bool result = false;
            switch (this.GetType().Name)
            {
                case "n_device_scale_dhacs":
                case "n_device_scale_yt":
                    result = true;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Null until Config with ab_read true. Disposed by Close(true), Exit and the finalizer.
        /// </summary>
        private System.Threading.Timer __weight_read_timer = null;
        /// <summary>
        /// 0 when idle, 1 while a timer tick is running.
        /// </summary>
        private int __weight_reading = 0;

        public object __DeviceLocker = new object();
        /// <summary>
        /// Recognition rows set by subclasses; n_device_scale_blsai keeps the rows scoring at least
        /// 0.5.
        /// </summary>
        public List<object> AiReader = null;
        public g.xobsdic RunningInfo = new g.xobsdic();
        /// <summary>
        /// Disposes the timer itself, then calls the virtual Close. Subclass overrides that ignore
        /// cTimer still end with polling stopped.
        /// </summary>
        public virtual void Exit()
        {
            this.__weight_read_timer?.Dispose();
            this.__weight_read_timer = null;
            Close();
        }

        public virtual void Result_Feedback(g.xdic rs)
        {
            
        }

    }
}
