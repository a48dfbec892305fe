// Small stand-in for the Fleck WebSocket server (not served here): only the members that 013's
// ForestWebSocketServer calls, over HttpListener and System.Net.WebSockets.
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
	public interface IWebSocketConnectionInfo
	{
		/// <summary>
		/// Real Fleck's connection info also carries the client address, port, path, headers and
		/// more; this stub has only Id.
		/// </summary>
		Guid Id { get; }
	}

	public interface IWebSocketConnection
	{
		Action OnOpen { get; set; }
		Action OnClose { get; set; }
		Action<string> OnMessage { get; set; }
		Action<Exception> OnError { get; set; }
		IWebSocketConnectionInfo ConnectionInfo { get; }
		Task Send( string message );
		void Close();
	}

	public class WebSocketServer : IDisposable
	{
		private readonly HttpListener __listener = new HttpListener();

		// location is "ws://host:port"; the listener takes every host on that port
		public WebSocketServer( string location )
		{
			var uri = new Uri( location );
			__listener.Prefixes.Add( "http://+:" + uri.Port + uri.AbsolutePath );
		}

		public void Start( Action<IWebSocketConnection> config )
		{
			__listener.Start();
			Task.Run( async () => {
				while( __listener.IsListening ) {
					HttpListenerContext context;
					try {
						context = await __listener.GetContextAsync();
					} catch( Exception ) {
						return; // listener closed
					}
					_ = accept( context, config );
				}
			} );
		}

		private static async Task accept( HttpListenerContext context, Action<IWebSocketConnection> config )
		{
			if( !context.Request.IsWebSocketRequest ) {
				context.Response.StatusCode = 400;
				context.Response.Close();
				return;
			}
			WebSocketContext wsc;
			try {
				wsc = await context.AcceptWebSocketAsync( null );
			} catch( Exception ) {
				return;
			}
			var cnn = new WebSocketConnection( wsc.WebSocket );
			config( cnn );
			await cnn.run();
		}

		public void Dispose()
		{
			if( __listener.IsListening ) __listener.Stop();
			__listener.Close();
		}
	}

	internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
	{
		private readonly WebSocket __socket;
		private readonly SemaphoreSlim __sending = new SemaphoreSlim( 1, 1 );

		public Action OnOpen { get; set; } = () => { };
		public Action OnClose { get; set; } = () => { };
		public Action<string> OnMessage { get; set; } = x => { };
		public Action<Exception> OnError { get; set; } = x => { };
		public IWebSocketConnectionInfo ConnectionInfo => this;
		public Guid Id { get; } = Guid.NewGuid();

		public WebSocketConnection( WebSocket socket )
		{
			__socket = socket;
		}

		internal async Task run()
		{
			OnOpen();
			var buffer = new byte[ 1024 * 4 ];
			var text = new System.IO.MemoryStream();
			try {
				while( __socket.State == WebSocketState.Open ) {
					var r = await __socket.ReceiveAsync( new ArraySegment<byte>( buffer ), CancellationToken.None );
					if( r.MessageType == WebSocketMessageType.Close ) break;
					text.Write( buffer, 0, r.Count );
					if( !r.EndOfMessage ) continue;
					// Binary frames are read and then dropped here; real Fleck passes them to an
					// OnBinary handler, which this stub's interface does not have.
					if( r.MessageType == WebSocketMessageType.Text ) {
						OnMessage( Encoding.UTF8.GetString( text.ToArray() ) );
					}
					text.SetLength( 0 );
				}
			} catch( Exception e ) {
				OnError( e );
			}
			Close();
			OnClose();
		}

		public async Task Send( string message )
		{
			var data = Encoding.UTF8.GetBytes( message );
			await __sending.WaitAsync();
			try {
				await __socket.SendAsync( new ArraySegment<byte>( data ), WebSocketMessageType.Text, true, CancellationToken.None );
			} finally {
				__sending.Release();
			}
		}

		public void Close()
		{
			try {
				if( __socket.State == WebSocketState.Open || __socket.State == WebSocketState.CloseReceived ) {
					__socket.CloseOutputAsync( WebSocketCloseStatus.NormalClosure, "", CancellationToken.None ).Wait( 1000 );
				}
			} catch( Exception ) {
			}
		}
	}
}
