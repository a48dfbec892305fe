/*
 * Login pages for the till. MaxposPage and MobilePage look the operator code up in the receiver
 * table, compare the stored password as an exact string, record the operator on SYS, and replace
 * the navigation root with a main window. MaxposPage binds the on-screen keyboard to whichever
 * text box last gained focus, and both pages move focus from LogID to LogPass to the enter button
 * on Return. MobilePage also resolves the store through poslist and sys_organ and saves the login
 * details into SessionInfo. PickerPage reuses the MaxposPage login and changes only the title.
 */
using Avalonia.Controls;
using Jalmevik.Forest;
using Jalmevik.Ava;
using Jalmevik;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Linq;
using SSPOS.Windows;
using Jalmevik.Forest.Controls;
using System;
using Avalonia.Threading;

namespace SSPOS
{
    public partial class MaxposPage : MaxposBasePage
    {
        public string txtInput = string.Empty;

        protected readonly CountDown countDown = new();
        private readonly CountDown ReturnTimer = new CountDown();
        private ExtendedDictionary operator_pur = null;

        public object IsWorkRunning = new();

        public MaxposPage()
        {
            InitializeComponent();

            LogID.GotFocus += Entry_GotFocus;
            LogPass.GotFocus += Entry_GotFocus;
            // Starts the Return-key chain at the ID box so OnKeyDown finds a non-null CurrentEntry
            // before any box has gained focus.
            CurrentEntry = LogID;
            RunningInfo["Title"] = "正禾收银系统";

            
            if (ApiHelper.host_name == "JALTAVAN" || ApiHelper.host_name == "RALSAVO")
            {
                LogID.Text = "1001";
                LogPass.Text = "1";
            }
            


            kbs.KeyPressed += (s,e) =>
            {
                if (e == "确认")
                {
                }

            };
        }

        /// <summary>
        /// The 300 ms wait runs after base.OnLoaded returns, so focus moves to LogID only after the
        /// loaded handling has finished.
        /// </summary>
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            await Task.Delay(300);
            this.LogID.Focus();
        }

        /// <summary>
        /// On Return, advances by control name from ID to password to the enter button. At LogPass,
        /// CurrentEntry is left unchanged, so each further Return focuses the button again.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Return)
            {
                if (CurrentEntry.Name == "LogID")
                {
                    this.LogPass.Focus(); CurrentEntry = LogPass;
                }
                else if (CurrentEntry.Name == "LogPass")
                {
                    this.cmbEnter.Focus();
                }
            }
        }




        /// <summary>
        /// Exits the whole process with code 0 rather than navigating back.
        /// </summary>
        public override void cmbCancel_Clicked(object sender, RoutedEventArgs e)
        {
            System.Environment.Exit(0);
            


        }


        /// <summary>
        /// The code is escaped before it goes into the SQL text, and the first matching receiver
        /// row decides the login. SYS gets the operator only after both checks pass.
        /// </summary>
        public override async void cmbEnter_Clicked(object sender, RoutedEventArgs e)
        {
            string ls_sql = string.Empty;
            string ls_code = string.Empty;
            string ls_pwd = string.Empty;

            ls_code = LogID.Text??"";
            ls_pwd = LogPass.Text??"";
            ls_sql = string.Format("select * from receiver where code='{0}'", MySqlConnector.MySqlHelper.EscapeString(ls_code));
            var rs_list = sqlca.GetSQLJSon(ls_sql);
            // A null or empty result means no such operator. The error is awaited and then the
            // method returns, so nothing after it runs.
            if (rs_list == null || rs_list.Count <= 0)
            {
                await uf_errorwait("无效的操作员!");
                
                return;
            }
            ExtendedDictionary rs = rs_list.FirstOrDefault();
            if (rs.GetString("password") != ls_pwd)
            {
                await uf_errorwait("密码不正确!");
                return;
            }
            SYS.receid = rs.GetString("code");
            SYS.name = rs.GetString("name");
            // Both picker pTypes load the enabled Elephant modules into SYS.sys_app before opening
            // the picker window. Any other value opens the touch main window.
            switch (SessionInfo.sInfo.GetString("pType"))
            {
                case "智能分货程序":
                case "智能分货机":
                    ls_sql = "select * from sys_module where appname='Elephant' and state='正常' order by app_code,subapp_id,module";
                    SYS.sys_app = sqlca.GetSQLJSon(ls_sql);

                    var win = new w_picker_main(rs);
                    this.Navigation.SetMain(win);
                    break;
                default:

                    var win1 = new w_touch_main(rs);
                    this.Navigation.SetMain(win1);
                    break;
            }



           
            

        }



        /// <summary>
        /// Opens settings through the base page's handler, passing no sender or args.
        /// </summary>
        public virtual async void cmbSetting_Clicked(object sender, TappedEventArgs e)
        {
            await this.TapGestureRecognizer_SettingTapped(null, null);

        }

        /// <summary>
        /// Only text boxes update the tracked entry. The same box becomes both CurrentEntry and the
        /// keyboard's target, so keyboard presses go to the focused field.
        /// </summary>
        public void Entry_GotFocus(object sender, GotFocusEventArgs e)
        {
            if (sender is TextBox)
            {
                kbs.CurrentEntry = CurrentEntry = sender as TextBox;
            }
        }



    }

    public partial class MobilePage : MaxposBasePage
    {
        public string txtInput = string.Empty;

        protected readonly CountDown countDown = new();
        private readonly CountDown ReturnTimer = new CountDown();
        private ExtendedDictionary operator_pur = null;

        public object IsWorkRunning = new();

        public MobilePage()
        {
            InitializeComponent();

            RunningInfo["Title"] = "正禾移动收银";

            if (ApiHelper.host_name == "JALTAVAN")
            {
                this.bf["LogID"] = "1001";
                this.bf["LogPass"]= "1";
            }
        }

        

        /// <summary>
        /// CurrentEntry is first set here, after the delay, because this page attaches no GotFocus
        /// handlers.
        /// </summary>
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            await Task.Delay(300);
            CurrentEntry = LogID;
            this.LogID.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Return)
            {
                if (CurrentEntry.Name == "LogID")
                {
                    this.LogPass.Focus(); CurrentEntry = LogPass;
                }
                else if (CurrentEntry.Name == "LogPass")
                {
                    this.cmbEnter.Focus();
                }
            }
        }




        /// <summary>
        /// Runs the same operator check as MaxposPage, then finds the store. The subquery sorts the
        /// poslist row whose posid equals SYS.posid first (0 before 1) and takes one serverid; if
        /// this till is absent, some other row's serverid is used. That serverid is then looked up
        /// as a sys_organ code.
        /// </summary>
        public override async void cmbEnter_Clicked(object sender, RoutedEventArgs e)
        {
            string ls_sql = string.Empty;
            string ls_code = string.Empty;
            string ls_pwd = string.Empty;

            ls_code = LogID.Text ?? "";
            ls_pwd = LogPass.Text ?? "";
            ls_sql = string.Format("select receiver.* from receiver where code='{0}'", MySqlConnector.MySqlHelper.EscapeString(ls_code));
            var rs_list = sqlca.GetSQLJSon(ls_sql);
            if (rs_list == null || rs_list.Count <= 0)
            {
                await uf_errorwait("无效的操作员!");

                return;
            }
            ExtendedDictionary rs = rs_list.FirstOrDefault();
            if (rs.GetString("password") != ls_pwd)
            {
                await uf_errorwait("密码不正确!");
                return;
            }


            ls_sql = $"select * from sys_organ where code=(select serverid from poslist order by (case when posid='{SYS.posid}' then 0 else 1 end) limit 1)";
            rs_list = sqlca.GetSQLJSon(ls_sql);
            // Login stops here if no organ row matches, so SYS and the session stay untouched.
            if (rs_list== null || rs_list.Count<=0)
            {
                await uf_errorwait("门店信息不正确!");
                return;
            }
            SYS.receid = rs.GetString("code");
            SYS.name = rs.GetString("name");

            // The access token is just the current tick count written as text.
            SessionInfo.sInfo["access_token"] = DateTime.Now.Ticks.ToString();

            SessionInfo.sInfo["LoginTime"] = DateTime.Now;
            SessionInfo.sInfo["receid"] = rs["code"];
            // The display name falls back to the code when the name column is empty.
            SessionInfo.sInfo["name"] = rs.GetString("name") == string.Empty ? rs["code"] : rs["name"];
            SessionInfo.sInfo["LogPass"] = rs["password"];
            SessionInfo.sInfo["organ"] = rs_list.FirstOrDefault().GetString("code");
            SessionInfo.sInfo["oName"] = rs_list.FirstOrDefault().GetString("name");
            // Persists the session once every field has been set.
            SessionInfo.Save(SessionInfo.sInfo);


            var pType = SessionInfo.sInfo.GetString("pType");
            IIIView win;
            // Only a default branch exists, so every pType opens the mobile main window.
            switch (pType)
            {

                default:
                    win = new w_mobile_main(rs);
                    break;
            }
            this.Navigation.SetMain(win);



        }



        public override void cmbCancel_Clicked(object sender, RoutedEventArgs e)
        {
            System.Environment.Exit(0);



        }


        public virtual async void cmbSetting_Clicked(object sender, TappedEventArgs e)
        {
            await this.TapGestureRecognizer_SettingTapped(null, null);

        }

        

    }

    public class PickerPage: MaxposPage
    {

        /// <summary>
        /// The MaxposPage constructor runs first, so this title overwrites the one set there.
        /// </summary>
        public PickerPage()
        {

            RunningInfo["Title"] = "正禾快捷分货系统";


        }
    }

}
