/*
 * Builds the application's first page at startup. It writes a MariaDB config, polls for session
 * settings, and picks a database or Tero connection from the "pType" setting. It then retries
 * opening that connection and returns a page chosen by the same setting. init runs first: it
 * clears error state, applies any pending update through AutoUpdate and starts trace output, and
 * AutoUpdate may launch an updater and end the process before any page is built. Once the
 * connection opens, background tasks fetch an update package and print-style files and upgrade
 * tables, while the main flow reads corpid, organ and SpeekType; SqlEscape doubles quotes in
 * values put into SQL text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Jalmevik.Ava;

namespace SSPOS
{
	/// <summary>
	/// Holds no fields, so all state passes through the static Jalmevik session and settings
	/// members.
	/// </summary>
	public class EntryMain : IEntry
	{
		/// <summary>
		/// Returns WelcomePage if the connection still fails after the retry limit. Otherwise the
		/// page depends on pType: PickerPage for the two picker types, WelcomePage for "自助收银机",
		/// MaxposPage for "触屏收银机", a mobile page for "移动收银机" and WelcomePage for anything else.
		/// </summary>
		public async Task<IIIView> getmainpage()
		{
			init();

			var mainpage = default(IIIView);

			string str_server = string.Empty, str_port = string.Empty;
			var ls_sql = string.Empty;

			var ls_settings = Jalmevik.NoName.ApplicationPath + "\\Settings\\SSPOSSetting.json";
			var ls_path = "/sdcard/mariadb/";

			// Each candidate directory that exists gets the same config, and the copy beside the
			// application is rewritten once per existing directory. Write failures are ignored so
			// startup continues.
			foreach (var ls_dir in new[] { "/sdcard/mariadb/", "Internal Memory/mariadb" })
			{
				ls_path = ls_dir;
				if (!Directory.Exists(ls_path)) continue;

				var msconf = """
[mysqld] 
sql_mode="STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION"
default_storage_engine=innodb
character-set-server=utf8
max_allowed_packet=50M
max_connections=100
max_connect_errors=200000
#innodb_force_recovery = 6


key_buffer_size = 20M
innodb_buffer_pool_size = 128M
innodb_buffer_pool_instances = 2
query_cache_type = OFF
query_cache_size = 0
expire_logs_days = 15
tmp_table_size = 81M
innodb_log_file_size = 256M
innodb_log_files_in_group = 2
group_concat_max_len = 102400

""";

				try
				{
					File.WriteAllText(Jalmevik.NoName.ApplicationPath + "//my.cnf", msconf);
				}
				catch { }

				try
				{
					File.WriteAllText(ls_path + "//my.cnf", msconf);
				}
				catch { }
			}
			// Reloads the settings file up to 30 times, 300 ms apart (about 9 seconds), until it
			// has at least five keys and a non-empty pType. After the last try it goes on with
			// whatever loaded.
			for (var i = 0; i < 30; i++)
			{
				//加载配置信息
				Jalmevik.SessionInfo.Load(ls_settings);
				if (Jalmevik.SessionInfo.sInfo.Keys.Count >= 5 && Jalmevik.SessionInfo.sInfo.GetString("pType") != string.Empty)
				{
					break;
				}
				await Task.Delay(300);
			}

			if (Jalmevik.SessionInfo.sInfo.GetString("corpid") == "501541" || true)
			{
				// Turns off HTTP error reporting and makes every trace write flush at once.
				g.xerr.UseHttp = false;

				System.Diagnostics.Trace.AutoFlush = true;
			}

			//获取配置信息
			str_server = Jalmevik.SessionInfo.sInfo.GetString("Server");
			str_port = "3306";
			var li_index = str_server.IndexOf(":");
			if (li_index > 0)
			{
				str_port = str_server.Substring(li_index + 1);
				str_server = str_server.Substring(0, li_index);
				if (g.xapi.IsNumber(str_port)) Jalmevik.SessionInfo.sInfo["Port"] = str_port;
			}
			if (str_server == string.Empty) str_server = "127.0.0.1";

			// Every 2 seconds for up to 10 tries it takes the update server from posetup, or for
			// "智能分货程序" keeps the main server with port 7295, and stops once the name is non-empty.
			// It then falls back to the main server and port 7295 if needed and requests the
			// update package.
			_ = Task.Run(async () =>
			{
				var str_server1 = str_server;
				var str_port1 = str_port;
				for (var i = 0; i < 10; i++)
				{
					await Task.Delay(2000);
					if (Jalmevik.SessionInfo.sInfo.GetString("pType") == "智能分货程序")
					{
						str_port1 = "7295";
					}
					else
					{
						str_server1 = Jalmevik.AppSettings.Fun.SYS.posetup["server_name"];
						str_port1 = Jalmevik.AppSettings.Fun.SYS.posetup["server_port"];
					}
					if (str_server1 != string.Empty) break;
				}
				if (string.IsNullOrEmpty(str_server1)) str_server1 = str_server;
				if (!g.xapi.IsNumber(str_port1)) str_port1 = "7295";
				Jalmevik.Forest.base_function.GetUpdatePackage(str_server1, int.Parse(str_port1), 0);
			});

			Jalmevik.AppSettings.RunningInfo["fullscreen"] = "YES";
			Jalmevik.Forest.IForestConnection? sqlca = null;
			// Picker types use a TeroConnection whose port becomes 7295 when the session port is
			// empty or the MySQL default 3306, and they turn fullscreen off. All other types use
			// the "maxpos" MariaDB database, on port 3306 by default, with the built-in
			// credentials.
			switch (Jalmevik.SessionInfo.sInfo.GetString("pType"))
			{
				case "智能分货机":
				case "智能分货程序":
					sqlca = new Jalmevik.Forest.TeroConnection
					{
						Server = str_server,
						Port = Jalmevik.SessionInfo.sInfo.GetString("Port") == string.Empty || Jalmevik.SessionInfo.sInfo.GetString("Port") == "3306" ? "7295" : Jalmevik.SessionInfo.sInfo.GetString("Port")
					};
					Jalmevik.AppSettings.RunningInfo["fullscreen"] = "NO";
					break;
				default:

					sqlca = new Jalmevik.Forest.xmysql() { DBMS = "MariaDB", Server = str_server, Port = Jalmevik.SessionInfo.sInfo.GetString("Port") == string.Empty ? "3306" : Jalmevik.SessionInfo.sInfo.GetString("Port") };
					sqlca.Database = "maxpos";
					sqlca.Logid = Jalmevik.AppSettings.__default_db_uid;
					sqlca.LogPass = Jalmevik.AppSettings.__default_db_pwd;
					break;
			}

			//准备生成打印模板的目录
			ls_path = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath, "Jalmevik/Touch/PrnStyle/");
			if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);

			var li_x = 0;
			// li_x counts connection attempts. An exception waits 1 second and retries until li_x
			// exceeds 30 (10 when the connection's server is empty), then returns WelcomePage
			// directly. An empty server goes straight to WelcomePage.
			while (true)
			{
				try
				{
					System.Diagnostics.Trace.WriteLine(li_x);
					if (str_server == string.Empty)
					{
						mainpage = new WelcomePage();
						break;
					}

					li_x++;
					System.Diagnostics.Trace.WriteLine("aaa->" + li_x);
					// Stored before Open, so AppSettings holds this connection even when Open
					// throws and the loop retries.
					Jalmevik.AppSettings.sqlca = sqlca;
					sqlca.Open();
					// Table creation runs only when the connection is a SQLDbConnection.
					if (sqlca is Jalmevik.Forest.SQLDbConnection sqldb) Jalmevik.Forest.ExData_Function.CreateTables(sqldb);
					var ls_value = string.Empty;
					ls_sql = "select 1 from information_schema.SCHEMATA where schema_name='mysql'";
					ls_value = sqlca.GetString(ls_sql);
					System.Diagnostics.Trace.WriteLine(ls_value);

					// Maintenance runs on a clone so it does not share the main connection with
					// the startup flow. It returns at once for connections that are not
					// SQLDbConnection, and a failed clone or open is logged and ends the task.
					_ = Task.Run(() =>
					{
						Jalmevik.Forest.SQLDbConnection? conn = null;
						if (sqlca is not Jalmevik.Forest.SQLDbConnection) return;
						try
						{
							conn = sqlca.Clone() as Jalmevik.Forest.SQLDbConnection;
							conn.Open();
						}
						catch (Exception ex)
						{
							g.xerr.save_exception(ex);
							return;
						}

						try
						{
							String ip = String.Empty, port = String.Empty;
							var database = "maxpos";
							var ls_sql = string.Empty;
							// Reads posetup from the current database and from "puma" if that
							// schema exists, else from "maxpos". Rows for this posid sort first,
							// then rows with a non-empty value, so each FirstOrDefault below picks
							// the most specific filled value for its item.
							if (conn.Exists("select 1 from information_schema.SCHEMATA where schema_name='puma'")) database = "puma";
							ls_sql = $"""
select * from posetup where item in ('server_name','server_port','fullscreen') 
union all
select * from {database}.posetup where item in ('server_name','server_port','fullscreen') 
order by (case when posid='{SqlEscape(Jalmevik.SessionInfo.sInfo.GetString("posid").ToUpper())}' then 0 else 1 end),(case when value<>'' and value is not null then 0 else 1 end) 
""";
							var lr_posetup = conn.GetSQLJSon(ls_sql);

							// With no rows or an empty server_name, the print-style download is
							// skipped and only the table upgrade runs.
							if (lr_posetup == null || !(lr_posetup.Count > 0)) goto db_upgrade;

							var lr_row = lr_posetup.FirstOrDefault((g.xdic row) => row.GetString("item") == "fullscreen");
							Jalmevik.AppSettings.RunningInfo["fullscreen"] = lr_row?.GetString("value");

							ip = lr_posetup.FirstOrDefault((g.xdic row) => row.GetString("item") == "server_name")?.GetString("value");
							port = lr_posetup.FirstOrDefault((g.xdic row) => row.GetString("item") == "server_port")?.GetString("value");
							if (ip == string.Empty) goto db_upgrade;
							// A missing or non-numeric server_port becomes 7296.
							if (!g.xapi.IsNumber(port)) port = "7296";

							var tero = new Jalmevik.Forest.TeroConnection() { Server = ip, Port = port };
							tero.Open();
							string ls_temp_path = Jalmevik.NoName.ApplicationPath + "\\temp\\";
							if (!Directory.Exists(ls_temp_path)) Directory.CreateDirectory(ls_temp_path);
							string packagefile = ls_temp_path + "\\PrnStyle.dll";

							// Downloads the "PrnStyle" package into temp\PrnStyle.dll as a zip
							// archive. It then extracts it over the application directory with GBK
							// entry names, overwriting existing files.
							if (tero.GetPackageFolder("Maxpos", "PrnStyle", "2000-01-01", packagefile))
							{
								if (File.Exists(packagefile))
								{
									ZipFile.ExtractToDirectory(packagefile, Jalmevik.NoName.ApplicationPath, System.Text.Encoding.GetEncoding("gbk"), true);
									var fss = Directory.GetDirectories(Jalmevik.NoName.ApplicationPath);
								}
							}
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex.Message);
						}

					// Both the goto and the normal path reach this label, so the upgrade runs
					// whether or not the download worked. Errors from UpgradeDatabase are dropped;
					// those from ue_maxpos_database_upgrade are logged.
					db_upgrade:
						try
						{
							var ls_tables = new List<string>();
							ls_tables.Add("sell_waste_day");
							ls_tables.Add("sell_waste_bak");//本表是用来备份sell_waste的
							ls_tables.Add("account_integral");
							ls_tables.Add("account_integral_bak");//本表是用来备份account_integral的;
							ls_tables.Add("account_integral_comm");
							ls_tables.Add("account_integral_comm_bak");//本表是用来备份account_integral_comm的;
							ls_tables.Add("account_card");
							ls_tables.Add("account_card_bak");//本表是用来备份account_card的;
							ls_tables.Add("account_coup");
							ls_tables.Add("account_coup_bak");//本表是用来备份account_coup的;
							ls_tables.Add("account_wkq");
							ls_tables.Add("account_wkq_bak");//本表是用来备份account_wkq的;
							ls_tables.Add("pop_info");
							ls_tables.Add("d_datadel");
							Jalmevik.Forest.ExData_Function.UpgradeDatabase(conn, ls_tables);
						}
						catch (Exception ex) { }

						try
						{
							Jalmevik.Forest.ExData_Function.ue_maxpos_database_upgrade(conn);
						}
						catch (Exception ex)
						{
							g.xerr.save_exception(ex);
						}
					});

					//mysql 是否初始化
					if (sqlca.IsConnected)
					{
						// Picks the poslist row whose posid equals the host name, or else any one
						// row, to set corpid and organ. With no rows, both keep their earlier
						// values.
						ls_sql = string.Format("select corpid,serverid from poslist order by (case when posid='{0}' then 0 else 1 end) limit 1", SqlEscape(Convert.ToString(g.xapi.host_name)));
						var rows = sqlca.GetSQLJSon(ls_sql);
						var row = rows?.FirstOrDefault();
						if (row != null)
						{
							Jalmevik.AppSettings.SYS.corpid = row.GetString("corpid");
							Jalmevik.AppSettings.SYS.Organ = row.GetString("serverid");
						}

						// In the union the organ-specific SpeekType query comes before the 'ALL'
						// query. AppSettings.Init then runs after corpid, organ and SpeekType are
						// set.
						ls_sql = string.Format("select message from pos_config where code='SpeekType' and corpid='{0}' and organ='{1}'\r\nunion all\r\nselect message from pos_config where code='SpeekType' and corpid='{0}' and organ='ALL'", SqlEscape(Jalmevik.AppSettings.SYS.corpid), SqlEscape(Jalmevik.AppSettings.SYS.Organ));
						Jalmevik.AppSettings.SYS.posetup["SpeekType"] = sqlca.GetString(ls_sql);

						Jalmevik.AppSettings.Init();
					}
					// Leaves the retry loop even when IsConnected is false, skipping only the
					// lookups above.
					break;
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex.Message);
					if (li_x > ((sqlca.Server != string.Empty) ? 30 : 10))
					{
						mainpage = new WelcomePage();
						return mainpage;
					}
					await Task.Delay(1000);
				}
			}

			// Page selection runs only after the loop ends with a break; the retry-limit path has
			// already returned.
			if (Jalmevik.SessionInfo.sInfo.GetString("pType") == "智能分货程序" || Jalmevik.SessionInfo.sInfo.GetString("pType") == "智能分货机")
				mainpage = new PickerPage();
			else if (Jalmevik.SessionInfo.sInfo.GetString("pType") == "自助收银机")
				mainpage = new WelcomePage();
			else if (Jalmevik.SessionInfo.sInfo.GetString("pType") == "触屏收银机")
				mainpage = new MaxposPage();
			else if (Jalmevik.SessionInfo.sInfo.GetString("pType") == "移动收银机")
			{
				mainpage = null;
				// Reuses a login from today only when receid and organ are set. The stored LogPass
				// must equal the receiver row's password to open w_mobile_main with that row. A
				// missing row, a mismatch or a constructor failure falls back to MobilePage.
				if (Jalmevik.SessionInfo.IsLogin && Jalmevik.SessionInfo.sInfo.ContainsKey("LoginTime")
					&& Jalmevik.SessionInfo.sInfo.GetDateTime("LoginTime") >= DateTime.Today
					&& Jalmevik.SessionInfo.sInfo.GetString("receid") != string.Empty
					&& Jalmevik.SessionInfo.sInfo.GetString("organ") != string.Empty)
				{
					ls_sql = $"select * from receiver where code='{SqlEscape(Convert.ToString(Jalmevik.SessionInfo.sInfo["receid"]))}'";
					var rws = sqlca.GetSQLJSon(ls_sql);
					if (rws == null || !(rws.Count > 0))
					{
					}
					else
					{
						var rw = rws.FirstOrDefault();
						if (rw.GetString("password") != Jalmevik.SessionInfo.sInfo.GetString("LogPass"))
						{

						}
						else
						{
							try
							{
								mainpage = new SSPOS.Windows.w_mobile_main(rw);
							}
							catch (Exception ex)
							{
								mainpage = null;
							}
						}
					}
					if (mainpage == null) mainpage = new MobilePage();
				}
				else
				{
					mainpage = new MobilePage();
				}
			}
			else mainpage = new WelcomePage();
			return mainpage;
		}

		/// <summary>
		/// Doubles backslashes and single quotes, e.g. O'Neil\ becomes O''Neil\\; null stays null.
		/// </summary>
		private static string SqlEscape(string value)
		{
			return value?.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Clears errors and runs AutoUpdate, which may end the process. It then starts the socket
		/// trace listener, sends a first trace line and resets cached base info and menus so a
		/// repeated call starts fresh.
		/// </summary>
		private void init()
		{
			g.xerr.clean();
			g.xerr.UseHttp = false;
			AutoUpdate();

			Velvovio.SocketTraceListener.Start("trace.example", 5588);
			System.Diagnostics.Trace.WriteLine("Welcome!"); //给hostServer进程发启动消息

			Jalmevik.ForestApp.BaseInfo = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IEnumerable<g.xdic>>();
			Jalmevik.AppSettings.AppMenus.Clear();

		}
		/// <summary>
		/// Returns true when no updater is launched; launching one kills the current process.
		/// </summary>
		public static bool AutoUpdate(string ServerName = "")
		{
			var ls_line_1 = string.Empty;
			var ls_line_2 = string.Empty;
			var ls_updatedir = Jalmevik.NoName.ApplicationPath + "\\zgUpdate\\";
			if (!Directory.Exists(ls_updatedir)) Directory.CreateDirectory(ls_updatedir);

			var configfile = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

			try
			{
				// Walks the path parts, skipping the hive name and empty parts, and opens "Control
				// Panel" then "International" writable under the current user. It then sets the
				// short time format to 24-hour "HH:mm". A missing subkey leaves registryKey null
				// and nothing is set; errors are only printed.
				using (RegistryKey key = Registry.CurrentUser)
				{
					RegistryKey registryKey = key;
					string path = @"HKEY_CURRENT_USER\Control Panel\International";
					string[] array = path.Split('\\');
					foreach (string text in array)
					{
						switch (text)
						{
							case "HKEY_CLASSES_ROOT":
							case "HKEY_CURRENT_USER":
							case "HKEY_LOCAL_MACHINE":
							case "HKEY_USERS":
							case "HKEY_CURRENT_CONFIG":
								{
									continue;
								}
						}
						if (text == string.Empty)
						{
							continue;
						}

						if (registryKey != null)
							registryKey = registryKey.OpenSubKey(text, true);
					}
					if (registryKey != null)
					{
						registryKey.SetValue("sShortTime", "HH:mm");
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			// For the listed module names, creates D:\Jalmevik\zgUpdate, ignoring errors.
			switch (Jalmevik.NoName.ModuleFileName.ToLower())
			{
				case "sspos":
				case "maxpos":
				case "puma":
				case "backup":
				case "bankmis":
				case "camel":
				case "corn":
				case "maxmis":
				case "maxsync":
				case "maxvip":
				case "shopex":
				case "snake":
				case "tiger":
				case "winpuma":
				case "zgprint":
				case "zgscale":
					try
					{
						if (!Directory.Exists("D:\\Jalmevik\\zgUpdate")) Directory.CreateDirectory("D:\\Jalmevik\\zgUpdate");
					}
					catch
					{

					}
					break;
			}

			// zgUpdate.zip is extracted to three places, each attempt separate, with overwrite and
			// errors ignored. The zip itself is kept.
			var zipfile = Jalmevik.NoName.ApplicationPath + "\\zgUpdate.zip";
			//zgUpdate.zip
			if (File.Exists(zipfile))
			{
				try
				{
					ZipFile.ExtractToDirectory(zipfile, Jalmevik.NoName.ApplicationPath, true);
				}
				catch { }


				try
				{
					ZipFile.ExtractToDirectory(zipfile, "d:\\Jalmevik\\zgUpdate\\", true);
				}
				catch { }

				try
				{
					ZipFile.ExtractToDirectory(zipfile, Jalmevik.NoName.ApplicationPath + "\\zgUpdate\\", true);
				}
				catch { }
			}

			var packagename = Path.Combine(Jalmevik.NoName.ApplicationPath, "Update",
							  Jalmevik.NoName.ModuleFileName.Replace(".Desktop", "") + ".zip");

			// When a server name is given, a pending package is deleted if the hour is 4 or 5,
			// i.e. from 04:00 to 05:59.
			if (string.Empty != ServerName 
				&& File.Exists(packagename)
				&& DateTime.Now.Hour >= 4
				&& DateTime.Now.Hour <= 5)
			{
				File.Delete(packagename);
			}

			// Starts the updater with the quoted exe path and, if given, the server name; e.g.
			// module "SSPOS.Desktop" gives "...\SSPOS.exe". After 100 ms the current process kills
			// itself so the updater can replace its files.
			if (File.Exists(packagename)
			   && File.Exists(Jalmevik.NoName.ApplicationPath + "\\zgUpdate\\zgUpdate.exe"))
			{
				try
				{
					var app = new Process();
					app.StartInfo.FileName = Jalmevik.NoName.ApplicationPath + "\\zgUpdate\\zgUpdate.exe";
					app.StartInfo.Arguments = "\"" + Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName.Replace(".Desktop", "") + ".exe\""
											+ (ServerName == string.Empty ? string.Empty : (" \"" + ServerName + "\""));
					app.Start();

					Thread.Sleep(100);
					System.Diagnostics.Process.GetCurrentProcess().Kill();

					System.Diagnostics.Process.GetCurrentProcess().Kill();

					System.Diagnostics.Process.GetCurrentProcess().Kill();

					return false;
				}
				catch (System.Exception ex)
				{
					g.xerr.save_exception(ex);
				}
			}
			return true;
		}
	}



}
