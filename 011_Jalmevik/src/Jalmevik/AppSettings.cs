/*
 * Keeps process-wide POS state in static members and runs a background timer that refreshes that
 * state from the database. Init arms a one-shot timer. Its handler pauses the timer, clones the
 * main connection into a private one and reads the till's unfinished-sale count, organ and speech
 * settings. It then reinitialises Fun's system profile and opens a second server connection that
 * is used to set the local clock, and finally re-arms itself. Results land in SYS.posetup, posetup
 * and RunningInfo, and Save writes the public static string and value-type properties to a
 * personal file as JSON.
 */
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Policy;
using Jalmevik;
using g;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik
{
    static class AppSettings
    {
        public static readonly string __default_db_uid = "root";
        /// <summary>
        /// Falls back to a fixed built-in value only when the configuration lookup returns null; a
        /// configured empty string is returned as it is.
        /// </summary>
        public static string __default_db_pwd {
            get
            {
                return ForestApp.GetConfigString("default_db_pwd") ?? "maxpos";
            }
        }
        private static string __Certificate
        {
            get;
            set;
        } = string.Empty;
        public static string appname { get; set; } = string.Empty;
        public static xdic ApplicationInfo = new xdic();
        public static List<xdic> AppMenus { get; } = new List<xdic>();
        /// <summary>
        /// True only when ApplicationInfo holds exactly "YES" for this key; the comparison is
        /// case-sensitive, so "yes" or any other value gives false.
        /// </summary>
        public static bool SendException
        {
            get
            {
                return ApplicationInfo.GetString("SendException") == "YES";
            }
        }
        public static object?[]? WindowConfig
        {
            get;
            set;
        } = null;
        public static object?[]? UserConfig
        {
            get;
            set;
        } = null;
        public static xdic appconfig
        {
            get;
            set;
        } = new xdic();
        public static xdic posetup
        {
            get;
            set;
        } = new xdic();
        public static string tmpPath { get; set; } = "";
        public static string corpid { get; set; } = "";
        public static string op_code { get; set; } = "";
        public static string op_name { get; set; } = "";
        public static string organ { get; set; } = "";
        public static string organ_name { get; set; } = "";
        public static string provider { get; set; } = "";
        public static string organ_code { get; set; } = "";

        public static bool ScanToSave = false;

        public static string ConnectionType { get; set; } = "TunoConnection";
        /// <summary>
        /// TimerHandler only checks this connection and clones it into scc; all of the handler's
        /// queries go through the clone.
        /// </summary>
        public static IForestConnection sqlca = null;
        /// <summary>
        /// Used only by TimerHandler, and recreated whenever it is null or its underlying
        /// connection is not Open.
        /// </summary>
        private static SQLDbConnection scc = null;
        public static BaseConnection zg = null;

        public static key_function Fun
        {
            get;
            set;
        } = new key_function();

        public static n_device_printer _printer = null;

        public static DialogMode DialogPage = null;

        private static bool __IsDialogMode = false;
        public static event EventHandler DialogModeChanged;
        /// <summary>
        /// Forwards to Fun.SYS, so assigning a new Fun also changes what SYS returns.
        /// </summary>
        public static sys_profile SYS
        {
            get
            {
                return Fun.SYS;
            }
            set
            {
                Fun.SYS = value;
            }
        }

        public static bool IsDialogMode
        {
            get
            {
                return __IsDialogMode;
            }
            // DialogModeChanged fires only on an actual change and before the field is updated, so
            // a handler that reads IsDialogMode still sees the old value; the new value is passed
            // boxed as the sender, with null event args.
            set
            {
                if (value != __IsDialogMode)
                    DialogModeChanged?.Invoke(value, null);
                __IsDialogMode = value;
            }
        }
        public static DateTime TappedTime = DateTime.Today;
        public static string Certificate
        {
            get
            {
                return __Certificate;
            }
            set
            {
                __Certificate = value;
            }
        }
        /// <summary>
        /// The field order and 16-bit widths follow the Win32 SYSTEMTIME layout that SetLocalTime
        /// reads.
        /// </summary>
        private struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }
        [DllImport("kernel32.dll")]
        static extern bool SetLocalTime(out SYSTEMTIME lpSystemTime);
        public static n_device_aiface _aiface = null;
        private static xobsdic __RunningInfo
        {
            get;
        } = new xobsdic();

        public static xobsdic RunningInfo
        {
            // Every read stamps "time" with the current moment before returning the shared
            // dictionary, so the value reflects the reader's own access.
            get
            {
                __RunningInfo["time"] = DateTime.Now;
                return __RunningInfo;
            }
            set
            {
                // Merges into the existing dictionary instead of replacing it: keys are copied one
                // by one, "DialogMode" is skipped and null changes nothing; the cast throws if the
                // object isn't a Dictionary<string, object>.
                if (value != null)
                        foreach (var p in (Dictionary<string, object>)value)
                        {
                            if (p.Key == "DialogMode")
                                continue;
                            __RunningInfo[p.Key] = p.Value;
                        }
            }
        }
        public static Tiger.Forest.n_speech __n_speech = null;
        public static TouchInterface __DialogPage = null;
        /// <summary>
        /// Reflects over every public static property but keeps only strings and value types;
        /// dictionaries, lists, arrays and nulls are left out because null matches neither test.
        /// </summary>
        public static void Save()
        {
            xdic d = new xdic();
            PropertyInfo[] pArray = typeof(AppSettings).GetProperties(BindingFlags.Static | BindingFlags.Public);
            foreach (PropertyInfo p in pArray)
            {
                object v = p.GetValue(null);
                if (v is string || v is ValueType)
                {
                    d[p.Name] = v;
                }
            }

            g.Utils.WritePersonalFile(".AppSettings", xjson.stringify(d));
        }
        private static BaseConnection tc = null;
        public static void Init()
        {
            // A due time of 2000 ms with period 0 gives a single tick; TimerHandler re-arms the
            // timer in its finally block, so ticks never overlap.
            timer = new System.Threading.Timer(TimerHandler);
            timer.Change(2000, 0);
        }
        private static System.Threading.Timer timer = null;
        public static void TimerHandler(object? sender)
        {
            string sexp = string.Empty;
            string row = string.Empty;
            string n = string.Empty;
            int ret = 0;
            // Delay before the next tick: normally 300000 ms (five minutes), lowered to 2000 ms
            // when the clone cannot be created or opened.
            int timespan = 300000;
            xdic dic = new xdic();
            try
            {
                Trace.WriteLine("TimerHandler.................");
                timer?.Change(-1, -1); //挂起,等事情干完了再说
                // With no session or no connected main connection the handler returns here, and
                // finally re-arms it with the five-minute default.
                if (SessionInfo.sInfo == null || sqlca == null || !sqlca.IsConnected )
                {
                    return;
                }

                if (scc == null || scc.BaseConnection.State != ConnectionState.Open)
                {
                    try
                    {
                        // A failed clone sets a two-second retry and returns; a failed Open is
                        // logged and rethrown to the outer catch, with timespan already set to
                        // 2000.
                        scc = sqlca.Clone() as SQLDbConnection;
                        if (scc == null)
                        {
                            Trace.WriteLine("scs is null ...........");
                            timespan = 2000;
                            return;
                        }
                        Trace.WriteLine("数据开始连接...........");
                        scc?.Open();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("数据库连接失败:" + ex.Message);
                        timespan = 2000;
                        xerr.save_exception(ex);
                        throw;
                    }
                }
                if (scc == null)
                {
                    return;
                }
                try
                {
                    // This block has its own empty catch, so a failed count query does not stop
                    // the poslist and setup refresh that follows.
                    SYS.posetup["pType"] = SessionInfo.sInfo.GetString("pType");
                    // Takes the session's posid only when SYS has none; the next block then sets
                    // it from the session in every case.
                    SYS.posid = SYS.posid == string.Empty ? SessionInfo.sInfo.GetString("posid") : SYS.posid;

                    // Counts this till's sales from the last month that are older than two
                    // minutes, whose suspend is neither 8 nor 9 and that have at least one item of
                    // the listed types.
                    sexp = string.Format("select count(*) from sales where selldate>=date_add(now(),interval -1 month) and posid='{0}' and selldate<date_add(now(),interval -2 minute) and suspend not in (8,9) and id in (select id from salesitems where type in ('单品销售','退货','更正') group by id)", sqlvalue(SYS.posid));
                    n = scc.GetString(sexp);
                    // A numeric result above zero produces the unfinished-transaction text, so "3"
                    // yields a message containing 3; zero, empty or non-numeric output clears the
                    // entry.
                    if (base_function.IsNumber(n) && (ret = Int32.Parse(n)) > 0)
                    {
                        RunningInfo["uFinished"] = "未完成交易" + ret.ToString() + "笔";
                    }
                    else
                    {
                        RunningInfo["uFinished"] = "";
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    SYS.posid = SessionInfo.sInfo.GetString("posid");
                    RunningInfo["posid"] = SessionInfo.sInfo.GetString("posid");
                    // The ordering puts this till's row first, so if it has no row, another
                    // poslist row is used instead of none.
                    sexp = string.Format("select * from poslist order by (case when posid='{0}' then 0 else 1 end) limit 1", sqlvalue(SYS.posid));
                    try
                    {
                        // With no rows dic is null, and corpid and Organ then become null.
                        dic = scc.GetSQLJSon(sexp)?.FirstOrDefault();
                    }
                    catch (Exception e)
                    {
                        xerr.save_exception(e.Message + "\r\nAppSettings.cs,375行");
                        xerr.save_exception(e);
                        throw;
                    }
                    SYS.corpid = dic?.GetString("corpid");
                    SYS.Organ = dic?.GetString("serverid");
                    // The organ whose code matches is preferred; if none matches, any organ of the
                    // corporation supplies the name.
                    sexp = string.Format("select name from sys_organ where corpid='{0}' order by (case when code='{1}' then 0 else 1 end) limit 1", sqlvalue(SYS.corpid), sqlvalue(SYS.Organ));
                    posetup["posid"] = SYS.posid;
                    posetup["organ"] = SYS.Organ;
                    posetup["organ_name"] = scc.GetString(sexp);
                    RunningInfo["organ_name"] = posetup["organ_name"];

                    SYS.posetup["pType"] = SessionInfo.sInfo.GetString("pType");
                    sexp = string.Format(@"select message from pos_config where code='SpeekType' and corpid='{0}' and organ='{1}'
union all
select message from pos_config where code='SpeekType' and corpid='{0}' and organ='ALL'", sqlvalue(SYS.corpid), sqlvalue(SYS.Organ));
                    SYS.posetup["SpeekType"] = scc.GetString(sexp);

                    // Runs after posid, organ and pType are stored above, and before posetup's
                    // fullscreen and server values are read below.
                    Fun.uf_initial_system(scc, false);
                    n = SessionInfo.sInfo.GetString("FullScreen");
                    // The session's FullScreen flag is copied from the profile and saved only when
                    // the two differ.
                    if (n != Fun.SYS.posetup["fullscreen"])
                    {
                        SessionInfo.sInfo["FullScreen"] = Fun.SYS.posetup["fullscreen"];
                        SessionInfo.Save(SessionInfo.sInfo);
                    }
                    // The second connection is rebuilt only when it is missing or disconnected;
                    // any setup failure leaves tc null so the next tick tries again.
                    if (tc == null || !tc.IsConnected)
                    { 
                        try
                        {
                            string ipaddr = SYS.posetup["server_name"];
                            string port = SYS.posetup["server_port"];
                            // A server_name such as "host:8000" overrides server_port with 8000; a
                            // colon at position 0 or a non-numeric part after it leaves both
                            // values unchanged.
                            if (ipaddr.IndexOf(":") > 0)
                            {
                                string[] t = ipaddr.Split(':');
                                if (xapi.IsNumber(t[1]))
                                {
                                    ipaddr = t[0];
                                    port = t[1];
                                }
                            }
                            // A non-numeric port falls back to a fixed default, so after this only
                            // an empty server name prevents the connection.
                            if (!xapi.IsNumber(port))
                                port = "7296";
                            if (ipaddr != string.Empty && xapi.IsNumber(port))
                            {
                                tc = new TeroConnection();
                                tc.Server = ipaddr;
                                tc.Port = port;

                                tc.Open();
                            }
                        }
                        catch
                        {
                            tc = null;
                        }
                    }
                    try
                    { 
                        // The clock sync is skipped for a loopback server; a reply that parses as
                        // a date-time becomes the local clock, and any error drops tc.
                        if (tc != null && tc.Server != "127.0.0.1")
                        {
                            n = tc.GetServiceStatus();
                            if (xapi.IsDateTime(n))
                            {
                                SetDateTime(DateTime.Parse(n));
                            }
                        }
                    }
                    catch 
                    {
                        tc = null;
                    }
                }
                catch
                {

                }
                // Runs on every tick while the clone is connected and a type is configured,
                // replacing the previous device object each time.
                if (scc.IsConnected)
                {
                    if (SYS.posetup["aifacetype"] != string.Empty)
                    {
                        _aiface = n_device_aiface.GetDevice(SYS.posetup["aifacetype"]);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("出错啦...................");
                Trace.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                xerr.save_exception(ex);
            }
            finally
            {
                Trace.WriteLine("TimerHandler end.........");
                // Re-arms as one-shot with the delay chosen above, whether the tick returned
                // early, succeeded or threw.
                timer?.Change(timespan, 0);
            }
        }
        /// <summary>
        /// Doubles backslashes and single quotes so the value stays inside a quoted SQL literal,
        /// e.g. a'b\c becomes a''b\\c; null becomes an empty string.
        /// </summary>
        private static string sqlvalue(string? value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }
        /// <summary>
        /// Copies each date part into SYSTEMTIME and returns SetLocalTime's result, which treats
        /// the value as local time; an exception from the native call, such as the library being
        /// unavailable, returns false.
        /// </summary>
        public static bool SetDateTime(DateTime dt)
        {
            SYSTEMTIME st = new SYSTEMTIME();
            st.wYear = Convert.ToUInt16(dt.Year);
            st.wMonth = Convert.ToUInt16(dt.Month);
            st.wDay = Convert.ToUInt16(dt.Day);
            st.wDayOfWeek = Convert.ToUInt16(dt.DayOfWeek);
            st.wHour = Convert.ToUInt16(dt.Hour);
            st.wMinute = Convert.ToUInt16(dt.Minute);
            st.wSecond = Convert.ToUInt16(dt.Second);
            st.wMilliseconds = Convert.ToUInt16(dt.Millisecond);
            try
            {
                return SetLocalTime(out st);
            }
            catch
            {
                return false;
            }
        }
    }
}
