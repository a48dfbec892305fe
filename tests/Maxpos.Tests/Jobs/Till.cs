using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using g;
using Jalmevik;
using Jalmevik.Ava;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using Maxpos.Tests.Foundation;
using SSPOS;
using SSPOS.Windows;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Maxpos.Tests.Jobs.TestApp))]
// The tests share the program's static state (AppSettings, SessionInfo): one test class runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maxpos.Tests.Jobs;

// The culture the program's start sets (Program.Main) is set for every test the same way, before any test runs.
static class Culture
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ZhCn() => System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
}

public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

// The touch till as the program sets it up: settings in SessionInfo, AppSettings.sqlca on a seeded
// database, one upkeep pass of AppSettings.TimerHandler, then a cashier login on MaxposPage that opens
// w_touch_main. Each Login() starts from a database without open bills.
public sealed class Till : IDisposable
{
    static xmysql db;
    public static xmysql Db => db ??= Prepare();
    public Window Win;
    public w_touch_main Main;
    public key_function Fun => AppSettings.Fun;
    public bill_status Bill => AppSettings.Fun.Bill;

    static xmysql Prepare()
    {
        var sql = MariaDb.OpenTestDatabase("maxpos_jobs", fresh: true);
        ExData_Function.CreateTables(sql);
        var seed = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
        foreach (var st in seed.Split(";\n"))
        {
            var text = string.Join("\n", st.Split('\n').Where(l => !l.TrimStart().StartsWith("--"))).Trim();
            if (text != "") sql.Execute(text);
        }
        // No head office server: uploads and online look-ups fail at once, whatever listens on 7296.
        sql.Execute("update posetup set value='' where item='server_name'");
        // The settings as the program's start reads them: saved, then loaded (Load also sets SessionInfo.posid,
        // the till number the self-service till reads), whatever an earlier run left in the file.
        var settings = Path.Combine(Path.GetTempPath(), "maxpos_jobs", "SSPOSSetting.json");
        SessionInfo.Load(settings);
        SessionInfo.Save(new xdic { ["pType"] = "触屏收银机", ["Server"] = "127.0.0.1", ["posid"] = "POS01", ["corpid"] = "100001" });
        SessionInfo.Load(settings);
        AppSettings.sqlca = sql;
        AppSettings.TimerHandler(null);
        return sql;
    }

    public static Till Login(string code = "1001", string password = "1")
    {
        var sql = Db;
        sql.Execute("delete from sales; delete from salesitems; delete from salestender; delete from vip_orders");
        var t = new Till();
        var page = new MaxposPage();
        t.Win = new Jalmevik.Ava.MainWindow(page);
        t.Win.Show();
        Pump(400);
        page.LogID.Text = code;
        page.LogPass.Text = password;
        page.cmbEnter.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        t.Main = t.Dialog<w_touch_main>();
        Pump(500);
        // No head office server unless the test names one: a stand-in that another class still runs gets no upload.
        t.Fun.SYS.posetup["server_name"] = "";
        return t;
    }

    // Dialogs a failed job leaves open are cancelled, so the screen's awaits end with the test.
    public void Dispose()
    {
        IIIDialog d;
        while ((d = Shown<IIIDialog>()) != null) { d.Close(null); Pump(100); }
        Pump(300);
        Win.Close();
    }

    public static void Pump(int ms = 200)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        do { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); } while (DateTime.Now < end);
    }

    // Runs the UI until f gives a value (not null, not false), at most 8 seconds.
    public static T Until<T>(Func<T> f, int ms = 8000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            var v = f();
            if ((v is bool b && b) || (v is not bool && v != null) || DateTime.Now > end) return v;
            Thread.Sleep(20);
        }
    }

    public T Dialog<T>(int ms = 8000) where T : Control => Until(() => Shown<T>(), ms);

    public T Shown<T>() where T : Control => Win.GetLogicalDescendants().OfType<T>().LastOrDefault();

    // Typed into the barcode box, as a scanner or the keyboard does.
    public void Type(string text) => Main.EntryBarcode.Text = text;

    public void Press(Key key)
    {
        Main.w_pos_main_KeyDown(Main.EntryBarcode, new KeyEventArgs { Key = key, RoutedEvent = InputElement.KeyDownEvent });
        Pump();
    }

    public void Scan(string barcode)
    {
        Type(barcode);
        Press(Key.Enter);
    }

    public string Value(string sql) => Db.GetString(sql);

    public static void Click(Control root, string content)
    {
        var b = root.GetLogicalDescendants().OfType<Button>().First(x => x.Content as string == content);
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
    }

    public static void Tap(Control c)
    {
        c.RaiseEvent(new TappedEventArgs(InputElement.TappedEvent, null));
        Pump();
    }

    // A dialog with a txtInput box and the OperationKeyView keypad, answered as typed and confirmed.
    public void Answer<T>(string text) where T : DialogMode
    {
        var d = Dialog<T>();
        Assert.NotNull(d);
        d.FindControl<TextBox>("txtInput").Text = text;
        Click(d, "确定");
    }

    // The message of the alert the job shows, closed with 确定.
    public string Alert()
    {
        var a = Dialog<w_display_alert>();
        if (a == null) return null;
        var msg = a.bf.GetString("error_message");
        Click(a, "确定");
        return msg;
    }

    // 结帐 opens w_touch_pay; the amount is typed and 现金 pressed on its keypad.
    public void Pay(string cash)
    {
        Main.WindowButton_Clicked("结帐", null);
        var pay = Dialog<w_touch_pay>();
        Assert.NotNull(pay);
        pay.txtPayInfo.Text = cash;
        Click(pay.Keypad, "现金");
    }
}
