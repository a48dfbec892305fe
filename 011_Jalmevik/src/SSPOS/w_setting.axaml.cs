/*
 * Runs the device setup dialog. The constructor fills the form dictionary bf with defaults and the
 * caller's values. OnLoaded then fills blanks from the local poslist table in the background. The
 * enter handler binds the device through an HTTP call. On success it copies the form into the
 * shared SessionInfo.sInfo, opens a database connection for the chosen type and stores it in
 * AppSettings.sqlca. It then saves the session and closes with a non-null result. The device type
 * is held both as the pType name and as the numeric pType1, converted each way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SSPOS
{
    public partial class w_setting : Jalmevik.Forest.DialogMode
    {
        public w_setting(ExtendedDictionary rs)
        {
            InitializeComponent();
            // Defaults are set before the caller's values are copied in, so any matching key in rs
            // overrides them.
            if (bf.GetString("posid") == string.Empty) bf["posid"] = ApiHelper.host_name;
            if (bf.GetString("Server") == string.Empty) bf["Server"] = "127.0.0.1";
            if (bf.GetString("pType") == string.Empty) bf["pType"] = "自助收银机";


            // corpid is cleared first, so it comes only from rs or later from poslist.
            bf["corpid"] = "";
            foreach (System.Collections.Generic.KeyValuePair<string, object> item in rs)
            {
                bf[item.Key] = item.Value;
            }
            // The login defaults to the stored user, while the password always starts blank and
            // must be typed.
            bf["LogID"] = bf["sUser"];
            bf["LogPass"] = "";
            bf["version"] = Jalmevik.Ava.AppInfo.BuildString;

            // Maps the type name to the number pType1. Both sorting-machine names map to 3, and
            // any unknown name falls to 0.
            switch(bf.GetString("pType"))
            {
                case "移动收银机":
                    bf["pType1"] = 1;
                    break;
                case "触屏收银机":
                    bf["pType1"] = 2;
                    break;
                case "智能分货机":
                case "智能分货程序":
                    bf["pType1"] = 3;
                    break;
                default:
                    bf["pType1"] = 0;
                    break;
            }
        }

        protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            string ls_sql = string.Empty;

            base.OnLoaded(e);

            // Fire-and-forget: the dialog shows at once and any exception is swallowed, leaving
            // the form as it was.
            _ = Task.Run(delegate ()
            {
                try
                {
                    // Works on a clone pointed at the local maxpos database, so the shared
                    // connection is not changed.
                    using (Jalmevik.Forest.SQLDbConnection sqlca = Jalmevik.AppSettings.sqlca.Clone() as Jalmevik.Forest.SQLDbConnection)
                    {
                        sqlca.Server = "127.0.0.1";
                        sqlca.Database = "maxpos";
                        sqlca.Open();
                        ls_sql = "select * from poslist";
                        System.Collections.Generic.List<ExtendedDictionary> dt = sqlca.GetSQLJSon(ls_sql);
                        // Uses poslist only when it has exactly one row, and only to fill fields
                        // that are still blank.
                        if (dt.Count == 1)
                        {
                            ExtendedDictionary dic = dt.FirstOrDefault();
                            if (bf.GetString("corpid") == string.Empty) bf["corpid"] = dic["corpid"];
                            if (bf.GetString("posid") == string.Empty) bf["posid"] = dic["posid"];
                            // Builds a login from corpid by replacing its first character with
                            // "2", e.g. corpid "1234" gives "2234".
                            if (bf.GetString("LogID") == string.Empty && bf.GetString("corpid") != string.Empty) bf["LogID"] = "2" + bf.GetString("corpid").Substring(1);
                        }
                    }
                }
                catch { }
            });
        }

        private async void cmbEnter_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            string ls_server = string.Empty;
            string ls_port = string.Empty;

            // Maps pType1 back to a name. A value of 3 always becomes the "程序" name, even if the
            // dialog opened with "智能分货机".
            switch (bf.GetString("pType1"))
            {
                case "0":
                    bf["pType"] = "自助收银机";
                    break;
                case "1":
                    bf["pType"] = "移动收银机";
                    break;
                case "2":
                    bf["pType"] = "触屏收银机";
                    break;
                case "3":
                    bf["pType"] = "智能分货程序";
                    break;
                default:
                    break;
            }

            ExtendedDictionary dic = new ExtendedDictionary
            {
                ["corpid"] = bf.GetString("corpid"),
                ["logid"] = bf.GetString("LogID"),
                ["password"] = bf.GetString("LogPass"),
            };

            // Stays disabled until a failure path or the connection step re-enables it, which
            // blocks repeat binds.
            cmbEnter.IsEnabled = false;

            Jalmevik.ForestApp.fillbindinfo(dic);
            // Uses "Touch" when fillbindinfo left appname empty.
            dic["appname"] = dic.GetString("appname") == string.Empty ? "Touch" : dic["appname"];

            ExtendedDictionary rs = await g.xhttp.req("/ant/user/BindDevice", dic);

            if (rs.str("ReturnCode") == "OK")
            {
                await uf_errorwait("认证完成", false);

                // These session values are set before the connection is tried, so they stay in
                // memory even if it fails.
                Jalmevik.SessionInfo.sInfo["corpid"] = bf["corpid"];
                Jalmevik.SessionInfo.sInfo["pType"] = bf["pType"];
                Jalmevik.SessionInfo.sInfo["posid"] = bf["posid"];
                Jalmevik.SessionInfo.sInfo["Server"] = bf["Server"];
                Jalmevik.SessionInfo.sInfo["Port"] = "3306";
                Jalmevik.SessionInfo.sInfo["sUser"] = bf["LogID"];
                Jalmevik.SessionInfo.sInfo["IsAuthen"] = "YES";

                if (bf.GetString("Server").IndexOf(":") > 0)
                {
                    ls_server = bf.GetString("Server");
                    string[] sss = ls_server.Split(':');
                    if (ApiHelper.IsNumber(sss[1]))
                    {
                        ls_server = sss[0];
                        Jalmevik.SessionInfo.sInfo["Port"] = sss[1];
                    }
                }
                else
                {
                    ls_server = bf.GetString("Server");
                }

                try
                {
                    Jalmevik.Forest.IForestConnection sqlca;
                    switch (Jalmevik.SessionInfo.sInfo.GetString("pType"))
                    {
                        case "智能分货程序":
                            // The sorting program uses a per-company database, "db" plus corpid,
                            // e.g. "db1234".
                            sqlca = new Jalmevik.Forest.TeroConnection
                            {
                                Server = ls_server,
                                Port = Jalmevik.SessionInfo.sInfo.GetString("Port") == string.Empty ? "3306" : Jalmevik.SessionInfo.sInfo.GetString("Port"),
                                Database = "db" + Jalmevik.SessionInfo.sInfo.GetString("corpid")
                            };
                            sqlca.Open();
                            break;
                        default:
                            // Every other type uses the shared maxpos database with the default
                            // credentials.
                            sqlca = new Jalmevik.Forest.xmysql
                            {
                                DBMS = "MariaDB",
                                Server = ls_server,
                                Port = Jalmevik.SessionInfo.sInfo.GetString("Port") == string.Empty ? "3306" : Jalmevik.SessionInfo.sInfo.GetString("Port"),
                                Database = "maxpos",
                                Logid = Jalmevik.AppSettings.__default_db_uid,
                                LogPass = Jalmevik.AppSettings.__default_db_pwd
                            };
                            sqlca.Open();
                            break;
                    }
                    // Set only after Open succeeds. On failure the error is shown, the earlier
                    // connection stays and the dialog stays open.
                    Jalmevik.AppSettings.sqlca = sqlca;
                }
                catch (System.Exception ex)
                {
                    await uf_errorwait(ex, false);
                    return;
                }
                finally
                {
                    cmbEnter.IsEnabled = true;
                }

                try
                {
                        // A failed save shows the exception, its message and its stack trace in
                        // turn, and leaves the dialog open.
                        Jalmevik.SessionInfo.Save(Jalmevik.SessionInfo.sInfo);
                    }
                    catch (System.Exception ex)
                    {
                        await uf_errorwait(ex, false);
                        await uf_errorwait(ex.Message, false);
                        await uf_errorwait(ex.StackTrace, false);
                        return;
                }

                try
                {
                    // The non-null result, unlike cancel's null, tells the caller setup finished.
                    Close(new ExtendedDictionary());
                }
                catch
                {
                }
                }
            else
            {
                // Shows the server's errmsg when the response has one, or a generic failure
                // message.
                string errmsg = (rs as System.Collections.Generic.Dictionary<string, object>).ContainsKey("errmsg") ? "认证失败: " + rs.str("errmsg") : "认证失败, 请联系客服处理。";
                await uf_errorwait(errmsg, false);
                cmbEnter.IsEnabled = true;
            }
        }

        private void cmbCancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Closes with null so the caller can tell cancel apart from success.
            Close(null);
        }

        private void ExitButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {

            // Ends the whole process, not just this dialog.
            Environment.Exit(0);
        }

        private async void cmbUpgrade_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {

        }

        async System.Threading.Tasks.Task checkupdate()
        {
            if (!await Jalmevik.AutoUpdater.getversion())
            {
                Jalmevik.ToastTip.Show("已是最新版本", true);
                return;
            }
            Jalmevik.ToastTip.Show("正在后台下载最新版本...", true);
            await Jalmevik.AutoUpdater.downloadapk();
            Jalmevik.ToastTip.Show("即将安装最新版本...", true);
            Jalmevik.AutoUpdater.installupdate();
        }

        private async void Label_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            // Loads the test index view by app name and type name at run time, then pushes it onto
            // navigation.
            Jalmevik.Ava.IIIView view = await Jalmevik.Hots.CreateInstance(Jalmevik.ForestApp.AppName, "1a", "SSPOS.Test", "SSPOS.Test.IndexView") as Jalmevik.Ava.IIIView;
            Navigation.Push(view);
        }
    }
}
