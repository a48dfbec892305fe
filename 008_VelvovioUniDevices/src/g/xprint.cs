#define DEBUG

using System.Runtime.InteropServices;

namespace g;

/// <summary>
/// P/Invoke:打印机访问类 失败请读取 xprint.errno
/// </summary>
class xprint: IDisposable
{
	/// <summary>
	/// Zero means no printer is open; close() and Dispose() test it, so it is reset to zero after
	/// the printer is closed.
	/// </summary>
	private IntPtr __printer_handler = IntPtr.Zero;
	/// <summary>
	/// 错误号，记录 win32 api 的 GetLastError,如果零，则未记录 
	/// </summary>
	public static int errno = 0;

	// MSDN 打印机函数：https://learn.microsoft.com/zh-cn/windows/win32/printdocs/printer-functions

	/// <summary>
	/// 打开打印机，获取打印机句柄
	/// </summary>
	/// <param name="PrinterName"></param>
	/// <param name="hPrinter"></param>
	/// <param name="pd"></param>
	/// <returns>布尔类型，是否成功</returns>
	[DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool OpenPrinter(
		[MarshalAs(UnmanagedType.LPStr)] string PrinterName, 
		out IntPtr hPrinter, 
		IntPtr pd); // ptr as OPTIONAL

	/// <summary>
	/// 关闭打印机
	/// </summary>
	/// <param name="hPrinter"></param>
	/// <returns>布尔类型，是否成功</returns>
	[DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool ClosePrinter(IntPtr hPrinter);

	[DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool StartDocPrinter(
		IntPtr hPrinter, int level, 
		[In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);


	[DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool EndDocPrinter(IntPtr hPrinter);

	[DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool StartPagePrinter(IntPtr hPrinter);

	[DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool EndPagePrinter(IntPtr hPrinter);

	[DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	static extern bool WritePrinter(
		IntPtr hPrinter, 
		byte[] data, 
		int count, 
		out int written);

	// C# 结构
	[StructLayout(LayoutKind.Sequential)]
	private class DOCINFOA
	{
		[MarshalAs(UnmanagedType.LPStr)]
		public string DocName;
		[MarshalAs(UnmanagedType.LPStr)]
		public string OutputFile;
		[MarshalAs(UnmanagedType.LPStr)]
		public string DataType;
	}

	/// <summary>
	/// 当 Dispose 调用
	/// </summary>
	public void Dispose()
	{
		close();
	}

	/// <summary>
	/// 连接打印机，成功后你需要使用 print 打印
	/// </summary>
	/// <param name="printername">打印机名称, 必须正确</param>
	/// <param name="docname">文档名</param>
	/// <param name="datatype">数据类型, 一般是 RAW</param>
	/// <returns>成功返回 true 否则 false</returns>
	/// <see cref="print(byte[], int, int)"/>
	public bool open(string printername, string? docname = null, string datatype = "RAW")
	{
		// If a later step fails, the handle stays set and is not closed here, so the caller must
		// still call close() or Dispose(). connect() drops the instance instead.
		if (!OpenPrinter(printername.Normalize(), out __printer_handler, IntPtr.Zero))
			return false;
		// StartDocPrinter
		DOCINFOA di = new DOCINFOA();
		di.DataType = datatype;
		di.OutputFile = null;
		// The default name carries a timestamp to a fraction of a second, e.g.
		// "GK-240101093005-1234".
		di.DocName = (docname == null ? "GK-" + DateTime.Now.ToString("yyMMddHHmmss'-'ffff") : docname);

		// Level 1 tells the spooler that di is a DOC_INFO_1 layout, which is the three strings of
		// DOCINFOA in this order.
		if (!StartDocPrinter(__printer_handler, 1, di))
			return false;
		if (!StartPagePrinter(__printer_handler))
			return false;

		return true;
	}

	/// <summary>
	/// 打印字符数组
	/// </summary>
	/// <param name="data">数据</param>
	/// <param name="offset">从第几个，指的是数组下标，最小 0</param>
	/// <param name="length">长度</param>
	/// <returns>成功则返回 >= 0 </returns>
	public int print(byte[] data, int offset, int length)
	{
		// A nonzero offset copies the requested slice into a new array, because WritePrinter
		// always reads from index zero. With offset 0 the array is passed as it is, and only the
		// first length bytes are sent.
		if (offset > 0)
		{
			var segment = new byte[length];
			Array.Copy(data, offset, segment, 0, length);
			data = segment;
		}
		// Returns -1 on failure. Unlike the static write(), this does not set errno.
		if (!WritePrinter(__printer_handler, data, length, out int written))
			return -1;

		return written;
	}

	/// <summary>
	/// 关闭连接
	/// </summary>
	public void close()
	{
		if (__printer_handler != IntPtr.Zero)
		{
			// The page and the document are ended before the handle is closed. The order is kept
			// even when open() failed partway through.
			EndPagePrinter(__printer_handler);
			EndDocPrinter(__printer_handler);
			ClosePrinter(__printer_handler);
			__printer_handler = IntPtr.Zero;
		}
	}

	/// <summary>
	/// 成功返回 xprint 对象，失败返回 null
	/// </summary>
	/// <param name="printername">打印机名称, 必须正确</param>
	/// <param name="docname">文档名</param>
	/// <param name="datatype">数据类型, 一般是 RAW</param>
	/// <returns>成功返回 true 否则 false</returns>
	public static xprint? connect(string printername, string? docname = null, string datatype = "RAW")
	{
		// When open() fails, the instance is dropped without close(), so any handle it opened is
		// not released.
		var inst = new xprint();
		if (!inst.open(printername, docname, datatype))
			return null;
		return inst;
	}

	/// <summary>
	/// 打印
	/// 发送没有读取前， docname 无影响
	/// </summary>
	/// <param name="printername">打印机名称, 必须正确</param>
	/// <param name="data">要打印的字符数组</param>
	/// <param name="docname">文档名</param>
	/// <param name="datatype">数据类型, 一般是 RAW</param>
	/// <returns>成功返回 true 否则 false</returns>
	public static bool write(string printername, byte[] data, string? docname = null, string datatype = "RAW") => write(printername, data, data.Length, docname, datatype);
	/// <summary>
	/// 打印
	/// 发送没有读取前， docname 无影响
	/// </summary>
	/// <param name="printername">打印机名称, 必须正确</param>
	/// <param name="data">要打印的字符数组</param>
	/// <param name="length">要打印的长度</param>
	/// <param name="docname">文档名</param>
	/// <param name="datatype">数据类型,  一般是 RAW</param>
	/// <returns>成功返回 true 否则 false</returns>
	public static bool write(string printername, byte[] data, int length, string? docname = null, string datatype = "RAW")
	{
		// No Windows spooler here: the document goes to the stand-in (stubs/PrintSpool).
		if (!OperatingSystem.IsWindows()) return xprint_spool.write(printername, data, length);
		// This one-shot path closes every stage it opened, in the reverse order it opened them.
		bool success = false;
		IntPtr hPrinter = new IntPtr(0);
		int lastError = 0;
		if (OpenPrinter(printername.Normalize(), out hPrinter, IntPtr.Zero))
		{
			// StartDocPrinter
			DOCINFOA di = new DOCINFOA();
			di.DataType = datatype;
			di.OutputFile = null;
			di.DocName = (docname == null ? "GK-" + DateTime.Now.ToString("yyMMddHHmmss'-'ffff") : docname);
			if (StartDocPrinter(hPrinter, 1, di))
			{
				if (StartPagePrinter(hPrinter))
				{
					// Write your printer-specific bytes to the printer.
					int _ = 0;
					success = WritePrinter(hPrinter, data, length, out _);
					EndPagePrinter(hPrinter);
				}
				EndDocPrinter(hPrinter);
			}
			ClosePrinter(hPrinter);
		}
		// If you did not succeed, GetLastError may give more information
		// about why not.
		if (success == false)
		{
			// This is read only after the End and Close calls. A later call may have overwritten
			// the code from the step that failed.
			lastError = Marshal.GetLastWin32Error();
		}

		// errno is static and shared, so it is reset to 0 after a success and is overwritten by
		// every call.
		errno = lastError;
		return success;
	}

}

static class xprint_ext
{
	/// <summary>
	/// 之前很多地方都写错了，使用 print(printer, data.ToArray()) 变成了 print(printer, data)
	/// 故添加 print 重载
	/// </summary>
	/// <param name="printer"></param>
	/// <param name="data"></param>
	/// <returns></returns>
	public static int print(this xprint printer, byte[] data) => printer.print(data, 0, data.Length);
	/// <summary>
	/// This uses the process default encoding, so the bytes sent depend on the system code page.
	/// </summary>
	public static int print(this xprint printer, string str) => printer.print(System.Text.Encoding.Default.GetBytes(str));
}
