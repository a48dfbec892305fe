/*
 * Trace listeners that forward messages as UTF-8 over TCP. SocketListener either listens on a port
 * and broadcasts every message to all accepted clients, or connects out to one host.
 * SocketListenerOutput only connects out and stops sending after its first socket error.
 * Constructor failures are swallowed, leaving a listener that writes nothing.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Velvovio
{
	public class SocketListener : TraceListener
	{
		private readonly List<Socket> __sockets = new();
		private TcpListener? __listener;
		private TcpClient? __client;

		public SocketListener(int port)
		{
			try
			{
				__listener = new TcpListener(IPAddress.Any, port);
				__listener.Start();
				accept();
			}
			catch (Exception e)
			{
				e.GetType();
			}
		}
		public SocketListener(string host, int port)
		{
			try
			{
				__client = new TcpClient();
				__client.Connect(host, port);
			}
			catch (Exception e)
			{
				e.GetType();
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			__listener?.Stop();
			__listener = null;
			__client?.Dispose();
			__client = null;
		}

		private async Task accept()
		{
			// Starting the next accept before handling this socket keeps one accept always
			// pending, so clients are taken one after another without a loop.
			Socket client = await __listener!.AcceptSocketAsync();
			accept();
			lock (__sockets)
			{
				__sockets.Add(client);
				byte[] data = Encoding.UTF8.GetBytes("trace socket accepted.\r\n");
				client.Send(data);
			}
		}

		public override void Write(string? message)
		{
			byte[] data = Encoding.UTF8.GetBytes(message);
			if (__listener != null)
			{
				lock (__sockets)
				{
					// Sending iterates a copy because a failed socket is removed from the list
					// inside the loop; the lock keeps accept from adding clients meanwhile.
					Socket[] sockets = __sockets.ToArray();
					foreach (Socket v in sockets)
					{
						try
						{
							v.Send(data);
						}
						catch (SocketException)
						{
							try { v.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
							finally { v.Close(); }
							// Only a SocketException drops a client; other errors leave it in the
							// list for the next write.
							__sockets.Remove(v);
						}
						catch (Exception e)
						{
							e.GetType();
						}
					}
				}
			}
			if (__client != null)
			{
				try
				{
					__client.Client.Send(data);
				}
				catch (Exception e)
				{
					e.GetType();
				}
			}
		}

		public override void WriteLine(string? message)
		{
			Write(message + "\r\n");
		}
	}

	/// <summary>
	/// 客户端输出
	/// </summary>
	public class SocketListenerOutput : TraceListener
	{
		private Socket? __client;

		public SocketListenerOutput(string host, int port)
		{
			try
			{
				Socket client = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				client.Connect(host, port);
				__client = client;
			}
			catch
			{ }
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			__client?.Close();
		}

		public override void Write(string? message)
		{
			if (__client == null) return;
			try
			{
				__client.Send(Encoding.UTF8.GetBytes(message!));
			}
			catch (SocketException)
			{
				// After the socket is closed and cleared, Write returns at once for every later
				// message.
				try { __client.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
				finally { __client.Close(); }
				__client = null;
			}
		}

		public override void WriteLine(string? message)
		{
			Write(message + "\r\n");
		}
	}
}
