/*
 * Static entry points for tracing: WaitAny and SendTo register a network trace listener with
 * auto-flush on, and the console methods swap Console.Out for a writer that feeds Trace. The
 * original console writer is kept in _writer while redirected, which makes RedirectConsole safe to
 * call twice and lets RestoreConsole put it back.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Velvovio.Diag;
#nullable enable
/// <summary>
/// 控制台和 Trace 跟踪输出工具
/// </summary>
public class LittleTracer
{
    private static TextWriter? _writer;
    /// <summary>
    /// 开始监听 Trace 信息
    /// </summary>
    public static void WaitAny(int port = 0)
    {
        Trace.Listeners.Add(new LittleWaitListener(port));
        Trace.AutoFlush = true;
        Trace.WriteLine("* Waiter socket started.");
    }
    /// <summary>
    /// 将 Trace 信息发送到服务器
    /// </summary>
    public static void SendTo(string? host = null, int port = 0)
    {
        Trace.Listeners.Add(new LittleSendListener(host, port));
        Trace.AutoFlush = true;
        Trace.WriteLine("* Sender socket started.");
    }

    /// <summary>
    /// 控制台重定向的监听是否已增加，以便去除避免重复增加
    /// </summary>
    public static bool ConsoleIsRedirected { get { return _writer is not null; } }
    /// <summary>
    /// 重定向控制台输出
    /// </summary>
    public static void RedirectConsole()
    {
        if (_writer is not null) return;
        _writer = Console.Out;
        Console.SetOut(new LittleConsoleWriter());
        Trace.WriteLine("* Console output redirected.");
    }
    /// <summary>
    /// 恢复重定向的控制台输出
    /// </summary>
    public static void RestoreConsole()
    {
        if (_writer is null) return;
        Console.SetOut(_writer);
        _writer = null;
    }
    /// <summary>
    /// 控制台输出
    /// </summary>
    public static void ConsoleWrite(string message)
    {
        // Writing to the saved original writer skips the Trace-forwarding console, so listener
        // diagnostics sent here do not loop back into Trace.
        if (_writer is null)
            Console.WriteLine(message);
        else _writer.WriteLine(message);
    }
}
