/*
 * Keeps one WebSocket4Net connection to a URL open. Start opens it, and each received text message
 * is parsed as JSON and raised through MessageReceived. A Closed event schedules a delayed
 * reconnect unless Stop has set the exit flag or ShouldReconnect is false. The reconnect runs
 * through a one-shot Timer that calls connect again, which disposes the previous socket and builds
 * a new one with the same handlers.
 */
using System;
using WebSocket4Net;
using SuperSocket.ClientEngine;
using System.Threading;
using g;

namespace Jalmevik
{
	public class ForestWebSocketClient
	{
		public bool ShouldReconnect { get; set; } = true;
		public event Action<WebSocket> Opened;
		public event Action<WebSocket, JsonDict> MessageReceived;
		public event Action<WebSocket> Closed;
		public event Action<WebSocket, Exception> Error;
		
		private WebSocket __websocket;
		private Timer __timer;
		private string __url;
		private string __url_show;
		private int __period;
		private bool _exit_pending = false;

		~ForestWebSocketClient()
		{
			using( __timer ){}
			using( __websocket ) {
				__websocket?.Close();
			}
		}
		
		public void Start( string url, int period = 5 )
		{
			_exit_pending = false;
			__url = url;
			__period = period;
			int hp = __url.LastIndexOf( ':' );
			__url_show = hp > 5 ? __url.Substring( 5, hp-5 ) : __url.Substring( 5 );
			connect();
		}
		
		public void Stop()
		{
			// Setting the flag first makes the Closed handler dispose the timer instead of
			// reconnecting, and stops a pending timer callback from calling connect.
			_exit_pending = true;
			using( __timer ){}
			__timer = null;
			__websocket.Close();
		}
		
		public void Send( string message )
		{
			Log.d( __url_show + " SEND " + message, "FWSC" );
			__websocket.Send( message );
		}
		
		public void Send( JsonDict dic )
		{
			Send( Json.stringify( dic ) );
		}
		
		private void connect()
		{
			using( __websocket ){}
			__websocket = new WebSocket( __url );
			__websocket.Opened += (s1,e1)=>{
				Log.i( __url_show + " connected" );
				Opened?.Invoke( __websocket );
			};
			__websocket.MessageReceived += (s1,e1)=>{
				Log.d( __url_show + " Message: " + e1.Message );
				try {
					var dic = Json.dictify( e1.Message );
					MessageReceived?.Invoke( __websocket, dic );
				} catch( Exception e ) {
					Log.e( __url_show + " *-->" + e.Message );
					ErrorLog.save( e, true );
				}
			};
			__websocket.Closed += (s1,e1)=>{
				Log.i( __url_show + " closed" );
				Closed?.Invoke( __websocket );
				if( _exit_pending ) {
					using( __timer ){}
					__timer = null;
				} else {
					this.reconnect();
				}
			};
			__websocket.Error += (s1,e1)=>{
				Error?.Invoke( __websocket, e1.Exception );
				var bex = e1.Exception.GetBaseException();
				if( bex is System.Net.Sockets.SocketException ) {
					var sex = bex as System.Net.Sockets.SocketException;
					Log.d( string.Format("{0} {1} {2}"
							, __url_show, sex.GetType().Name, sex.SocketErrorCode ), "FWSC" );
				} else {
					Log.e( __url_show + " EVENT ERROR: (" + bex.GetType()?.ToString() + ") " + bex.Message );
				}
			};
			__websocket.Open();
		}
		
		private void reconnect()
		{
			Log.w( string.Format("{0} reconnect... allow: {1}"
					, __url_show, this.ShouldReconnect ) );
			if( !this.ShouldReconnect ) return;
			if( __timer == null ) {
				__timer = new Timer( (state)=>{ if( !_exit_pending ) this.connect(); } );
			}
			try {
				// Fires once after __period seconds, since a period of -1 disables repeating; with
				// the default of 5 it waits 5000 ms.
				__timer.Change( 1000 * __period, -1 );
			} catch( ObjectDisposedException ) {
			}
		}
	}
}
