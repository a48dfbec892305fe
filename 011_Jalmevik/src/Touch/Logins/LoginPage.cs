/*
 * Prepares the login screen by connecting to the point-of-sale database using session settings. It
 * then loads this terminal's company, store and store name into shared settings. The constructor
 * runs LoadWindowConfig before binding, which may replace the global connection. The settings tap
 * opens a setting dialog and, once it is confirmed, swaps the app's main page according to the
 * chosen terminal type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using g;
using Jalmevik.Forest.Maxpos;

namespace Touch.Logins
{
    public class LoginPage : Jalmevik.Forest.LoginCorePage
    {
        /// <summary>
        /// Fun and SYS forward to app-wide settings, so values set through them here change shared
        /// state seen by the rest of the app.
        /// </summary>
        public key_function Fun { get=>Jalmevik.AppSettings.Fun; set=>Jalmevik.AppSettings.Fun=value; }
        public sys_profile SYS { get => Fun.SYS; set => Fun.SYS = value; }
        public IEnumerable<xdic> CorpList;
        public IEnumerable<xdic> OrganList;
        public xobsdic rs { get; } = new xobsdic();

        public xdicstring posetup => Fun.SYS.posetup;  // 收银机设置

        public Jalmevik.Forest.IForestConnection sqlca => Jalmevik.AppSettings.sqlca;

        public LoginPage()
        {
            LoadWindowConfig();
            this.DataContext = this;
        }

        /// <summary>
        /// Escapes a value for use inside quoted SQL: MySqlHelper escaping for the MySQL
        /// connection, otherwise each single quote is doubled, e.g. O'Hara becomes O''Hara; null
        /// stays null.
        /// </summary>
        private string SqlText(string value)
        {
            if (value == null) return null;
            if (sqlca is Jalmevik.Forest.xmysql) return MySqlConnector.MySqlHelper.EscapeString(value);
            return value.Replace("'", "''");
        }

        /// <summary>
        /// 加载收银机配置信息，修改数据库连接等
        /// </summary>
        public virtual void LoadWindowConfig()
        {
            string ls_sql = string.Empty;
            int count = 0;

            if (Jalmevik.SessionInfo.sInfo.GetString("Server")==string.Empty) return;
            if (Jalmevik.SessionInfo.sInfo!= null)
            {
                string li_vlu = Jalmevik.SessionInfo.sInfo.GetString("Server");
                string ls_port = "3306";
                count= li_vlu.IndexOf(":");
                if (count > 0)
                {
                    ls_port = li_vlu.Substring(count + 1);
                    li_vlu = li_vlu.Substring(0,count);
                    if (xapi.IsNumber(ls_port)) Jalmevik.SessionInfo.sInfo["Port"]= ls_port;
                }


                // A new MariaDB connection is built only when none exists, or when the current one
                // is an SQLDbConnection pointing at another host or port; other connection types
                // are kept as they are.
                if(sqlca==null || ((sqlca.Server != li_vlu || sqlca.Port!= ls_port)&&sqlca is Jalmevik.Forest.SQLDbConnection))
                {
                    Jalmevik.AppSettings.sqlca = new Jalmevik.Forest.xmysql();
                    sqlca.DBMS = "MariaDB";
                    sqlca.Server =li_vlu;
                    sqlca.Port = ((Jalmevik.SessionInfo.sInfo.GetString("Port") == string.Empty)? "3306" : Jalmevik.SessionInfo.sInfo.GetString("Port"));
                    sqlca.Database = "maxpos";
                    sqlca.Logid = "root";
                    sqlca.LogPass = Jalmevik.AppSettings.__default_db_pwd;
                    sqlca.Open();
                }
            }
            if (sqlca != null && sqlca.IsConnected)
            {
                SYS.posid = Jalmevik.SessionInfo.sInfo.GetString("posid");
                RunningInfo["posid"] = Jalmevik.SessionInfo.sInfo.GetString("posid");
                try
                {
                    // Prefers the poslist row whose posid matches this terminal, otherwise takes
                    // the first row returned; with no rows, corpid and Organ become null.
                    ls_sql = string.Format("select * from poslist order by (case when posid='{0}' then 0 else 1 end) limit 1",SqlText(SYS.posid));
                    List<xdic> ls_row = sqlca.GetSQLJSon(ls_sql);
                    xdic dt = ls_row.FirstOrDefault();
                    SYS.corpid = dt?.GetString("corpid");
                    SYS.Organ = dt?.GetString("serverid");
                }
                catch (Exception ex)
                {
                    xerr.save_exception(ex);

                    xerr.save_exception(ex.Message + "\r\nLoginPage.cs, 156行");
                    // Rethrowing after logging means a failed lookup aborts LoadWindowConfig and,
                    // with it, the page constructor.
                    throw;
                }

                // Uses the same ordering: the store name comes from the organ whose code equals
                // Organ, else any organ of the company.
                ls_sql = string.Format("select name from sys_organ where corpid='{0}' order by (case when code='{1}' then 0 else 1 end) limit 1",
                        SqlText(SYS.corpid), SqlText(SYS.Organ));


                posetup["posid"] = SYS.posid;
                posetup["organ"] = SYS.Organ;
                posetup["organ_name"] = sqlca.GetString(ls_sql);

                //更新框架中的
                RunningInfo["organ_name"] = posetup["organ_name"];
            }

        }


        public virtual async Task TapGestureRecognizer_SettingTapped(object sender, EventArgs e)
        {
            string	 ls_barcode = string.Empty, pType = string.Empty;
            SSPOS.w_setting page = new SSPOS.w_setting(Jalmevik.SessionInfo.sInfo);
            var dicres = await this.Navigation.ShowDialog(page,9999,9999);
            
            // A null dialog result means the settings were not confirmed, so the current page is
            // kept.
            if (dicres == null) return;
            Jalmevik.AppSettings.TimerHandler(null);
            if (this.SYS.posid == string.Empty) this.SYS.posid = Jalmevik.SessionInfo.sInfo.GetString("posid");

            Jalmevik.Ava.IIIView MainPage;

            // Picks the main page from the saved terminal type; any unlisted or empty type falls
            // through to WelcomePage.
            switch (Jalmevik.SessionInfo.sInfo.GetString("pType"))
            {
                case "触屏收银机":
                    MainPage = new SSPOS.MaxposPage();
                    break;

                case "移动收银机":
                    MainPage = new SSPOS.MobilePage();
                    break;
                case "智能分货程序":
                    MainPage = new SSPOS.PickerPage();
                    break;
                case "自助收银机":
                default:
                    MainPage = new SSPOS.WelcomePage();
                    break;
            }

            if (MainPage != null)
            {
                this.Navigation.SetMain(MainPage);
            }
        }
    }
}
