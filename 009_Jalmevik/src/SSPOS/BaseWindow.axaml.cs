/*
 * Base Avalonia window that centres on its owner, can switch to a maximised chromeless layout once
 * loaded, and offers a modal yes/no message box sized from itself.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using TALLEBEX;

namespace SSPOS
{
    public class BaseWindow : Window
    {        
        public bool FullScreen = false;

        public BaseWindow()
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // FullScreen is read only here, so it must be set before the window loads.
            if (FullScreen)
            {
                _FullScreen();
            }
        }


        private void _FullScreen()
        {
            WindowState=WindowState.Maximized;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
            ExtendClientAreaTitleBarHeightHint = -1;
            this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Box is half this window's width and a third of its height, e.g. 400x150 for an 800x450
        /// window.
        /// </summary>
        public Task<bool> MsgBox(string message,string ok="确定",string cancel="取消")
        {
            var msg = new MsgBoxWindow(message,ok,cancel);
            msg.Width = this.Width / 2;
            msg.Height = this.Height / 3;
            return  msg.ShowDialog<bool>(this);
        }

    }
}
