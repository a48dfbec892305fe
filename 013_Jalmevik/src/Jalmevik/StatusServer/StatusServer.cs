/*
 * Serves a small status web page through HttpListener under /status/ and starts the queue-status
 * WebSocket on the next port up. Static setup reads the log switch from the environment and two
 * command-line flags. --sstatus-port overrides the default port, and --sstatus-use-local serves
 * files from an html folder beside the application instead of embedded resources. begin chains
 * asynchronous GetContext calls, so each accepted request is handled while the next accept is
 * already pending.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Linq;
using System.Data;
using g;
using Jalmevik;

namespace Jalmevik.StatusServer
{
	class StatusServer : IDisposable
	{
		public static bool uselog { get; set; }
		private HttpListener __listener;
		private int __this_port;

		static StatusServer()
		{
			var env_name = "sstatus";
			var args = Environment.GetCommandLineArgs();
			uselog = AppHelper.envbool( env_name+".use_log", false );
			__use_local = args.Contains( "--sstatus-use-local" );
			// Static field initializers run before this body, so these assignments override the
			// declared defaults. The value after --sstatus-port is used only when it is present
			// and numeric: "--sstatus-port 8000" sets 8000, while a trailing flag or "abc" keeps
			// the default.
			for( int n=0; n < args.Length; n++ ) {
				if( args[n] == "--sstatus-port" ) {
					if( args.Length > n + 1 ) {
						int port;
						if( int.TryParse( args[n+1], out port ) ) {
							__port = port;
						}
					}
				}
			}
		}

		public StatusServer()
		{
			__this_port = __port;
		}

		public void Dispose()
		{
			__listener?.Close();
		}
		
		public void start( int port = 0 )
		{
			if( port > 0 ) {
				__this_port = port;
			}
			// Listener
			__listener = new HttpListener();
			__listener.Prefixes.Add("http://*:"+__this_port+"/status/");
			__listener.Start();
			logi( string.Format("state server started at *:{0}", __this_port) );
			// WebSocket
			__wss.start( __this_port + 1 );
			// Execute
			this.begin();
		}
		
		public void stop()
		{
			__listener.Stop();
		}
		
		private void begin()
		{
			var task = Task<HttpListenerContext>.Factory.FromAsync( __listener.BeginGetContext, __listener.EndGetContext, null );
			// The first continuation always re-arms the accept loop, even after a faulted accept;
			// the second handles the request only when the accept completed.
			task.ContinueWith( t => this.begin() );
			task.ContinueWith( t => this.handle(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion );
		}
		
		private void handle( HttpListenerContext context )
		{
			var listener = context.Request;
			var response = context.Response;
			logi( listener.RemoteEndPoint?.ToString() + " > " + listener.RawUrl );
			// RawUrl starts with "/status", so skipping its length plus one leaves the path after
			// it: "/status/app.js" gives "/app.js".
			var file = listener.RawUrl.Substring( __vdir.Length+1 );
			if( file == "/port" ) {
				response.ContentType = "application/json";
				var hostparts = listener.UserHostName.Split( ':' );
				var dic = new JsonDict {
					["host"] = hostparts[0] + ":" + (__this_port+1)
				};
				var buffer = System.Text.Encoding.UTF8.GetBytes( Json.stringify( dic ) );
				response.ContentLength64 = buffer.Length;
				response.OutputStream.Write( buffer, 0, buffer.Length );
				response.Close();
				return;
			}
			if( file == "/" ) {
				file += "index.htm";
			}
			int statuscode = 404;
			if( __use_local ) {
				// load from local
				var root = Path.GetFullPath( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "html" ) );
				if( !root.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) {
					root += Path.DirectorySeparatorChar;
				}
				var name = Path.GetFullPath( Path.Combine( root, file.Substring(1) ) );
				// The resolved path must stay inside the html root, so "../" segments cannot reach
				// other files; a file with an unlisted extension also gets a 404.
				if( name.StartsWith( root, StringComparison.OrdinalIgnoreCase ) && File.Exists( name ) ) {
					var mimetype = StatusServer.mimetype( name );
					if( mimetype != null ) {
						response.ContentType = mimetype;
						using( var fs = File.OpenRead( name ) ) {
							response.ContentLength64 = fs.Length;
							fs.CopyTo( response.OutputStream );
						}
						statuscode = 200;
					}
				}
			} else {
				// load from resource
				var resname = __ns + ".html" + file.Replace('/','.');
				if( __res_names.Contains(resname) ) {
					var mimetype = StatusServer.mimetype( resname );
					response.ContentType = mimetype;
					using( var stream = typeof(StatusServer).Assembly.GetManifestResourceStream( resname ) ) {
						response.ContentLength64 = stream.Length;
						stream.CopyTo( response.OutputStream );
					}
					statuscode = 200;
				}
			}
			if( statuscode == 404 ) {
				response.StatusCode = 404;
				byte[] buffer = System.Text.Encoding.UTF8.GetBytes( "<h1>FILE NOT FOUND</h1>" );
				response.ContentLength64 = buffer.Length;
				response.OutputStream.Write( buffer, 0, buffer.Length );
			}
			response.Close();
		}
		
		private static string mimetype( string name )
		{
			string ext = Path.GetExtension(name).ToLower();
			switch( ext ) {
			case ".htm":
			case ".html":
				return "text/html";
			case ".js":
				return "text/javascript";
			case ".css":
				return "text/css";
			case ".jpg":
			case ".jpeg":
				return "image/jpeg";
			case ".png":
				return "image/png";
			case ".gif":
				return "image/gif";
			default:
				return null;
			}
		}
		
		private static void logi( string text )
		{
			if( !uselog ) return;
			Log.i( text, "StatusServer" );
		}
		
		private static readonly string[] __res_names = typeof(StatusServer).Assembly.GetManifestResourceNames();
		private static readonly string __ns = typeof(StatusServer).Namespace;
		private static readonly bool __use_local = false;
		private static readonly int __port = 7290;
		internal static readonly Jalmevik.QueueTimer.QueueStatusSocket __wss = new Jalmevik.QueueTimer.QueueStatusSocket();
		private const string __vdir = "status";
	}
}
