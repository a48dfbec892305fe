/*
 * Writes connection log messages to LOG, as info, or as debug with an optional bracketed tag.
 */
using g;

namespace Jalmevik.Forest
{
    /// <summary>
    /// 连接类的运行日志，写入LOG
    /// </summary>
    public static class LogWriter
    {
        public static void write(string message)
        {
            LOG.i(message);
        }
        public static void d(string message, string tag)
        {
            LOG.d(tag == null ? message : "[" + tag + "] " + message);
        }
    }
}
