/*
 * Abstract printer with a shared settable Default; Open and Close do nothing unless overridden,
 * and Print must be implemented.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using Avalonia.Controls;

namespace TALLEBEX
{
    public abstract class SysPrinter
    {

        public static SysPrinter Default { get; set; }
        public virtual void Open(string name) { }
        public virtual void Close() { }
        public abstract int Print(string text);
    }
}
