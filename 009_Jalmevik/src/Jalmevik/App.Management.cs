/*
 * Holds the app's process-wide static state: session and device handles, configuration
 * dictionaries, operator and organization strings, and a live RunningInfo dictionary that the UI
 * reads. Init starts a one-shot timer. Its handler runs two seconds later, then every five minutes
 * after each run. On each run it counts recent unfinished sales for this POS on a cloned
 * connection, reloads POS and organization details into SYS and posetup, and re-initializes key
 * functions. Save writes every public static property whose value is a string or value type to a
 * personal file as JSON.
 */
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using g;
using Velvovio.Devices;
using Velvovio.Devices.Windows;
using SSPOS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Input;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using Jalmevik.Tiger.Forest;

namespace Jalmevik
{
    internal static class AppSettings
    {
        /// <summary>
        /// True only when the "SendException" entry of ApplicationInfo is exactly "YES"; any other
        /// value, including empty, gives false.
        /// </summary>
        public static bool SendException
        { get => ApplicationInfo.GetString("SendException") == "YES"; }

        public static event EventHandler? DialogModeChanged = null!;
        public static bool IsDialogMode
        {
            get => __IsDialogMode;
            set
            {
                // The event fires only on a real change and before the field is written, so a
                // handler reading IsDialogMode still sees the old value. The new value is passed
                // as the sender.
                if (value != __IsDialogMode)
                {
                    DialogModeChanged?.Invoke(value, null);
                }
                __IsDialogMode = value;
            }
        }

        private static string __Certificate { get; set; } = string.Empty;
        public static string Certificate
        {
            get => __Certificate;
            set
            {
                __Certificate = value;
            }
        }

        public static string appname { get; set; } = string.Empty;

        public static xdic ApplicationInfo = new xdic();
        public static List<xdic> AppMenus { get; } = new List<xdic>();

        public static object[] WindowConfig { get; set; } = null;

        public static object[] UserConfig { get; set; } = null;
        public static xdic appconfig { get; set; } = new xdic();
        public static xdic posetup { get; set; } = new xdic();

        public static string tmpPath { get; set; } = "";

        public static string corpid { get; set; } = "";

        public static string op_code { get; set; } = "";

        public static string op_name { get; set; } = "";

        public static string organ { get; set; } = "";

        public static string organ_name { get; set; } = "";

        public static string provider { get; set; } = "";

        public static string organ_code { get; set; } = "";

        public static string ConnectionType { get; set; } = "TunoConnection";

        public static bool ScanToSave = false;

        /// <summary>
        /// The timer handler only checks this connection's state and clones it. Its own queries run
        /// on the clone held in scc.
        /// </summary>
        public static Jalmevik.Forest.IForestConnection sqlca = null!;

        /// <summary>
        /// Created on the first timer run that has a connected sqlca, then reused by every later
        /// run.
        /// </summary>
        private static SQLDbConnection scc = null!;

        public static Jalmevik.Forest.BaseConnection zg = null!;

        public static key_function Fun { get; set; } = new key_function();

        public static sys_profile SYS { get; set; } = new sys_profile();
        public static n_device_printer _printer = null;

        public static IIIDialog DialogPage = null;

        private static bool __IsDialogMode = false;

        public static DateTime TappedTime = DateTime.Today;

        public static n_device_aiface _aiface = null;

        public static n_speech __n_speech = null;

        public static TouchInterface __DialogPage = null;

        private static xobsdic __RunningInfo { get; } = new xobsdic();
        /// <summary>
        /// Every read stamps "time" with the current time, so the stamp moves on each access. The
        /// setter merges the given entries and skips "DialogMode". It never removes keys, and a
        /// null value is ignored.
        /// </summary>
        public static xobsdic RunningInfo
        {
            get
            {
                __RunningInfo["time"] = DateTime.Now;
                return __RunningInfo;
            }
            set
            {
                if (value != null)
                {
                    foreach (var item in value)
                    {
                        if (item.Key == "DialogMode")
                        {
                        }
                        else
                            __RunningInfo[item.Key] = item.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Only public static properties are read, so fields such as ApplicationInfo or ScanToSave
        /// are left out. Dictionaries, lists and nulls are skipped because they are neither string
        /// nor value type. Reading RunningInfo here still restamps its "time".
        /// </summary>
        public static void Save()
        {
            xdic data = new xdic();
            var mapping = typeof(AppSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            foreach (var item in mapping)
            {
                object v = item.GetValue(null);
                if (v is string || v is System.ValueType)
                {
                    data[item.Name] = v;
                }
            }
            Utils.WritePersonalFile(".AppSettings", xjson.stringify(data));
        }

        private static Timer timer = null!;
        public static void Init()
        {
            // The timer is created without a due time. Change(2000, 0) fires it once after 2 s
            // with no period, and TimerHandler schedules the next run itself.
            timer = new Timer(TimerHandler);
            timer.Change(2000, 0);
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a quoted SQL literal,
        /// and turns null into empty. For example, a'b\c becomes a''b\\c.
        /// </summary>
        private static string SqlLiteral(string? value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        #region 自动检测是否有交易未完成
        public static void TimerHandler(object? sender)
        {
            string sql = string.Empty;
            string results = string.Empty;
            string code = string.Empty;
            int count = 0;
            xdic posinfo = new xdic();
            try
            {
                // The timer is stopped first so a slow run cannot overlap the next one. The
                // finally block re-arms it for five minutes even when this method returns early.
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
                if (SessionInfo.sInfo == null || sqlca == null || !sqlca.IsConnected)
                    return;

                if (scc == null)
                {
                    // If the clone is not an SQLDbConnection, scc stays null and this run ends;
                    // the next run tries again.
                    scc = sqlca.Clone() as Jalmevik.Forest.SQLDbConnection;
                    if (scc == null)
                        return;

                    scc?.Open();
                }
                try
                {
                    // Counts sales from the last month for this posid whose suspend is not 8 or 9
                    // and that have at least one salesitems row.
                    sql = $"select count(*) from sales where selldate>=date_add(now(),interval -1 month) and posid='{SqlLiteral(SYS.posid)}' and suspend not in (8,9) and id in (select id from salesitems group by id)";
                    code = scc.GetString(sql);
                    // A numeric reply of "3" sets uFinished to "未完成交易3笔". Zero or a non-numeric
                    // reply clears it. A failed query leaves the previous text in place.
                    if (base_function.IsNumber(code) && (count = int.Parse(code)) > 0)
                    {
                        RunningInfo["uFinished"] = "未完成交易" + count.ToString() + "笔";
                    }
                    else
                    {
                        RunningInfo["uFinished"] = "";
                    }

                }
                catch (Exception) { }

                try
                {
                    SYS.posid = SessionInfo.sInfo.GetString("posid");
                    RunningInfo["posid"] = SessionInfo.sInfo.GetString("posid");
                    // Sorting puts the matching posid first, so when nothing matches, the first
                    // poslist row is used instead. An empty table leaves posinfo null, and corpid
                    // and Organ become null.
                    sql = $"select * from poslist order by (case when posid='{SqlLiteral(SYS.posid)}' then 0 else 1 end) limit 1";
                    var rs = scc.GetSQLJSon(sql);
                    posinfo = rs.FirstOrDefault();

                    SYS.corpid = posinfo?.GetString("corpid");
                    SYS.Organ = posinfo?.GetString("serverid");

                    // Uses the same fallback: the organization whose code matches Organ, otherwise
                    // the first one for the corpid.
                    sql = $"select name from sys_organ where corpid='{SqlLiteral(SYS.corpid)}' order by (case when code='{SqlLiteral(SYS.Organ)}' then 0 else 1 end) limit 1";
                    posetup["posid"] = SYS.posid;
                    posetup["organ"] = SYS.Organ;
                    posetup["organ_name"] = scc.GetString(sql);

                    RunningInfo["organ_name"] = posetup["organ_name"];
                    SYS.posetup["pType"] = SessionInfo.sInfo.GetString("pType");

                    // Any exception in this block is swallowed, so the steps after a failing one
                    // are skipped until the next run.
                    Fun.uf_initial_system(scc, false);
                }
                catch
                {
                }
                // The device is looked up again on every run while the main connection stays
                // connected and aifacetype is non-empty, replacing _aiface.
                if (sqlca.IsConnected)
                {
                    if (SYS.posetup["aifacetype"] != string.Empty)
                    {
                        _aiface = n_device_aiface.GetDevice(SYS.posetup["aifacetype"]);
                    }
                }
            }
            catch (Exception e)
            {
                xerr.save_exception(e);
            }
            finally
            {
                timer?.Change(5 * 60 * 1000, 0);
            }
        }
        #endregion
    }
}
