/*
 * Avalonia UI helpers: a key-event formatter for diagnostics, and a Page control shown modally by
 * wrapping it in a new Window owned by the nearest window above a given control.
 */
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace SSPOS
{
    public static class KeyEventArgsExtensions
    {
        /// <summary>
        /// One CRLF-terminated line per key property, with &lt;NULL&gt; for a missing KeySymbol,
        /// ending with the routing strategy.
        /// </summary>
        public static string Identify(this KeyEventArgs e)
        {
            var s = $"Key: {e.Key}\r\n" +
                    $"KeyDeviceType: {e.KeyDeviceType}\r\n" +
                    $"KeyModifiers: {e.KeyModifiers}\r\n" +
                    $"PhysicalKey: {e.PhysicalKey}\r\n" +
                    $"KeySymbol: {e.KeySymbol ?? "<NULL>"}\r\n" +
                    $"{e.Route}\r\n"
                    ;

            return s;
        }

    }

    /// <summary>
    /// A UserControl that can be modally shown for a certain dialog result type.
    /// </summary>
    public class Page: UserControl
    {
        public Task<TResult?> ShowDialog<TResult>(ContentControl owner)
        {
            if (OperatingSystem.IsWindows())
            {
                Window? parentWindow = null;

                var parent = owner.Parent;
                // Walks the parent chain upward and stops at the first Window ancestor.
                while (parent != null)
                {
                    if (parent is Window pw)
                    {
                        parentWindow = pw;
                        break;
                    }

                    parent = parent.Parent;
                }
                // Falls back to the owner's top level when no ancestor is a Window; if that is not
                // a Window either, a null owner is passed on.
                if (parentWindow == null)
                    parentWindow = TopLevel.GetTopLevel(owner) as Window;

                var window = new Window();
                window.Content = this;

                return window.ShowDialog<TResult>(parentWindow!);
            }
            else
            {
                // Non-Windows platforms get this exception instead of a task.
                throw new PlatformNotSupportedException();
            }
        }
    }
}
