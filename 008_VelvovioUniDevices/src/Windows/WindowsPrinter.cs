/*
 * Windows printer that resolves a queue name, falling back to the system default, and sends raw
 * bytes to that queue through xprint.write. Static helpers list the installed printers and find
 * the default queue.
 */
using g;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;

namespace Velvovio.Uni.Devices.Windows
{
    public class WindowsPrinter :SysPrinter
    {
        /// <summary>
        /// 打印机的队列名称
        /// </summary>
        private string _name;

        public override Task OpenAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                _name = GetDefaultPrinterName();
            }
            else
            {
                _name = name;
            }
            // The base receives the caller's name as passed, not the resolved _name.
            return base.OpenAsync(name);
        }
        public override Task PrintAsync(byte[] bytes)
        {
            // Both branches return an already completed task; after a failure, xprint.errno holds
            // the last Win32 error.
            return xprint.write(_name, bytes) ? Task.CompletedTask : Task.FromResult(-1);
        }

        public static string[] GetPrinters()
        {
            List<string> printerNames = new List<string>();
            var printers = PrinterSettings.InstalledPrinters;
            // With no installed printers, the result is an empty array.
            if (printers!=null&&printers.Count>0)
            {
                foreach (string printer in printers)
                {
                    printerNames.Add(printer);
                }
            }
            return printerNames.ToArray();
        }
        public static string GetDefaultPrinterName()//获取默认打印机
        {
            // No Windows printers here: the spooler stand-in's default queue.
            if (!System.OperatingSystem.IsWindows()) return xprint_spool.DefaultPrinterName;
            // A new PrintDocument starts on the system default printer, so its PrinterName is the
            // default queue.
            PrintDocument pd = new PrintDocument();
            string sFindDfPrt = pd.PrinterSettings.PrinterName;
            return sFindDfPrt;
        }
    }
}
