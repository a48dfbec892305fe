/*
 * Describes a customer line display and builds one from a model name. GetDevice maps the name to a
 * subclass, creates it by reflection, falls back to this base class and always sets DevicePort on
 * whatever it returns. The base members do nothing and return fixed values, so a caller holding
 * the fallback sees success with no output.
 */
using System;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using System.Runtime.Remoting;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// 客显
    /// </summary>
    public class n_device_linedisplay
    {
        /// <summary>
        /// 设备类型
        /// </summary>
        public String DevType = String.Empty;
        /// <summary>
        /// 设备端口
        /// </summary>
        public String DevicePort = "NUL";
        /// <summary>
        /// 设备编号
        /// </summary>
        public int DeviceNumber = 1;
        /// <summary>
        /// 设备波特率
        /// </summary>
        public int baud = 9600;
        /// <summary>
        /// 设备是否已开
        /// </summary>
        public Boolean IsOpen = false;
        /// <summary>
        /// 公司名称
        /// </summary>
        public String CompanyName = String.Empty;
        /// <summary>
        /// 收银员
        /// </summary>
        public String CurrentName = String.Empty;
        /// <summary>
        /// 应付金额
        /// </summary>
        public decimal Pay_Total = 0;
        /// <summary>
        /// 已付金额
        /// </summary>
        public decimal Paid = 0;
        public n_device_linedisplay()
        {
        }
        public virtual Boolean Open()
        {
            return true;
        }
        public virtual Boolean Open(String port)
        {
            // Forwards with test set to true.
            return Open(port, true);
        }
        public virtual Boolean Open(String port, Boolean test)
        {
            // The base ignores port and test, reports success and leaves IsOpen unchanged.
            return true;
        }
        public virtual void Close()
        {

        }
        /// <summary>
        /// Reset and ClearScreen are empty here; subclasses supply the device behaviour.
        /// </summary>
        public virtual void Reset()
        {
        }
        public virtual void ClearScreen()
        {
        }
        public static n_device_linedisplay GetDevice(String devname, String as_port)
        {
            n_device_linedisplay nv;

            nv = new n_device_linedisplay();
            string class_name = String.Empty;
            ObjectHandle obj = null;
            // Names are compared upper-cased, and some aliases share one subclass: "HK588" and
            // "HK588VFD" both give n_device_linedisplay_hk588.
            switch (devname.ToUpper())
            {
                case "LC112":
                    class_name = "n_device_linedisplay_lc112";
                    break;
                case "LED8N":
                    class_name = "n_device_linedisplay_led8n";
                    break;
                case "PDVF8N":
                    class_name = "n_device_linedisplay_pdvf8n";
                    break;
                case "VC110":
                    class_name = "n_device_linedisplay_vc110";
                    break;
                case "WUSOFT_HTML":
                case "HTML":
                    class_name = "n_device_linedisplay_html";
                    break;
                case "LC415":
                    class_name = "n_device_linedisplay_lc415";
                    break;
                case "CD-7110":
                    class_name = "n_device_linedisplay_cd7110";
                    break;
                case "PD108V":
                    class_name = "n_device_linedisplay_pd108v";
                    break;
                case "HKV110":
                case "HK-V110":
                    class_name = "n_device_linedisplay_hkv110";
                    break;
                case "HK588":
                    class_name = "n_device_linedisplay_hk588";
                    break;
                case "HK588VFD":
                    class_name = "n_device_linedisplay_hk588";
                    break;
                case "VC220":
                    class_name = "n_device_linedisplay_vc220";
                    break;
                case "PD1800A":
                    class_name = "n_device_linedisplay_pd1800a";
                    break;
            }

            try
            {
                // A null assembly name makes Activator search the executing assembly. An unmatched
                // name leaves class_name empty, so the type name ends at the namespace dot,
                // creation throws, and the catch keeps the base instance.
                obj = Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos.DeviceInterface." + class_name.ToLower());
                Object obj2 = obj.Unwrap();
                if (obj2 is n_device_linedisplay)
                {
                    nv = obj2 as n_device_linedisplay;
                }
            }
            catch  
            {
            }
            // Set after creation so the port reaches whichever instance is returned, subclass or
            // fallback.
            nv.DevicePort = as_port;

            return nv;
        }
        /// <summary>
        /// Both DisplayText overloads return 1 in the base and show nothing.
        /// </summary>
        public virtual int DisplayText(String as_status, String as_text)
        {
            return 1;
        }
        public virtual int DisplayText(String as_status, decimal as_value)
        {
            return 1;
        }
        /// <summary>
        /// Both SetDisplayStatus overloads return 0 in the base; the flag overload ignores all four
        /// flags.
        /// </summary>
        public virtual int SetDisplayStatus(String as_status)
        {
            return 0;
        }
        public virtual int SetDisplayStatus(bool danjia, bool zongji, bool shoukuan, bool zhaoling)
        {
            return 0;
        }
        /// <summary>
        /// ShowValue and ShowWait are empty in the base.
        /// </summary>
        public virtual void ShowValue(decimal value)
        {
        }
        public virtual void ShowWait()
        {
        }
    }
}
