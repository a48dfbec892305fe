/*
 * Runs a TCP server that broadcasts every trace line to all connected viewers as UTF-8 text ending
 * in a newline. The constructor binds and starts an endless accept loop, and each accepted socket
 * joins _viewerSockets while an array snapshot in _sockets is rebuilt under a lock. Sends iterate
 * that snapshot, so additions and removals do not disturb a send in progress. A viewer whose send
 * fails is dropped, and Close shuts down every viewer and the listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Velvovio.Diag;
#nullable enable
/// <summary>
/// 监听接受端口以输出 Trace 跟踪输出的 TraceListener
/// </summary>
public class LittleWaitListener : TextWriterTraceListener
{
    private const int _default_port = 7255;
    private Socket? _listener;
    /// <summary>
    /// Null until the first viewer connects, so lines written before then are discarded; afterwards
    /// it is only ever replaced with a fresh copy of _viewerSockets or reset to null.
    /// </summary>
    private Socket[]? _sockets;

    private readonly List<Socket> _viewerSockets = new();
    public LittleWaitListener(int port)
    {
        start(port == 0 ? _default_port : port);
    }
    public override void WriteLine(string? message)
    {
        if (message is null) return;
        // A null listener means binding failed or Close has already run.
        if (this._listener == null) return;
        writeLine(message);
    }
    public override void Close()
    {
        base.Close();
        if (this._sockets != null)
        {
            try
            {
                foreach (var viewer in this._sockets)
                {
                    try
                    {
                        viewer?.Shutdown(SocketShutdown.Both);
                    }
                    finally
                    {
                        viewer?.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LittleTracer.ConsoleWrite(ex.ToString());
            }
            this._sockets = null;
            this._viewerSockets.Clear();
        }
        if (this._listener != null)
        {
            // Closing the listener makes the pending AcceptAsync throw, which ends the accept loop
            // through its catch.
            this._listener.Close();
            this._listener = null;
        }
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Close();
    }
    private async void writeLine(string message)
    {
        var sockets = this._sockets;
        if (sockets == null) return;
        var count = Encoding.UTF8.GetByteCount(message);
        var buffer = new byte[count + 1];
        Encoding.UTF8.GetBytes(message, 0, message.Length, buffer, 0);
        buffer[buffer.Length - 1] = (byte)'\n';

        try
        {
            foreach (var viewer in sockets)
            {
                try
                {
                    // Viewers are served one after another, and each send is awaited before the
                    // next one starts.
                    await viewer.SendAsync(new ArraySegment<byte>(buffer), SocketFlags.None);
                }
                catch (Exception ex)
                {
                    LittleTracer.ConsoleWrite(ex.ToString());
                    lock (this._viewerSockets)
                    {
                        // The failed viewer is removed and a new snapshot published, leaving the
                        // array being iterated here unchanged.
                        this._viewerSockets.Remove(viewer);
                        this._sockets = this._viewerSockets.ToArray();
                    }
                    string? id = null;
                    try { id = viewer.RemoteEndPoint?.ToString(); }
                    catch { }
                    LittleTracer.ConsoleWrite($"- {id ?? "?:?"} disconnected. {this._sockets.Length} clients.");
                }
            }
        }
        catch (Exception ex)
        {
            LittleTracer.ConsoleWrite(ex.ToString());
        }
    }
    private void start(int port)
    {
        if (this._listener is not null)
        {
            LittleTracer.ConsoleWrite("Closing.");
            this._listener.Close();
        }
        try
        {
            var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // Binds on IPv6Any; a constructor port of 0 has already become 7255 here, and Listen
            // allows up to 100 pending connections.
            listener.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
            LittleTracer.ConsoleWrite($"Listening at {listener.LocalEndPoint} .");
            listener.Listen(100);
            this._listener = listener;
            accept();
        }
        catch (Exception ex)
        {
            LittleTracer.ConsoleWrite(ex.ToString());
            this._listener = null;
        }
    }
    private async void accept()
    {
        try
        {
            while (true)
            {
                // Loops until AcceptAsync throws, for example when Close disposes the listener.
                var viewer = await this._listener!.AcceptAsync();
                lock (this._viewerSockets)
                {
                    this._viewerSockets.Add(viewer);
                    this._sockets = this._viewerSockets.ToArray();
                }
                LittleTracer.ConsoleWrite($"+ {viewer.RemoteEndPoint} connected. {this._sockets.Length} clients.");
            }
        }
        catch (Exception ex)
        {
            LittleTracer.ConsoleWrite(ex.GetBaseException().ToString());
        }
    }
}
