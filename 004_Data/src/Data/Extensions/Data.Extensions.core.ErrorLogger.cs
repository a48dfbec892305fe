/*
 * Records exception text and plain messages, either by posting them over HTTP or by writing each
 * as a file under LogDirectory named from the hash that xapi.md5 returns for the text, so
 * identical text always maps to one file. SaveMessage picks the route from UseHttp. If posting
 * throws, or the asynchronous upload later reports an error, the content and the upload's own
 * exception are written locally instead. Local writes share one lock, an existing file only has
 * its last-write time refreshed, and clean deletes files whose last write is older than
 * clean_day_th days.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace g
{
	public static class xerr
	{
		public static bool UseHttp { get; set; }

		public static string LogDirectory { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

		static readonly object _write_locker = new object();
		public static int clean_day_th = 30;

		static Action _init;
		/// <summary>
		/// Adding a handler both stores it and runs it at once; removing only unsubscribes it.
		/// </summary>
		public static event Action Init { add { _init += value; value?.Invoke(); } remove { _init -= value; } }

		/// <summary>
		/// Runs when the class is first used. Adding an Init handler is itself such a use, so no
		/// handler is set yet here; each handler is instead run as it is added.
		/// </summary>
		static xerr()
		{
			_init?.Invoke();
		}

		public static event Action<string> Error;

		/// <summary>
		/// 变量异常
		/// </summary>
		public static void SaveException(Exception ex)
		{
			string text = get_ex_text(ex);

			SaveMessage(text);
		}

		public static void SaveMessage(string content)
		{
			// The hash is computed once, so the HTTP fallback writes to the same file name a
			// direct local save would use.
			string hash = xapi.md5(content);

			if (UseHttp)
			{
				try
				{
					savehttp(content, hash);
				}
				catch (Exception ex)
				{
					// If the fallback write throws as well, that exception is discarded, so
					// SaveMessage does not throw from this path.
					try
					{
						savelocal(content, hash);
						savelocal(ex);
					}
					catch
					{
					}
				}
			}
			else
			{
				savelocal(content, hash);
			}
		}

		private static void savehttp(string content, string hash = null)
		{
			using var wc = new System.Net.WebClient();
			wc.Encoding = Encoding.UTF8;
			// UploadStringAsync returns before the send finishes, so upload failures arrive here
			// and fall back to a local file plus a second file for the upload error.
			wc.UploadStringCompleted += (s1, e1) =>
			{
				if (e1.Error != null)
				{
					savelocal(content, hash);
					savelocal(e1.Error);
				}
			};
			wc.UploadStringAsync(new Uri(Jalmevik.ForestApp.UrlOf("http://logs.example:3001/803.aspx")), content);
		}

		/// <summary>
		/// 异常出错时，记录一份
		/// </summary>
		private static void savelocal(Exception ex)
		{
			string content = get_ex_text(ex);
			savelocal(content, null);
		}

		private static void savelocal(string content, string hash = null)
		{
			if (hash == null) hash = xapi.md5(content);
			string fn = hash + ".xerr";
			string dir = LogDirectory;
			string path = Path.Combine(dir, fn);

			// Two passes: when the directory is missing, the first pass creates it and the second
			// writes the file.
			for (int i = 0; i < 2; i++)
			{
				try
				{
					write_ex_msg(path, content);
				}
				catch (DirectoryNotFoundException)
				{
					Directory.CreateDirectory(dir);
					continue;
				}
				catch
				{
					continue;
				}
			}
		}

		/// <summary>
		/// 变量异常
		/// </summary>
		public static void save_exception(Exception ex)
		{
			SaveException(ex);
		}

		public static void save_exception(string content)
		{
			SaveMessage(content);
		}

		/// <summary>
		/// 记录异常；local 为 true 时只存本地，不经 http
		/// </summary>
		public static void save(Exception ex, bool local = false)
		{
			// With local set, the HTTP route is skipped even when UseHttp is true.
			if (local) savelocal(ex);
			else SaveException(ex);
		}

		/// <summary>
		/// 异常的文本，同 get_ex_text
		/// </summary>
		public static string text(Exception ex) => get_ex_text(ex);

		public static string get_ex_text(Exception ex)
		{
			StringBuilder sb = new StringBuilder();
			get_ex_text(ex, sb);
			return sb.ToString();
		}

		private static void get_ex_text(Exception ex, StringBuilder sb)
		{
			// Inner exceptions are written first, so the innermost exception comes at the top and
			// the outermost at the bottom.
			if (ex.InnerException != null)
			{
				get_ex_text(ex.InnerException, sb);
			}

			// Messages are cut to 32768 characters and their line breaks escaped, so each message
			// stays on one line.
			string s = xapi.left(ex.Message, 32768); // mysql 中真正长的消息都是图片
			sb.Append("Message: ").Append(s.Replace("\n", "\\n"));
			if (ex is SocketException)
			{
				var _e = ex as SocketException;
				sb.AppendFormat(" ({0}, {1})", _e.SocketErrorCode, _e.NativeErrorCode);
			}
			sb.AppendLine();
			sb.Append("Type: ").Append(ex.GetType()).AppendLine();
			sb.AppendLine(ex.StackTrace);
		}

		private static void write_ex_msg(string path, string text)
		{
			lock (_write_locker)
			{
				// Same file name means same text, so a repeat only refreshes the timestamp; clean
				// then measures age from the latest occurrence.
				if (File.Exists(path))
				{
					var fi = new FileInfo(path);
					fi.LastWriteTime = DateTime.Now;
				}
				else
				{
					File.WriteAllText(path, text);
				}
			}
		}

		/// <summary>
		/// 清理本地的异常日志
		/// </summary>
		public static void clean()
		{
			// clean returns at once; an exception in the task, such as a missing log directory,
			// does not reach the caller.
			Task.Run(() =>
			{
				foreach (var f in Directory.EnumerateFiles(LogDirectory, "*.xerr"))
				{
					// Days is whole days: with clean_day_th at 30, a file 30 days and 23 hours old
					// stays and one 31 days old is deleted.
					if ((DateTime.Now - new FileInfo(f).LastWriteTime).Days > clean_day_th)
					{
						File.Delete(f);
					}
				}
			});
		}
	}
}
