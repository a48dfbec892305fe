using Avalonia;
using System;

namespace SSPOS
{
    internal class Program
    {
        [STAThread]
        public static void Main(string[] args) => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
