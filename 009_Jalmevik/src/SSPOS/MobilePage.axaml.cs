/*
 * Shows a mobile login window whose constructor sets its title. Cancel closes the window, and a
 * tap on the settings control is passed to the settings handler inherited from LoginPage.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Touch.Logins;
using Touch.Notifications;


using Touch.Controls;
using SSPOS.Properties;
using Touch.Devices;
using g = Gboxt;
using Gboxt.Devices;
using Gboxt.Logging;
using Gboxt.Languages;
using Touch.Errors;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia;
using y = YesSir;
using Synergy;

namespace SSPOS;

public partial class MobilePage : LoginPage
{
    public string txtInput = string.Empty;
    protected readonly CountDown countDown = new ();
    private readonly CountDown ReturnTimer = new ();
    private g.xdic operator_pur = null;
    public object IsWorkRunning = new object();
    
    public MobilePage()
    {
        InitializeComponent();
        RunningInfo["Title"] = "正禾移动收银";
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
      
    }
    
    /* *
    * 设定
    * */
    public async virtual void cmbSetting_Clicked(object sender, TappedEventArgs e)
    {
        // Both the sender and the arguments are passed as null, so the inherited handler gets no
        // details about the tap.
        await TapGestureRecognizer_SettingTapped(null, null);
    }
}
