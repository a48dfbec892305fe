/*
 * Static switches that attach console, file or socket listeners to the shared Trace output, plus a
 * WriteLine that prefixes the local time.
 */
using System;
using System.Diagnostics;

namespace Velvovio
{
	public static class xTrace
	{
		public static void EnableConsole()
		{
			Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
		}

		public static void EnableFile(string? filename = null)
		{
			// AutoFlush makes each message reach the file or socket without an explicit Flush.
			Trace.AutoFlush = true;
			Trace.Listeners.Add(new TextWriterTraceListener(filename ?? "trace.log"));
		}

		public static void EnableSocket(int port = 5_588)
		{
			Trace.AutoFlush = true;
			Trace.Listeners.Add(new SocketListener(port));
		}

		public static void WriteLine(string message, string? category = null)
		{
			Trace.WriteLine($"{DateTime.Now:yyMMdd HH:mm:ss.fff} {message}", category);
		}
	}
}
