/*
 * Starts this test assembly again as a child process with start-app, where Program.Main sets up
 * the settings and the app on the headless platform as the till's start does. It then prints the
 * type of the first page any window shows. The test reads that line from standard output.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using g;
using Jalmevik;
using Jalmevik.Ava;
using Xunit;

namespace Maxpos.Tests.Start;

// The program's own start (SSPOS.App -> EntryMain) in a process of its own, as the till runs it,
// on the headless platform: settings file written by SessionInfo.Save, then the first page shown.
public class AppStartTests
{
    [Fact]
    public void The_touch_till_starts_at_the_cashier_login()
    {
        var dir = Directory.CreateTempSubdirectory("maxpos_start").FullName;
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Maxpos.Tests"), "start-app")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
        };
        // The runtime's own folder sits three levels below the dotnet root
        // (shared/Microsoft.NETCore.App/version), so the child apphost finds the same runtime.
        psi.Environment["DOTNET_ROOT"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "../../.."));
        using var p = Process.Start(psi);
        // Reading output before waiting keeps a full pipe from stalling the child.
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) p.Kill(true);
        Directory.Delete(dir, true);
        Assert.Contains("page: SSPOS.MaxposPage", output.Result);
    }
}

public static class Program
{
    // Maxpos.Tests start-app: what Program.Main does, on the headless platform.
    public static int Main(string[] args)
    {
        if (args.FirstOrDefault() != "start-app") return 1;
        SessionInfo.Load(NoName.ApplicationPath + "\\Settings\\SSPOSSetting.json");
        SessionInfo.Save(new xdic
        {
            ["pType"] = "触屏收银机", ["Server"] = "127.0.0.1", ["Port"] = "3306", ["posid"] = "POS01", ["corpid"] = "100001",
        });
        var life = new ClassicDesktopStyleApplicationLifetime();
        AppBuilder.Configure<SSPOS.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(life);
        var end = DateTime.Now.AddSeconds(90);
        IIIView page = null;
        // Polls for at most 90 seconds, within the parent's 120-second limit.
        while (page == null && DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
            page = life.Windows.SelectMany(w => w.GetLogicalDescendants()).OfType<IIIView>().FirstOrDefault();
        }
        Console.WriteLine("page: " + page?.GetType().FullName);
        // Exit ends the process even though the app's windows stay open.
        Environment.Exit(0);
        return 0;
    }
}
