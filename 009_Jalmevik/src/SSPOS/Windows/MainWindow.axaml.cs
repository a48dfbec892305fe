/*
 * Window that traces key presses, runs PayWindow as a modal dialog and shows any result it
 * returns, and can swap itself back for the welcome screen.
 */
namespace SSPOS.Windows
{
    public partial class MainWindow : BaseWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // Each key event is only written to trace output.
            this.KeyDown += (s1, e1) =>
            {
                System.Diagnostics.Trace.WriteLine(e1);
            };
        }

        async void pay_click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            PayWindow paywin = new PayWindow();
            // Awaiting here keeps this handler suspended until PayWindow closes.
            g.xdic? dicres = await paywin.ShowDialog<g.xdic>(this);

            // A null result means the dialog was cancelled, so no message box appears.
            if (dicres != null)
            {
                await MsgBox(g.xjson.stringify(dicres), "确定", "取消");
            }

        }

        void cancel_click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            this.Hide();

            //display
            WelcomeWindow win_welcome = new WelcomeWindow();
            // The welcome window is shown before this one closes, so a window stays open.
            win_welcome.Show();
                
            Close();
        }
    }
}
