/*
 * Payment dialog that hands its outcome back to whoever awaits it via ShowDialog: a g.xdic value
 * on completion, nothing on cancel.
 */
namespace SSPOS
{
    public partial class PayWindow : BaseWindow
    {
        public PayWindow()
        {
            InitializeComponent();
        }

        void complete_click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The g.xdic passed to Close becomes the value returned by the caller's awaited
            // ShowDialog.
            Close(new g.xdic("code", "123"));
        }

        void cancel_click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Closing without an argument makes the caller's ShowDialog return null.
            Close();
        }
    }
}
