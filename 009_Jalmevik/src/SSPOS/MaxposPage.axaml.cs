/*
 * Runs the login window, where an operator types an ID and a password and presses Enter to move
 * from the ID box to the password box and then to the login button. Logging in reads the operator
 * row by code and compares the password. On success it stores the operator's code and name on SYS,
 * hides this window, opens a main window chosen by the session's pType, and then closes itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using s = Synergy;
using g = Gboxt;
using Y = YesSir;
using Touch.Devices;
using Touch.Notifications;
using Gboxt.Devices;
using Gboxt.Logging;
using Touch.Controls;
using Touch.Logins;
using Gboxt.Languages;
using Touch.Errors;
using SSPOS.Windows;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia;

namespace SSPOS;

public partial class MaxposPage : LoginPage
{
    /// <summary>
    /// The setter also points kbs at the same box, so the on-screen keyboard and OnKeyDown's focus
    /// logic target the same field.
    /// </summary>
    private Avalonia.Controls.TextBox CurrentEntry
    {
        get => __CurrentEntry;
        set {
            kbs.CurrentEntry = value;
            __CurrentEntry = value;
        }
    }
    public string txtInput = string.Empty;
    protected readonly CountDown countDown = new ();
    private readonly CountDown ReturnTimer = new ();
    private g.xdic operator_pur = null;
    private Avalonia.Controls.TextBox __CurrentEntry = null;
    public object IsWorkRunning = new object();

    public MaxposPage()
    {
        InitializeComponent();
        // Entry_GotFocus updates only kbs, not CurrentEntry, so CurrentEntry changes only in this
        // constructor and in OnKeyDown.
        LogID.GotFocus += Entry_GotFocus;
        LogPass.GotFocus += Entry_GotFocus;
        // Starting on the ID box makes the first Enter move to the password box.
        CurrentEntry = LogID;
        RunningInfo["Title"] = "正禾收银系统";
        this.DataContext = this;
        LogID.Text = string.Empty;
        LogPass.Text = string.Empty;
        kbs.KeyPressed += (s) =>
        {
            if (s == "确认")
            {
            }
        };
    }
    

        protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // 延迟 300ms 确保窗口已激活
        await Task.Delay(300);
        LogID.Focus();
    }
    //回车键将焦点转移
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // 检查是否按下了回车键
        if (e.Key == Key.Enter)
        {
            // 如果当前焦点在LogID上，则将焦点转移到LogPass
            if (CurrentEntry.Name== "LogID")
            {
                LogPass.Focus();
                // This is set by hand because focusing does not update CurrentEntry; without it, a
                // second Enter would stay in this branch.
                CurrentEntry = LogPass;
            }
            // 如果当前焦点在LogPass上，则将焦点转移到cmbEnter
            else if (CurrentEntry.Name == "LogPass")
            {
                // CurrentEntry stays LogPass, so each later Enter focuses the button again.
                cmbEnter.Focus();
            }
        }
    }
    /* *
     * 取消
     * */
    public void cmbCancel_Clicked(object sender, RoutedEventArgs e)
    {

        this.Close();
    }

    /* *
     * 登陆
     * */
    public void cmbEnter_Clicked(object sender, RoutedEventArgs e)
    {
        string b = string.Empty;

        g.xdic dic = null;
        string p = string.Empty;
        string s = string.Empty;

        // Null text becomes empty, so the escaping and the comparison always have a string.
        p = (LogID.Text ?? "");
        s = (LogPass.Text ?? "");
        // Backslashes and single quotes are doubled before the code is placed inside the quoted
        // literal.
        b = $"select * from receiver where code='{p.Replace("\\", "\\\\").Replace("'", "''")}'";
        var da = sqlca.GetSQLJSon(b);
        // A null result and an empty result both end as an invalid operator.
        if (da == null || da.Count <= 0)
        {
            MsgBox("无效的操作员!", "确定", "取消");
            return;
        }

        // If several rows share the code, only the first is used.
        dic = (g.xdic)da.FirstOrDefault();

        // This is an exact ordinal string comparison of the typed text with the stored password
        // column.
        if (dic.GetString("password") != s)
        {
            MsgBox("密码不正确!", "确定", "取消");
            return;
        }

        SYS.receid = dic.GetString("code");
        SYS.name = dic.GetString("name");
        BaseWindow win = null;
        // Hiding first means only the new main window is visible; Close runs after it has been
        // shown.
        this.Hide();
        switch (Jalmevik.SessionInfo.sInfo.GetString("pType"))
        {
            case "智能分货程序":
            case "智能分货机":
                {
                    // The picker types load the active modules into SYS.sys_app before building
                    // the picker window, which receives the operator row.
                    b = "select * from sys_module where appname='Elephant' and state='正常'";
                    SYS.sys_app = sqlca.GetSQLJSon(b);
                    win = new SSPOS.Windows.w_picker_main(dic,null);
                    win.Show();
                    break;
                }

            default:
                {
                    // Any other pType opens the touch main window with no arguments.
                    win = new SSPOS.Windows.w_touch_main(null, null);
                    win.Show();
                    break;
                }

        }
        this.Close();
    }

    /* *
     * 设定
     * */
    public async virtual void cmbSetting_Clicked(object sender, TappedEventArgs e)
    {
        await TapGestureRecognizer_SettingTapped(null, null);
    }

    public void Entry_GotFocus(object sender, GotFocusEventArgs e)
    {
        // Senders that are not TextBoxes are ignored.
        if (sender is Avalonia.Controls.TextBox)
        {
            kbs.CurrentEntry = sender as Avalonia.Controls.TextBox;
        }
    }
}
