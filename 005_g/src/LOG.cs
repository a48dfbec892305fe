/*
 * Writes timestamped log lines to the console, filtered by one shared static threshold. Each short
 * and long method pair forwards to a single private delegate, which drops messages below level and
 * prints the local time, the first letter of the level name and the text. Changing level affects
 * every caller at once.
 */
using System;

namespace g
{
    [Obsolete]
    public class LOG
    {
        /// <summary>
        /// Declaration order sets the comparison order used by the filter, so Verbose is lowest and
        /// Error highest.
        /// </summary>
        public enum LEVEL
        {
            Verbose,
            Debug,
            Info,
            Warning,
            Error,
        }

        public static LEVEL level { get; set; } = LEVEL.Info;
        private static readonly Action<LEVEL, string> print = (lvl, msg) =>
        {
            // With level at its default Info, Verbose and Debug calls print nothing, while Info,
            // Warning and Error print.
            if (lvl < level) return;
            Console.WriteLine(string.Format("{0} {1}/ {2}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                lvl.ToString()[0],
                msg));
        };

        public static void v(string message) => print(LEVEL.Verbose, message);
        public static void verbose(string message) => print(LEVEL.Verbose, message);

        public static void d(string message) => print(LEVEL.Debug, message);
        public static void debug(string message) => print(LEVEL.Debug, message);

        public static void i(string message) => print(LEVEL.Info, message);
        public static void info(string message) => print(LEVEL.Info, message);

        public static void w(string message) => print(LEVEL.Warning, message);
        public static void warning(string message) => print(LEVEL.Warning, message);

        public static void e(string message) => print(LEVEL.Error, message);
        public static void error(string message) => print(LEVEL.Error, message);
    }
}
