/*
 * Runs a Fleck WebSocket server and tracks each open connection in a dictionary keyed by the Fleck
 * connection Id string, giving each one a new T as per-connection state. Socket callbacks look up
 * the entry under a lock and raise the public events. A close, or a connection-reset socket error,
 * removes the entry through CloseClient. Start calls Stop first, so a restart disposes the old
 * server and forgets every tracked connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Fleck;
using g;

namespace Jalmevik
{
	public class ForestWebSocketServer<T>
			where T : new()
	{
		public ConnectionInfo[] Connections {
			// Returns a snapshot array, so callers can iterate while other threads add or remove
			// connections.
			get { lock( __connection_list ) return __connection_list.Select( kvp => kvp.Value ).ToArray(); }
		}
		public event Action<ConnectionInfo> Connected;
		public event Action<ConnectionInfo, JsonDict> MessageReceived;
		public event Action<ConnectionInfo> Closed;
		public event Action<ConnectionInfo, Exception> Error;
		
		private WebSocketServer __websocket;
		private readonly Dictionary<string,ConnectionInfo> __connection_list = new Dictionary<string, ConnectionInfo>();

		public void Start( int port )
		{
			this.Stop();
			__websocket = new WebSocketServer( "ws://0.0.0.0:" + port );
			__websocket.Start( socket => {
				socket.OnOpen = ()=>{
					var id = socket.ConnectionInfo.Id.ToString();
					var cnn = new ConnectionInfo {
						ID = id,
						Client = socket,
						Token = new T(),
					};
					lock( __connection_list ) {
						// Dictionary.Add throws if the same Id is already present.
						__connection_list.Add( id, cnn );
					}
					this.Connected?.Invoke( cnn );
				};
				socket.OnClose = ()=>{
					var id = socket.ConnectionInfo.Id.ToString();
					ConnectionInfo cnn;
					bool found;
					lock( __connection_list ) {
						found = __connection_list.TryGetValue( id, out cnn );
					}
					if( found ) {
						this.Closed?.Invoke( cnn );
					}
					// Closed is raised before CloseClient removes the entry, so handlers can still
					// read the connection's Token.
					this.CloseClient(id);
				};
				socket.OnMessage = (message)=>{
					var id = socket.ConnectionInfo.Id.ToString();
					ConnectionInfo cnn;
					lock( __connection_list ) {
						// Messages from a connection that is not, or no longer, in the list are
						// dropped before JSON parsing.
						if( !__connection_list.TryGetValue( id, out cnn ) ) return;
					}
					var dic = Json.dictify( message );
					this.MessageReceived?.Invoke( cnn, dic );
				};
				socket.OnError = (ex)=>{
					var id = socket.ConnectionInfo.Id.ToString();
					var bex = ex.GetBaseException();
					ConnectionInfo cnn;
					bool found;
					lock( __connection_list ) {
						found = __connection_list.TryGetValue( id, out cnn );
					}
					if( found ) {
						this.Error?.Invoke( cnn, ex );
					}
					if( bex is SocketException ) {
						var sex = bex as SocketException;
						if( sex.SocketErrorCode == SocketError.ConnectionReset ) {
							this.CloseClient(id);
						}
					}
				};
			} );
		}
		
		public void Stop()
		{
			using( __websocket ) {
				__websocket?.Dispose();
				lock( __connection_list ) {
					__connection_list.Clear();
				}
			}
		}
		
		public void CloseClient( string id )
		{
			ConnectionInfo cnn;
			lock( __connection_list ) {
				// An unknown or already removed id returns without action, so repeated close calls
				// do nothing.
				if( !__connection_list.TryGetValue( id, out cnn ) ) return;
			}
			cnn.Client.Close();
			lock( __connection_list ) {
				__connection_list.Remove( id );
			}
		}
		
		public class ConnectionInfo
		{
			public string ID { get; internal set; }
			public IWebSocketConnection Client { get; internal set; }
			public T Token { get; internal set; }
		}
	}
}
