/*
 * Runs groups of actions on System.Threading.Timer schedules while letting only one callback per
 * QueueTimer execute actions at a time. A timer tick appends its actions to the shared __actions
 * queue. The first tick that finds __running false drains the queue in order on its own thread,
 * and later ticks only enqueue and return. Each instance registers itself in a static list, and a
 * shared StatusServer and its WebSocket report each action's start, stop and elapsed milliseconds
 * to connected viewers.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using g;
using Data.Extensions;

namespace Jalmevik.QueueTimer
{
	public class QueueTimer : IDisposable
	{
		public static bool uselog { get; set; }
		public static bool disabled { get; set; }
		public bool UseFullName { get; set; } = false;

		/// <summary>
		/// The OnConnect handler reads this list to describe every queue to a newly connected
		/// viewer.
		/// </summary>
		private static readonly List<QueueTimer> __qtimers = new List<QueueTimer>();
		private readonly List<Timer> __timers = new List<Timer>();
		private readonly List<Action> __actions = new List<Action>();
		private readonly List<JsonDict> __all_actions = new List<JsonDict>();
		private volatile bool __running;
		private int __id;
		private string __current_action = string.Empty;
		
		private static readonly Jalmevik.StatusServer.StatusServer __server = new Jalmevik.StatusServer.StatusServer();
		
		static QueueTimer()
		{
			var env_name = "qtimer";
			uselog = AppHelper.envbool( env_name+".use_log", false );
			disabled = AppHelper.envbool( env_name+".disable", false );
			Jalmevik.StatusServer.StatusServer.__wss.OnConnect += list => {
				var dic = new JsonDict {
					["type"] = "QueueTimer"
				};
				var qu_list = new List<JsonDict>();
				dic["queue_list"] = qu_list;
				foreach( var qt in __qtimers ) {
					qu_list.Add( new JsonDict {
						["id"] = qt.__id,
						["action_list"] = qt.__all_actions,
						["current"] = qt.__current_action,
					} );
				}
				list.Add( dic );
			};
			__server.start();
		}
		
		public QueueTimer()
		{
			lock( QueueTimer.__qtimers ) {
				QueueTimer.__qtimers.Add( this );
				// Ids are 1-based positions in __qtimers taken under the lock, so the first
				// instance gets 1.
				__id = QueueTimer.__qtimers.Count;
			}
		}
		
		public void Dispose()
		{
			while( __timers.Count > 0 ) {
				var timer = __timers.ElementAt(0);
				timer.Dispose();
				__timers.Remove( timer );
			}
		}
		
		public void Queue( int duetime, int period, params Action[] actions )
		{
			if( disabled ) {
				Log.i( "qtimer disabled", "QTIMER" );
				return;
			}
			// Names are recorded once per Queue call for status reporting; the used field is later
			// overwritten with the last run's milliseconds.
			__all_actions.AddRange( actions.Select( a => new JsonDict {
				["name"] = getname(a),
				["used"] = 0,
			} ) );
			// duetime and period are given in seconds and converted to milliseconds; the actions
			// array itself is the timer state passed to callback.
			var timer = new Timer( callback, actions, duetime*1000, period*1000 );
			__timers.Add( timer );
		}
		
		private void callback( object state )
		{
			var arractions = state as Action[];
			string name = getname(arractions[0]);
			if( arractions.Length > 1 ) {
				name += "+";
			}
			logi( name, "准备执行定时任务..." );
			lock( __actions ) {
				bool flag = false;
				// If any action of this tick is still queued, the whole group is skipped, so a
				// slow run never stacks duplicate copies of the same actions.
				foreach( var a in arractions ) {
					if( __actions.Contains( a ) ) {
						flag = true;
						break;
					}
				}
				if( !flag ) {
					__actions.AddRange( arractions );
				}
				// if executing, wait for queued action
				if( __running ) {
					logi( name, "定时任务已经加入队列" );
					return;
				}
				// if not running, set runing
				__running = true;
			}
			// run queued actions in order
			logi( name, "开始执行定时任务..." );
			while( true ) {
				logi( name, string.Format("当前队列数量 {0}", __actions.Count) );
				Action action;
				lock( __actions ) {
					if( __actions.Count == 0 ) {
						// done. reset flag
						__running = false;
						break;
					}
					// The action stays in the queue while it runs and is removed only afterwards,
					// so a tick arriving in the meantime sees it and does not enqueue its group
					// again.
					action = __actions[0];
				}
				var aname = getname( action );
				__current_action = aname;
				logi( aname, "开始执行..." );
				Jalmevik.StatusServer.StatusServer.__wss.send( new JsonDict {
					["type"] = "action start",
					["id"] = __id,
					["name"] = aname,
				} );
				// record time
				var sw = new Stopwatch();
				sw.Start();
				// execute action
				string error = null;
				try {
					action.Invoke();
				} catch( Exception e ) {
					ErrorLog.save( e, true );
					error = e.Message;
					Log.e( ErrorLog.text(e), "QTIMER" );
				}
				sw.Stop();
				var used = sw.ElapsedMilliseconds;
				// Find matches by name, so when names repeat only the first entry gets the timing.
				__all_actions.Find( x => x.str("name") == aname )["used"] = used;
				__current_action = string.Empty;
				Jalmevik.StatusServer.StatusServer.__wss.send( new JsonDict {
					["type"] = "action stop",
					["id"] = __id,
					["name"] = aname,
					["used"] = used,
				} );
				lock( __actions ) {
					__actions.Remove( action );
					logi( aname, "结束执行: " + (error ?? "SUCCESS") );
				}
			}
			logi( name, "定时任务执行完毕" );
		}
		
		private string getname( Action action )
		{
			var mi = action.Method;
			string name;
			var attrtitle = mi.attr<TitleAttribute>( false );
			if( attrtitle != null ) {
				name = attrtitle.Title;
			} else {
				if( this.UseFullName ) {
					name = mi.DeclaringType.FullName + ".";
				} else {
					name = string.Empty;
				}
				name += mi.Name;
			}
			return name;
		}
		
		private static void logi( string name, string text )
		{
			if( !uselog ) return;
			Log.i( "["+name+"] " + text, "QTIMER" );
		}
	}
}
