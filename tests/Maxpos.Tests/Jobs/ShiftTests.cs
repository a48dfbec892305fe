/*
 * F12 locks the touch till until the logged-in cashier's password passes the authentication
 * dialog, and End closes the shift, going back to the login page with a 交班 row in sell_waste_day.
 * Each test logs in through Till and closes its window on dispose.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Jalmevik.Forest;
using SSPOS;
using Xunit;

namespace Maxpos.Tests.Jobs;

// Screen lock (F12) and shift end (End) on the touch till.
public class ShiftTests
{
    static void Authen(Till t, string password)
    {
        var a = t.Dialog<w_authen>();
        Assert.NotNull(a);
        a.Entry_Code.Text = "1001";
        a.Entry_Password.Text = password;
        a.Entry_Password.Focus();
        Till.Pump();
        Till.Click(a, "确定");
    }

    [AvaloniaFact]
    public void Screen_lock_opens_only_with_the_cashiers_password()
    {
        using var t = Till.Login();
        t.Press(Key.F12);
        var lockView = t.Dialog<w_screen_lock>();
        Assert.NotNull(lockView);
        Till.Tap(lockView.GetLogicalDescendants().OfType<Label>().First());
        // A wrong password (the login used 1) leaves the lock shown.
        Authen(t, "9");
        Assert.NotNull(t.Shown<w_screen_lock>());
        Till.Tap(lockView.GetLogicalDescendants().OfType<Label>().First());
        Authen(t, "1");
        Assert.True(Till.Until(() => t.Shown<w_screen_lock>() == null));
    }

    [AvaloniaFact]
    public void Shift_end_writes_the_shift_row_and_returns_to_login()
    {
        using var t = Till.Login();
        t.Press(Key.End);
        // Shift end may take longer than Until's default 8 seconds, so 30 are allowed.
        Assert.NotNull(Till.Until(() => t.Shown<MaxposPage>(), 30000));
        Assert.NotEqual("0", t.Value("select count(*) from sell_waste_day where type='交班'"));
    }
}
