/*
 * Process-wide logging entry point with a default logger built on demand, a line formatter and a
 * hex dump helper. Default is built on first access from the "logging" section of
 * JsonConfig.Default. If that section yields no logger, a console provider is used. Assigning
 * Default disposes the previous logger. The static shortcuts from Verbose to Error all log through
 * Default, and the logger is closed when the process exits.
 */
using System.Collections;
using System.Text;
using Velvovio.Config;
using g;

namespace Velvovio.Logging;

public static class Logger
{
    private static ILogger _default;
    public static ILogger Default
    {
        get
        {
            if (_default == null)
            {
                xdic cfg = JsonConfig.Default["logging"] as xdic;
                if (cfg != null)
                {
                    string level_s = cfg.str("level");
                    // A missing or unparsable level string gives Verbose, and this level is also
                    // each provider's fallback when the provider sets no level of its own.
                    if (!Enum.TryParse(level_s, out LogLevel level))
                    {
                        level = LogLevel.Verbose;
                    }
                    LoggerFactory factory = new LoggerFactory();
                    IEnumerable<xdic> providers = (cfg["providers"] as List<object>).Cast<xdic>();
                    // Tracks whether a console provider already exists, so unknown names add at
                    // most one. For example, names ["x", "y"] produce a single ConsoleLogger, and
                    // ["console", "x"] also produce one.
                    bool nullogger = false;
                    foreach (xdic k in providers)
                    {
                        string name = k.str("name");
                        ILoggerProvider provider;
                        if (name == "console")
                        {
                            provider = new ConsoleLogger();
                            nullogger = true;
                        }
                        else if (name == "file")
                        {
                            provider = new FileLogger();
                        }
                        else if (name == "socket")
                        {
                            provider = new SocketLogger();
                        }
                        else
                        {
                            if (nullogger) continue;
                            provider = new ConsoleLogger();
                            nullogger = true;
                        }
                        string sublevel_s = k.str("level");
                        if (!Enum.TryParse(sublevel_s, out LogLevel sublevel))
                        {
                            sublevel = level;
                        }
                        provider.Level = sublevel;
                        factory.AddProvider(provider);
                    }
                    Default = factory.CreateLogger(null);
                }
                if (_default == null)
                {
                    //JsonConfig配置出錯，使用Console LogLevel.Verbose
                    SetDefault<ConsoleLogger>();
                }
            }
            return _default;
        }
        set
        {
            // For a DefaultLogger this disposes its providers, so a FileLogger closes and renames
            // its file.
            if (_default != null)
            {
                _default.Dispose();
            }
            _default = value;
        }
    }

    static Logger()
    {
        // Runs CloseDefault when the process exits so that providers such as FileLogger close
        // their files.
        AppDomain.CurrentDomain.ProcessExit += (object? s1, EventArgs e1) =>
        {
            CloseDefault();
        };
    }

    /// <summary>
    /// 使用 <paramref name="provider"/> 作為輸出端。
    /// </summary>
    /// <param name="provider"></param>
    public static void SetDefault(ILoggerProvider provider)
    {
        LoggerFactory f = new LoggerFactory();
        f.AddProvider(provider);
        Default = f.CreateLogger(null);
    }
    /// <summary>
    /// 使用 <typeparamref name="T"/> 作為輸出端。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static void SetDefault<T>() where T : ILoggerProvider, new() => SetDefault(new T());
    /// <summary>
    /// 關閉目前的輸出端。
    /// </summary>
    public static void CloseDefault()
    {
        // The setter disposes the current logger. The next read of Default rebuilds it from
        // configuration.
        Default = null;
    }
    /// <summary>
    /// 建構文字紀錄
    /// </summary>
    /// <param name="level"></param>
    /// <param name="source"></param>
    /// <param name="category"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public static string Build(LogLevel level, string source, string category, params object[] args)
    {
        // Line layout: "yyMMdd HH:mm:ss.fff ", the first letter of the level, source and category
        // when they are not null, then each argument followed by a space. For example, Warning
        // with null, null and ["x", 5] gives "<time> W x 5".
        StringBuilder sb = new StringBuilder();
        DateTime t = DateTime.Now;
        sb.Append(t.ToString("yyMMdd HH:mm:ss.fff "));
        sb.Append(level.ToString()[0]).Append(' ');

        if (source != null)
        {
            sb.Append(source).Append(' ');
        }

        if (category != null)
        {
            sb.Append(category).Append(' ');
        }

        foreach (object o in args)
        {
            if (o == null)
            {
                sb.Append("NULL");
            }
            else if (o is string)
            {
                sb.Append(o);
            }
            else if (o is byte[] buf)
            {
                // A byte array or byte segment adds its length, then a new line, then a hex dump
                // of exactly that range.
                sb.Append("DUMPBYTE (").Append(buf.Length).AppendLine(")");
                DumpByteArray(sb, buf, 0, buf.Length);
            }
            else if (o is ArraySegment<byte> buf1)
            {
                sb.Append("DUMPBYTE (").Append(buf1.Count).AppendLine(")");
                DumpByteArray(sb, buf1.Array, buf1.Offset, buf1.Count);
            }
            else if (o is IEnumerable obj)
            {
                // Other sequences are written item by item, separated by single spaces. The flag
                // stops an empty sequence from cutting the preceding character when the trailing
                // space is removed.
                bool some = false;
                foreach (object x in obj)
                {
                    sb.Append(x).Append(' ');
                    some = true;
                }
                if (some) sb.Length--;
            }
            else
            {
                sb.Append(o);
            }
            sb.Append(' ');
        }
        // Removes the final space. With no arguments, no source and no category, this is the space
        // after the level letter.
        sb.Length--;
        // Indents continuation lines, such as hex dump rows, with a tab.
        sb.Replace("\r\n", "\r\n\t");

        return sb.ToString();
    }
    public static void Print(string text, ConsoleColor color)
    {
        Console.ForegroundColor = color;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    public static void Verbose(params object[] args) => Default.Log(LogLevel.Verbose, null, null, args);
    public static void Debug(params object[] args) => Default.Log(LogLevel.Debug, null, null, args);
    public static void Information(params object[] args) => Default.Log(LogLevel.Information, null, null, args);
    public static void Warning(params object[] args) => Default.Log(LogLevel.Warning, null, null, args);
    public static void Error(params object[] args) => Default.Log(LogLevel.Error, null, null, args);

    #region DumpByteArray
    public static void DumpByteArray(StringBuilder sb, byte[] buffer) => DumpByteArray(sb, buffer, 0, buffer.Length);
    /// <summary>
    /// Each row shows up to 24 bytes, each as two hex digits and a space, with an extra space after
    /// every eighth byte, followed by the same bytes as ASCII text.
    /// </summary>
    public static void DumpByteArray(StringBuilder sb, byte[] buffer, int offset, int length)
    {
        if (length == 0) return;

        int i = 0;
        while (i < length)
        {
            byte ch = buffer[offset + i];
            int badigit = ch >> 4;
            w(badigit);
            badigit = ch & 0b1111;
            w(badigit);
            sb.Append(' ');

            if (i == 0) { i++; continue; }

            int k = i + 1;
            // k counts the bytes written so far. k = 8 adds a group gap, and k = 24 ends the row
            // with its text column.
            if (k % 8 == 0) sb.Append(' ');

            if (k % 24 == 0)
            {
                for (int j = i - 24 + 1; j <= i; j++)
                {
                    y(buffer[offset + j]);
                }
                sb.AppendLine();
            }

            i++;
        }
        // A short last row is padded so its text column lines up with the full rows. For 5
        // leftover bytes that is (24 - 5 + 1) * 3 = 60 spaces, then 5 characters.
        int remainder = i % 24;
        if (remainder > 0)
        {
            sb.Append(' ', ((24 - remainder) + 1) * 3);
            for (int k = i - remainder; k < i; k++) y(buffer[offset + k]);
        }
        else
        {
            // A full last row already ended with a line break, so two characters are removed to
            // drop it.
            sb.Length -= 2;
        }

        void w(int h)
        {
            // Hex digit: 0 to 9 are added to 0x30 to give '0' to '9', and 10 to 15 are added to
            // 0x37 to give 'A' to 'F'. For byte 0x3C this writes '3' then 'C'.
            sb.Append((char)((h <= 9 && h >= 0 ? 0x30 : 0x37) + h));
        }
        void y(byte ch)
        {
            // Only printable ASCII from 32 through 126 is shown as itself; every other byte
            // becomes '.'.
            if (ch >= 32 && ch < 127) sb.Append((char)ch); else sb.Append('.');
        }
    }
    #endregion
}
