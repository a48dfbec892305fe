// Stand-in for the Windows print spooler (winspool.drv, not available here): xprint sends each
// RAW document here instead, and its bytes are appended to <app>/PrintFiles/<printer name>.prn
// (or to <MAXPOS_PRINT_DIR>/<printer name>.prn when that environment variable is set), so a
// receipt can be read back.
using System;
using System.IO;

namespace g;

static class xprint_spool
{
	/// <summary>
	/// The name reported as the system default printer.
	/// </summary>
	public const string DefaultPrinterName = "default";

	static readonly object __locker = new object();

	public static bool write(string printername, byte[] data, int length)
	{
		string dir = Environment.GetEnvironmentVariable("MAXPOS_PRINT_DIR");
		if (string.IsNullOrEmpty(dir)) dir = Path.Combine(AppContext.BaseDirectory, "PrintFiles");
		string name = string.IsNullOrEmpty(printername) ? DefaultPrinterName : printername;
		foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
		lock (__locker)
		{
			Directory.CreateDirectory(dir);
			using (var fs = new FileStream(Path.Combine(dir, name + ".prn"), FileMode.Append, FileAccess.Write))
				fs.Write(data, 0, length);
		}
		return true;
	}
}
