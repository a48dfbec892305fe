using g;
using Velvovio.Uni.Devices;
using System.Drawing.Printing;

namespace Velvovio.Uni.Devices.Windows
{
    /// <summary>
    /// This class has no members of its own; everything comes from SysPrinter.
    /// </summary>
    internal class UsbPrinter : SysPrinter
    {
    }
}
