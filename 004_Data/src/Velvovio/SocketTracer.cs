/*
 * Trace listener that sends each written message as UTF-8 over one TCP connection opened in the
 * constructor, and reconnects when a send fails.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace Velvovio
{
	public class SocketTracer : TextWriterTraceListener
	{
		private readonly string _host;
		private readonly int _port;
		private Socket? _socket;
		private int _fail;

		public SocketTracer() : this("trace.example", 3055) { }

		public SocketTracer(string host, int port)
		{
			_host = host;
			_port = port;
			connect();
		}

		public override void Write(string? message)
		{
			send(message!);
		}

		public override void WriteLine(string? message)
		{
			send(message + "\n");
		}

		public override void Close()
		{
			base.Close();
			_socket?.Close();
			_socket = null;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				Close();
			}
		}

		private void connect()
		{
			// The old socket is disposed as this block ends, before a new one is tried.
			if (_socket != null)
			{
				using var __ = _socket;
			}

			// After six failed connects, no further attempts are made.
			if (_fail > 5) return;

			try
			{
				Socket client = new Socket(SocketType.Stream, ProtocolType.Tcp);
				client.Connect(_host, _port);
				_socket = client;
			}
			catch
			{
				_socket = null;
				_fail++;
			}
		}

		private void send(string message)
		{
			// With no socket the message is dropped; reconnection is only tried after a Send
			// throws, so a failed first connect silences the listener.
			if (_socket != null)
			{
				byte[] data = Encoding.UTF8.GetBytes(message);
				try
				{
					_socket.Send(data);
				}
				catch (SocketException)
				{
					for (int i = 0; i < 2; i++)
					{
						connect();
						if (_socket != null)
						{
							_socket.Send(data);
							break;
						}
					}
				}
			}
		}
	}
}
