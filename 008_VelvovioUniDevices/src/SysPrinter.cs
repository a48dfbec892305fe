using Velvovio.Uni.Devices.Windows;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Velvovio.Uni.Devices {
  /// <summary>
  /// 打印机设备。
  /// </summary>
  public abstract class SysPrinter : TALLEBEX.SysPrinter, IDisposable {
    /// <summary>
    /// 要求的字符编码。
    /// </summary>
    private static Encoding s_encoding;

    /// <summary>
    /// 初始化SysPrinter对象。
    /// </summary>
    static SysPrinter() {
      // On .NET 8, code-page encodings such as "gbk" resolve only once this provider is
      // registered.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 获取或设置要求的字符编码。
    /// </summary>
    public static Encoding Encoding {
      get {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The first get caches the code-page "gbk" encoding; setting null makes the next get fall
        // back to it again.
        return s_encoding = s_encoding ?? Encoding.GetEncoding("gbk");
      }
      set {
        s_encoding = value;
      }
    }

    /// <summary>
    /// 打开打印机。
    /// </summary>
    /// <param name="name">文件名，为null表示默认打印机。</param>
    /// <returns>返回无数据。</returns>
    public virtual Task OpenAsync(string name) {
      return Task.CompletedTask;
    }

    /// <summary>
    /// 关闭打印机。
    /// </summary>
    public override void Close() {
      // Closing is the same as disposing; subclasses release resources in Dispose(bool).
      Dispose();
    }

    /// <summary>
    /// 指定打印文本。
    /// </summary>
    /// <param name="bytes">文本内容。</param>
    /// <returns>返回无数据。</returns>
    public abstract Task PrintAsync(byte[] bytes);

    /// <summary>
    /// 指定打印文本。
    /// </summary>
    /// <param name="text">打印文本，使用当前设备编码。</param>
    /// <returns>返回无数据。</returns>
    public Task PrintAsync(string text) {
      // Uses the shared static Encoding, so changing it affects text printed by every printer.
      return PrintAsync(Encoding.GetBytes(text));
    }

    /// <summary>
    /// 打开打印机（等待完成）。
    /// </summary>
    public override void Open(string name) {
      OpenAsync(name).Wait();
    }

    /// <summary>
    /// 指定打印文本（等待完成），失败返回-1。
    /// </summary>
    public override int Print(string text) {
      var task = PrintAsync(text);
      task.Wait();
      return task is Task<int> result ? result.Result : 0;
    }

    /// <summary>
    /// 调用指定的命令。
    /// </summary>
    /// <param name="method">命令的名字。</param>
    /// <param name="args">传递给命令的参数。</param>
    /// <returns>返回无数据。</returns>
    public virtual Task InvokeAsync(string method, params object[] args) {
      return Task.CompletedTask;
    }

    #region 释放

    /// <summary>
    /// 释放当前资源。
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放当前资源。
    /// </summary>
    /// <param name="disposing">是否释放所有。</param>
    protected virtual void Dispose(bool disposing) {
    }

    #endregion

    #region 静态

    /// <summary>
    /// 创建打印机。
    /// </summary>
    /// <param name="type">打印机的类型。</param>
    /// <returns>返回打印机对象。</returns>
    public static SysPrinter Create(string type) {
      // Every type value, including null, creates a Windows printer.
      return type switch {
        _ => new WindowsPrinter()
      };
    }

    /// <summary>
    /// 列出所有的打印机。
    /// </summary>
    /// <param name="type">打印机的类型。</param>
    /// <returns>返回所有的打印机。</returns>
    public static Task<PrinterInfo[]> List(string type) {
      // Every type value yields one default entry whose name is empty.
      return type switch {
        _ => Task.FromResult(new PrinterInfo[] {
          new PrinterInfo(string.Empty, "默认打印机")
        })
      };
    }

    #endregion
  }
}
