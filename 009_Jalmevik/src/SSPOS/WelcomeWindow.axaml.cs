/*
 * Welcome screen whose click replaces itself with a Jalmevik.Ava.MainWindow that hosts a new
 * w_sspos_main.
 */
using SSPOS.Windows;

namespace SSPOS
{
    public partial class WelcomeWindow : BaseWindow
    {
        public WelcomeWindow()
        {
            InitializeComponent();
        }

        void click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            this.Hide();
            w_sspos_main win = new w_sspos_main(null);
            new Jalmevik.Ava.MainWindow(win).Show();
            // The new window is already shown before this one closes, so a window stays open.
            Close();
        }
    }
}
