using g;
using Velvovio.Uni.Devices;
using System.Drawing.Printing;

namespace Velvovio.Uni.Devices.Windows
{
    /// <summary>
    /// Sends raw bytes to a print queue through xprint, as WindowsPrinter does.
    /// </summary>
    internal class UsbPrinter : SysPrinter
    {
        /// <summary>
        /// 打印机的队列名称
        /// </summary>
        private string _name;

        public override Task OpenAsync(string name)
        {
            // An empty or null name falls back to the system default queue, as in WindowsPrinter.
            _name = string.IsNullOrEmpty(name) ? WindowsPrinter.GetDefaultPrinterName() : name;
            return base.OpenAsync(name);
        }

        public override Task PrintAsync(byte[] bytes)
        {
            // Same as WindowsPrinter: a failed write still completes, with the result -1.
            return xprint.write(_name, bytes) ? Task.CompletedTask : Task.FromResult(-1);
        }
    }
}
