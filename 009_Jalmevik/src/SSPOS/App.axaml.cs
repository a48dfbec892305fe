using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using SSPOS.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Forest;

namespace SSPOS
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            // Loads the XAML paired with this class. It has to run before any of the app's styles
            // or resources are used.
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Registers the code-page encodings before any other startup step, because SyncPosSetup
        /// later calls Encoding.GetEncoding("gbk"). On .NET Core that call throws unless this
        /// provider is registered. The method is async void, so the awaited page load finishes
        /// before the window or view is built from it.
        /// </summary>
        public override async void OnFrameworkInitializationCompleted()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // EntryMain also runs AutoUpdate and AppSettings.Init.
            var cur = await new EntryMain().getmainpage();

            // Desktop lifetimes get a window. Single-view lifetimes host the same page object
            // inside a MainView instead.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Removes the first registered binding data-validator plugin so it does not add
                // its own validation to bindings.
                BindingPlugins.DataValidators.RemoveAt(0);
                // With this mode, the application exits as soon as its last open window closes.
                desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnLastWindowClose;
                new Jalmevik.Ava.MainWindow(cur).Show();
            }
            else
            if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new Jalmevik.Ava.MainView(cur);
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Builds the database connection from the settings file and chooses the start page from
        /// its "pType" value. The settings are polled up to 20 times with a 300 ms delay between
        /// tries, about 6 s at most. Polling stops early once the file has at least 5 keys and a
        /// non-empty pType. If it never does, the code goes on with whatever was last loaded.
        /// </summary>
        public async Task<Jalmevik.Ava.IIIView> Init()
        {
            string ls_file = Jalmevik.NoName.ApplicationPath + "\\Settings\\SSPOSSetting.json";
            for (int li_index = 0; li_index < 20; li_index++)
            {
                SessionInfo.Load(ls_file);
                if (SessionInfo.sInfo.Keys.Count >= 5 && SessionInfo.sInfo.GetString("pType") != string.Empty) { break; }
                await Task.Delay(300);
            }
            string ls_server = SessionInfo.sInfo.GetString("Server");
            string ls_port = "3306";
            int li_index2 = ls_server.IndexOf(":");
            if (li_index2 > 0)
            {
                ls_port = ls_server.Substring(li_index2 + 1);
                ls_server = ls_server.Substring(0, li_index2);
                if (g.xapi.IsNumber(ls_port)) SessionInfo.sInfo["Port"] = ls_port;
            }
            AppSettings.RunningInfo["fullscreen"] = "YES";
            IForestConnection sqlca = null;
            // Both picker types use a TeroConnection. For these, an empty port or the MariaDB
            // default 3306 is mapped to 7295, and fullscreen is turned off. Every other type
            // connects to the "maxpos" MariaDB database with the default credentials.
            switch (SessionInfo.sInfo.GetString("pType"))
            {
                case "智能分货机":
                case "智能分货程序":
                    sqlca = new TeroConnection
                    {
                        Server = ls_server,
                        Port = SessionInfo.sInfo.GetString("Port") == string.Empty ||
                        SessionInfo.sInfo.GetString("Port") == "3306" ? "7295" : SessionInfo.sInfo.GetString("Port")
                    };
                    AppSettings.RunningInfo["fullscreen"] = "NO";
                    break;
                default:
                    sqlca = new xmysql
                    {
                        DBMS = "MariaDB",
                        Server = ls_server,
                        Port = SessionInfo.sInfo.GetString("Port") == string.Empty ? "3306" : SessionInfo.sInfo.GetString("Port"),
                        Database = "maxpos",
                        Logid = "root",
                        LogPass = AppSettings.__default_db_pwd
                    };
                    break;
            }

            Jalmevik.Ava.IIIView MainPage = null;

            string ls_path = g.Utils.EnsurePath(new string[] { Velvovio.Platform.ExDiskPath, "Jalmevik/Touch/PrnStyle/" });
            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);

            // Retries the open with no upper bound on i. Each failure blocks the thread for 1 s.
            // The sixth failure (i = 6) gives up and returns WelcomePage. AppSettings.sqlca is
            // assigned even when Open then fails.
            for (int i = 1; ; i++)
            {
                try
                {
                    Trace.WriteLine("aaa->" + i.ToString());
                    AppSettings.sqlca = sqlca;
                    sqlca.Open();
                    // The sync runs in the background and is not awaited, so page selection
                    // continues while it works.
                    Task.Run(() => SyncPosSetup(sqlca));
                }
                catch (Exception ex)
                {
                    if (i > 5)
                    {
                        MainPage = new WelcomePage();
                        return MainPage;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                    continue;
                }
                break;
            }

            await Task.Delay(400);
            // Maps each known pType to its start page. Any unrecognized value falls back to
            // WelcomePage.
            if (SessionInfo.sInfo.GetString("pType") == "智能分货程序" || SessionInfo.sInfo.GetString("pType") == "智能分货机")
            {
                MainPage = new PickerPage();
            }
            else
            if (SessionInfo.sInfo.GetString("pType") == "自助收银机")
            {
                MainPage = new WelcomePage();
            }
            else if (SessionInfo.sInfo.GetString("pType") == "触屏收银机")
            {
                MainPage = new MaxposPage();
            }
            else if (SessionInfo.sInfo.GetString("pType") == "移动收银机")
            {
                // A saved login counts only if LoginTime is today or later. If building
                // w_mobile_main throws, the plain MobilePage is shown instead.
                if (SessionInfo.IsLogin
                    && SessionInfo.sInfo.ContainsKey("LoginTime")
                    && SessionInfo.sInfo.GetDateTime("LoginTime") >= DateTime.Today)
                {
                    try
                    {
                        MainPage = new w_mobile_main(null, "");
                    }
                    catch (Exception ex)
                    {
                        MainPage = new MobilePage();
                    }
                }
                else
                {
                    MainPage = new MobilePage();
                }
            }
            else
            {
                MainPage = new WelcomePage();
            }

            return MainPage;
        }

        /// <summary>
        /// Only SQLDbConnection instances are handled, so the TeroConnection used for picker types
        /// returns at once. Work is done on a cloned connection. If the clone cannot be opened, the
        /// error is saved and both the package download and the upgrade are skipped.
        /// </summary>
        private static void SyncPosSetup(IForestConnection sqlca)
        {
            SQLDbConnection conn = null;
            if (!(sqlca is SQLDbConnection)) return;
            try
            {
                conn = sqlca.Clone() as SQLDbConnection;
                ((g.xda)conn).Open();
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
                return;
            }

            try
            {
                // Upper-cases the posid and doubles backslashes and single quotes so the value can
                // sit inside the quoted SQL literal.
                string ls_posid = SessionInfo.sInfo.GetString("posid").ToUpper().Replace("\\", "\\\\").Replace("'", "''");
                // The CASE ordering puts this POS's own rows first. FirstOrDefault below therefore
                // picks a POS-specific setting over one stored under another posid. Example: rows
                // for 'A1' and 'B2' with posid 'A1' return A1's value.
                string ls_sql = string.Format("select * from posetup where item in ('server_name','server_port','fullscreen') order by (case when posid='{0}' then 0 else 1 end) ", ls_posid);
                List<g.xdic> rows = conn.GetSQLJSon(ls_sql);
                // Jumping to db_upgrade means the schema upgrade still runs when no setup rows
                // exist.
                if (rows == null || rows.Count <= 0) goto db_upgrade;

                g.xdic fullscreenRow = rows.FirstOrDefault(row => row.GetString("item") == "fullscreen");
                // This overwrites the fullscreen value chosen in Init. If there is no fullscreen
                // row, null is stored.
                AppSettings.RunningInfo["fullscreen"] = fullscreenRow?.GetString("value");
                string ls_serverName = rows.FirstOrDefault(row => row.GetString("item") == "server_name")?.GetString("value");
                string ls_serverPort = rows.FirstOrDefault(row => row.GetString("item") == "server_port")?.GetString("value");
                if (ls_serverName == string.Empty) goto db_upgrade;
                // A missing or non-numeric server_port falls back to 7296.
                if (!g.xapi.IsNumber(ls_serverPort)) ls_serverPort = "7296";

                var server = new TeroConnection
                {
                    Server = ls_serverName,
                    Port = ls_serverPort
                };
                server.Open();

                string ls_path = NoName.ApplicationPath + "\\temp\\";
                if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
                string ls_packFile = ls_path + "\\PrnStyle.dll";
                // The package is written to temp\PrnStyle.dll. It is then unzipped into the
                // application folder, overwriting existing files and reading entry names as GBK.
                if (server.GetPackageFolder("Maxpos", "PrnStyle", "2000-01-01", ls_packFile))
                {
                    if (File.Exists(ls_packFile))
                    {
                        ZipFile.ExtractToDirectory(ls_packFile, NoName.ApplicationPath, Encoding.GetEncoding("gbk"), true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        // Reached after every successful clone open, whether the download succeeded, failed or was
        // skipped.
        db_upgrade:
            try
            {
                ExData_Function.ue_maxpos_database_upgrade(conn);
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }
        }

        /// <summary>
        /// Applies pending update packages and may hand over to the external updater. It returns
        /// false only after starting zgUpdate.exe and killing the current process. Every other path
        /// returns true.
        /// </summary>
        public static bool AutoUpdate(string ServerName = "")
        {
            {
                string ls_path = NoName.ApplicationPath + "\\zgUpdate\\";
                if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);

                try
                {
                    // Walks the fixed key path below the current-user hive, skipping the hive name
                    // itself, and opens each part writable. It then sets the user's short time
                    // format to "HH:mm". A missing key leaves parent null, so nothing is set.
                    // Registry errors are only printed.
                    using (Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser)
                    {
                        var parent = reg;
                        string keys = @"HKEY_CURRENT_USER\Control Panel\International";
                        var keyArr = keys.Split('\\');
                        foreach (var item in keyArr)
                        {
                            if (item == "HKEY_CURRENT_USER") continue;
                            if (item == string.Empty) continue;
                            if (parent != null) parent = parent.OpenSubKey(item, true);
                        }
                        if (parent != null)
                        {
                            parent.SetValue("sShortTime", "HH:mm");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                // Only the listed module names get the D:\Jalmevik\zgUpdate folder. Failures to
                // create it are ignored.
                switch (NoName.ModuleFileName.ToLower())
                {
                    case "maxmis":
                    case "maxvip":
                    case "winpuma":
                    case "zgprint":
                    case "zgscale":
                    case "sspos":
                    case "maxsync":
                    case "maxpos":
                    case "corn":
                    case "camel":
                    case "shopex":
                    case "snake":
                    case "puma":
                    case "tiger":
                    case "backup":
                    case "bankmis":
                        try
                        {
                            if (!Directory.Exists("D:\\Jalmevik\\zgUpdate"))
                                Directory.CreateDirectory("D:\\Jalmevik\\zgUpdate");
                        }
                        catch { }
                        break;
                    default:
                        break;
                }

                // The same archive is unzipped into three targets with overwrite on. Each
                // extraction swallows its own errors, so a failure in one does not stop the
                // others.
                var Update_Zip = NoName.ApplicationPath + "\\zgUpdate.zip";
                if (File.Exists(Update_Zip))
                {
                    try
                    {
                        ZipFile.ExtractToDirectory(Update_Zip, NoName.ApplicationPath, true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        ZipFile.ExtractToDirectory(Update_Zip, "d:\\Jalmevik\\zgUpdate\\", true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        ZipFile.ExtractToDirectory(Update_Zip, NoName.ApplicationPath + "\\zgUpdate\\", true);
                    }
                    catch
                    {
                    }
                }

                string PackFile = NoName.ApplicationPath + "\\Update\\" + NoName.ModuleFileName + ".zip";
                // Between 04:00 and 05:59 (Hour 4 or 5), and only when a server name is passed,
                // the module's pending pack is deleted. That prevents the updater from being
                // launched for it.
                if (ServerName != string.Empty && File.Exists(PackFile) && DateTime.Now.Hour >= 4 && DateTime.Now.Hour <= 5)
                    File.Delete(PackFile);

                // The updater gets the quoted path of this module's exe, followed by the quoted
                // server name when one is given. The short sleep gives it time to start before
                // this process kills itself.
                if (File.Exists(PackFile) && File.Exists(NoName.ApplicationPath + "\\zgUpdate\\zgUpdate.exe"))
                {
                    try
                    {
                        var updateApp = new Process();
                        updateApp.StartInfo.FileName = NoName.ApplicationPath + "\\zgUpdate\\zgUpdate.exe";
                        updateApp.StartInfo.Arguments = "\"" + NoName.ApplicationPath + "\\"
                            + NoName.ModuleFileName + ".exe\"" + (ServerName == string.Empty ? string.Empty : (" \"" + ServerName + "\""));
                        updateApp.Start();
                        Thread.Sleep(100);
                        Process.GetCurrentProcess().Kill();
                        Process.GetCurrentProcess().Kill();
                        Process.GetCurrentProcess().Kill();
                        return false;
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception(ex);
                    }
                }
            }
            return true;
        }
    }
}
