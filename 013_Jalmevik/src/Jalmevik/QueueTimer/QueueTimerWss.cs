/*
 * Specializes the generic WebSocket server as the status channel. Each new connection receives an
 * init message whose data list is filled by OnConnect subscribers. Incoming text messages and
 * workorder_new event messages are rebroadcast to every connection. send queues a dictionary and,
 * if no send loop is active, drains the queue by sending each item to all current connections.
 */
using System;
using System.Collections.Generic;
using Fleck;
using g;

namespace Jalmevik.QueueTimer
{
	internal class ConnectionInfo
	{
		public int UserID { get; set; }
		public string UserName { get; set; }
	}

	internal class QueueStatusSocket : ForestWebSocketServer<ConnectionInfo>
	{
		public event Action<List<JsonDict>> OnConnect;

		public void send( JsonDict dic )
		{
			lock( __sent_list ) {
				__sent_list.Add( dic );
			}
			if( __running ) return;
			__running = true;
			// Items queued by other threads while this loop runs are picked up here, because the
			// loop rereads the count on each pass.
			while( __sent_list.Count > 0 ) {
				var item = __sent_list[0];
				foreach( var cnninfo in this.Connections ) {
					try {
						Log.i( string.Format("SEND {0} {1}", cnninfo.ID, dic["text"] ) );
						cnninfo.Client.Send( Json.stringify( item ) );
					} catch( Exception e ) {
						var be = e.GetBaseException();
						Log.e( string.Format("SEND ERROR {0} {1}", be.GetBaseException().GetType(), be.Message) );
					}
				}
				lock( __sent_list ) {
					__sent_list.RemoveAt( 0 );
				}
			}
			__running = false;
		}
		private List<JsonDict> __sent_list = new List<JsonDict>();
		/// <summary>
		/// Default port, replaced by start when it is given a positive port.
		/// </summary>
		private int __port = 7291;
		private volatile bool __running = false;

		public QueueStatusSocket()
		{
			Connected += cnn => {
				var list = new List<JsonDict>();
				OnConnect?.Invoke( list );
				var dic = new JsonDict {
					["type"] = "init",
					["data"] = list,
				};
				cnn.Client.Send( Json.stringify( dic ) );
			};
			MessageReceived += ( cnn, msg ) => {
				var type = msg.str("type");
				if( type == "text" ) {
					this.send( new JsonDict {
						["type"] = "text",
						["text"] = msg.str("text"),
						["from"] = cnn.ID,
					} );
				} else if( type == "event" ) {
					var evt = msg.str("event");
					if( evt == "workorder_new" ) {
						this.send( new JsonDict {
							["type"] = "event",
							["event"] = "workorder_notify",
							["data"] = msg["data"],
						} );
					}
				}
			};
		}
		
		public void start( int port = 0 )
		{
			if( port > 0 ) {
				__port = port;
			}
			this.Start( __port );
		}
	}
}
