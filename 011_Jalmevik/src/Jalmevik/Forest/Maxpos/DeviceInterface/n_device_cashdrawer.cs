/*
 * Picks a cash drawer object by name and opens it through a printer. GetDevice maps a name to a
 * subclass, creates it by reflection and falls back to a plain instance. uf_opendrawer builds a
 * command string from SYS and sends it through n_printer, so both fields must be set before it is
 * called.
 */
using System;
using System.Runtime.Remoting;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// 钱箱
    /// </summary>
    public class n_device_cashdrawer
    {
        public String DrawerName = String.Empty;
        public sys_profile SYS = null;
        public n_device_printer n_printer = null;
        public n_device_cashdrawer()
        {
        }

        public static n_device_cashdrawer GetDevice(String devname)
        {
            n_device_cashdrawer device;
            device = new n_device_cashdrawer();
            device.DrawerName = devname;
            String class_name = String.Empty;
            ObjectHandle obj = null;


            // Names are matched upper-cased; two names share one subclass, and an unmatched name
            // leaves class_name empty, so the base instance with DrawerName set is returned.
            switch (devname.ToUpper())
            {
                case "IBM":
                    class_name = "n_device_cashDrawer_ibm";
                    break;
                case "有安":
                case "辉宏":
                    class_name = "n_device_cashDrawer_hr3x";
                    break;
            }
            if (class_name != String.Empty)
            {
                try
                {
                    // A null assembly name makes Activator search the executing assembly. Any
                    // failure is swallowed and the base instance is kept; a created subclass does
                    // not receive DrawerName.
                    obj = Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos.DeviceInterface." + class_name.ToLower());
                    Object obj2 = obj.Unwrap();
                    if (obj2 is n_device_cashdrawer)
                    {
                        device = obj2 as n_device_cashdrawer;
                    }
                }
                catch
                {
                }
            }
            return device ?? new n_device_cashdrawer();
        }
        public virtual void uf_opendrawer()
        {
            String as_type = String.Empty;
            String as_port = String.Empty;
            String as_command = String.Empty;
            // The command comes from SYS.DrawerName, not this instance's DrawerName; three names
            // send an empty command and any other name gets the default sequence.
            switch (SYS.DrawerName.ToUpper())
            {

                case "POSIFLEX":
                    as_command = String.Empty + "\x0007" + "\x0000" + "<" + "¾";
                    break;

                case "海信":
                case "STAR542":
                case "STAR712":
                    as_command = String.Empty + "";
                    break;
                default:
                    as_command = String.Empty + "\x001B" + "p" + "\x0000" + "<" + "ÿ";
                    break;
            }
            byte[] bs1 = System.Text.Encoding.Default.GetBytes(as_command);
            switch (SYS.DrawerType.ToUpper())
            {

                // With this drawer type nothing is sent.
                case "主板驱动":
                    return;

                default:
                    switch (SYS.PrinterType)
                    {
                        default:
                            // The receipt printer is used only when it is the chosen drawer
                            // printer and its port is neither empty nor "NUL"; otherwise the
                            // single-argument overload prints.
                            if (SYS.DrawerPrinter == "凭证打印机" && SYS.ReceiptPrinterPort != String.Empty && SYS.ReceiptPrinterPort != "NUL")
                                n_printer.uf_print_text(SYS.ReceiptPrinterType, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, as_command);
                            else
                                n_printer.uf_print_text(as_command);
                            break;
                    }
                    break;
            }

        }
    }
}
