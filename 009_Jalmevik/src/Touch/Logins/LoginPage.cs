/*
 * A maximized login window that, as it is built, makes sure a MariaDB connection exists from the
 * session settings and writes the register's posid, corp, organ and organ name into the shared
 * profile. Its Fun, SYS, sqlca and RunningInfo properties read and write application-wide
 * AppSettings state, so whatever it loads is seen by the pages that follow. The settings dialog
 * then chooses which main window replaces this one. With fullscreen set to YES the window chrome
 * is removed.
 */
using g;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;

using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using Jalmevik.Forest.base_component;
using TALLEBEX;

namespace Touch.Logins;

public class LoginPage : ContentPage
{
    /// <summary>
    /// Fun, RunningInfo and sqlca pass straight through to AppSettings; SYS and posetup reach
    /// through Fun, so Fun must be set before they are used.
    /// </summary>
    public key_function Fun { get { return AppSettings.Fun; } set { AppSettings.Fun = value; } }
    public xobsdic RunningInfo { get { return AppSettings.RunningInfo; } set { AppSettings.RunningInfo = value; } }
    public sys_profile SYS { get { return Fun.SYS; } set { Fun.SYS = value; } }
    public xdicstring posetup { get { return Fun.SYS.posetup; } }
    public IForestConnection sqlca { get { return AppSettings.sqlca; } set { AppSettings.sqlca = value; } }
    public IEnumerable<xdic> CorpList;
    public IEnumerable<xdic> OrganList;

    public xobsdic rs { get; } = new xobsdic();

    public LoginPage()
    {
        LoadWindowConfig();

        this.WindowState = WindowState.Maximized;
        if (((xdic)AppSettings.RunningInfo).GetString("fullscreen").ToUpper() == "YES") {
            this.ExtendClientAreaToDecorationsHint = true;
            this.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            this.ExtendClientAreaTitleBarHeightHint = -1;
        }
        this.WindowState = WindowState.Maximized;
        this.DataContext = this;
    }

    /// <summary>
    /// Doubles backslashes first and then single quotes, so a value can sit inside a single-quoted
    /// MySQL literal, e.g. a'b becomes a''b; null stays null.
    /// </summary>
    static string SqlText(string value) => value?.Replace("\\", "\\\\").Replace("'", "''");

    public virtual void LoadWindowConfig()
    {
        string server, port; 
        int pos=0;

        port = "3306";
        if (SessionInfo.sInfo.GetString("Server") == string.Empty)
            return;

        if (SessionInfo.sInfo != null)
        {
            server = SessionInfo.sInfo.GetString("Server");
            // A Server value such as db:3307 splits into host db and port 3307. The port is stored
            // in the session only when it is numeric; otherwise the session's existing Port, or
            // 3306, is used when opening.
            pos = server.IndexOf(":");
            if (pos > 0)
            {
                port = server.Substring(pos + 1);
                server = server.Substring(0, pos);
                if (xapi.IsNumber(port)) SessionInfo.sInfo["Port"] = port;
            }
            // A new connection is only built when none exists, or when server or port changed and the
            // current one is an SQLDbConnection.
            if (sqlca == null || sqlca.Server != server || sqlca.Port != port)
            {
                if (sqlca == null || sqlca is SQLDbConnection)
                {
                    sqlca = new xmysql();
                    sqlca.DBMS = "MariaDB";
                    sqlca.Server = server;
                    sqlca.Port = SessionInfo.sInfo.GetString("Port") == string.Empty ? "3306" : SessionInfo.sInfo.GetString("Port");
                    sqlca.Database = "maxpos";
                    sqlca.Logid = "root";
                    sqlca.LogPass = Jalmevik.AppSettings.__default_db_pwd;
                    sqlca.Open();
                }
            }
        }
        if (sqlca != null && sqlca.IsConnected)
        {
            SYS.posid = SessionInfo.sInfo.GetString("posid");
            RunningInfo["posid"] = SessionInfo.sInfo.GetString("posid");
            // The ordering puts the row with a matching posid first, so an unknown posid still
            // yields some row. With no rows at all, dic is null and corpid and Organ become null.
            string ls_sql = string.Format("select * from poslist order by (case when posid='{0}' then 0 else 1 end) limit 1", SqlText(SYS.posid));
            List<xdic> dics = sqlca.GetSQLJSon(ls_sql);
            xdic dic = dics.FirstOrDefault();
            SYS.corpid = dic?.GetString("corpid");
            SYS.Organ = dic?.GetString("serverid");
            // In the same way, the organ whose code matches comes first, and otherwise any organ
            // of the corp is used.
            ls_sql = string.Format("select name from sys_organ where corpid='{0}' order by (case when code='{1}' then 0 else 1 end) limit 1",
                SqlText(SYS.corpid), SqlText(SYS.Organ));
            posetup["posid"] = SYS.posid;
            posetup["organ"] = SYS.Organ;
            posetup["organ_name"] = sqlca.GetString(ls_sql);
            RunningInfo["organ_name"] = posetup["organ_name"];
        }
    }

    public virtual async Task TapGestureRecognizer_SettingTapped(object sender, EventArgs e)
    {
        string ls_barcode = string.Empty;
        string pType = string.Empty;

        w_setting page = new TALLEBEX.w_setting(SessionInfo.sInfo);
        page.FullScreen = true;
        page.WindowState = WindowState.Maximized;
        xdic dicres = await page.ShowDialog<xdic>(this);

        // A null result means the settings dialog was dismissed, and the current window stays.
        if (dicres == null) return;

        AppSettings.TimerHandler(null);
        BaseWindow MainPage;
        // The pType saved by the settings dialog picks the main window; an empty or unknown value
        // falls back to WelcomePage.
        switch (SessionInfo.sInfo.GetString("pType"))
        {
            case "触屏收银机":
                MainPage = new MaxposPage();
                break;
            case "移动收银机":
                MainPage = new MobilePage();
                break;
            case "智能分货程序":
                MainPage = new PickerPage();
                break;
            case "自助收银机":
            default:
                MainPage = new WelcomePage();
                break;
        }
        if (MainPage != null)
        {
            // The new main window is shown before this one is closed.
            this.Hide();
            MainPage.Show();
            this.Close();
        }
    }
}
