using Avalonia;
using System;
using System.Globalization;

namespace SSPOS
{
    internal class Program
    {
        // The code writes dates and numbers as text in the culture it is written for (zh-CN), whatever the machine's locale.
        [STAThread]
        public static void Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("zh-CN");
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args);
        }
    }
}
