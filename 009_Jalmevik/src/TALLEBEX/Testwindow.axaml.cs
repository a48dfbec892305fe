/*
 * A test window whose click handler hides it, shows a new main window, then closes itself.
 */
using Avalonia;
using Avalonia.Controls;
using SSPOS;

namespace TALLEBEX
{
    public partial class TestWindow : BaseWindow
    {
        public TestWindow()
        {
            this.InitializeComponent();
        }


        private void click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            this.Hide();
            var mm = new Windows.w_tallebex_main(null, null);
            mm.Show();
            // The new window is already shown when this one closes.
            Close();
           
        }
    }
}
