/*
 * Implements a client-side service connection that turns each database or business operation into
 * a named remote call. A method builds a string dictionary with NewRequestDic, which always
 * carries ApplicationKey and Database, adds its own fields, and hands it to the virtual
 * ForestGetString; it then reads back the success flag and the shared Result string. In this class
 * ForestGetString, the file transfer methods and Close have no transport and only report failure,
 * so subclasses supply the communication, and TakeResponse turns a Tero reply into Result or an
 * exception. Opening a connection records the address and then runs sAuthen, which sets corpid,
 * Database and access_token; the access_token getter also starts sAuthen the first time it is
 * read. Result, ErrorMessage, IsCompleted and LastException belong to the instance and each call
 * overwrites them, so read them right after the call that set them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tero;

namespace Jalmevik.Forest
{
	/// <summary>
	/// 连接服务数据库对象类
	/// </summary>
	public partial class BaseConnection : IForestConnection, IDisposable
	{
        public string iniFile
		{
			set ; get;
		}
		
		/// <summary>
		/// 连接方式:TCP,SMB
		/// </summary>
		public string ConnectionType
		{ 
			set; get; 
		}
		/// <summary>
		/// 数据模型名称, 如:SqlServer,Oracle,MySQL ....
		/// </summary>
		public string DBMS
		{
			// The SQLToReplaceIntoTable overloads that take no as_dbms argument send this value as
			// the dbms field, and Clone copies it.
			set;get;
		}
		/// <summary>
		/// 连接服务器名称
		/// </summary>
		public string Server
		{
			// Set by Open(host, port) and read back by Open() on reconnect and by the error text
			// sAuthen throws, so it must hold the host alone, without the port.
			set; get;
		}
		/// <summary>
		/// 连接端口
		/// </summary>
		public string Port{ set ; get; }
		/// <summary>
		/// 连接数据库名称
		/// </summary>
		public string Database
		{
			// Sent as the Database field of every request and used as the default db by many
			// overloads. sAuthen overwrites it with the database of the token row it selects, so
			// after authentication it may differ from the configured value.
			set; get;
		}
		
		/// <summary>
		/// 网络中服务节点的IP地址
		/// </summary>
		public string ServerIP
		{
			set; get;
		}
		/// <summary>
		/// 运行过程中异常对象
		/// </summary>
		public Exception LastException
		{
			// Connect stores its failure here. The SQLBuild insert-file methods and SQLToXmlFile
			// rethrow whatever this property holds when a download fails.
			set;get;
		}
		/// <summary>
		/// 最近一次执行失败的异常(同LastException)
		/// </summary>
		public Exception ex
		{
			// Alias for LastException: both names read and write the same property, so setting
			// either one changes the other.
			set { LastException = value; }
			get { return LastException; }
		}

        /// <summary>
        /// Zoogoo平台应用密钥
        /// </summary>
        public string AppSecrect
        {
            set; get;
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage
        {
            // Set by the base ForestGetString, by the file methods, by TakeResponse and by
            // PostToServer. Many wrappers throw it as an exception message, and OnlineSupply
            // returns it in place of Result.
            set; get;
        }
        public string Logid
        {
            set; get;
        }
        public string LogPass
        {
            set; get;
        }
        public bool DbRequired
        {
            set; get;
        }
        /// <summary>
        /// Zoogoo平台功能调用令牌
        /// </summary>

        public string access_token
        {
            set
            {
                // Writes the backing field directly. sAuthen uses this setter to clear the token
                // to empty before its request, so the getter does not run sAuthen again while that
                // request is in flight.
                __access_token = value;
            }
            get
            {
                // The first read on a connection with no token runs sAuthen(null). If sAuthen
                // throws, the exception leaves this getter. Only sAuthen's second-failure path
                // resets the field to null, so only after that path does a later read try again;
                // other failures leave the field empty.
                if (__access_token == null)
                {
                    sAuthen(null);
                    // Covers a normal return from sAuthen that left no value, so a read that does
                    // not throw never returns null.
                    if (__access_token == null)
                        __access_token = string.Empty;
                }
                return __access_token;
            }
        }
        /// <summary>
        /// sAuthen replaces this with the corpid of the selected token row. GetUpdatePackage sends
        /// it, and ReadCommodityInfo(barlist) uses it as its default.
        /// </summary>
        public string corpid { set; get; } = string.Empty;
        public string organ { set; get; } = string.Empty;
        /// <summary>
        /// 连接成功
        /// </summary>
        public bool IsConnected
        {
            // Open(host, port) sets this to true as soon as it records the address, before sAuthen
            // runs, so it does not show whether authentication succeeded.
            set; get;
        } = false;

        /// <summary>
        /// Execute and ExecuteSQL(format, args) read this as their success signal: a value above
        /// zero after the call means success. The base ForestGetString resets it to 0, so those two
        /// methods return -1 unless a subclass sets it.
        /// </summary>
        public int IsCompleted
        {
            set; get;
        } =  0;
        /// <summary>
        /// 正在操作
        /// </summary>
        public bool IsWorking
        {
            set; get;
        } = false;
        /// <summary>
        /// Ws通讯证书
        /// </summary>
        public string Certificate
        {
            // Sent with every sAuthen request. While it is empty, sAuthen fills it from the reply;
            // once set, it is kept.
            set; get;
        } = string.Empty;
		public bool IsBackground = true;
		
		/// <summary>
		/// Backing field for access_token. Null is the unauthenticated state the getter tests for.
		/// Clone copies it, so a copy starts with the same token.
		/// </summary>
		protected  string __access_token= null;
        /// <summary>
        /// Starts at construction time and is reset each time Open(host, port text) records an
        /// address.
        /// </summary>
        public DateTime ConnectTime { set; get; } = DateTime.Now;
		/// <summary>
		/// 服务器反馈结果字符串
		/// </summary>
		public string Result = string.Empty;
		public static string deviceid { set; get; } = string.Empty;
		public JsonDictionary RequestHeaders { get; } = new JsonDictionary();
        public string Version="1.0";
		/// <summary>
		/// Static, so one value is shared by every connection in the process; NewRequestDic puts it
		/// into every request.
		/// </summary>
		public static string ApplicationKey { set; get; } = "00000000-0000-0000-0000-000000000000";
		/// <summary>
		/// Sent as the devid field of the sAuthen request. Clone does not copy it.
		/// </summary>
		public string devid { set; get; } = "";

		#region --构建、析构 ------

		public BaseConnection()
		{
			
		}
        ~BaseConnection()
        {
            // The finalizer calls the virtual Close, so a subclass override runs on the finalizer
            // thread when an undisposed connection is collected. Dispose also calls Close without
            // suppressing finalization, so Close must tolerate being called more than once.
            Close();
        }
        #endregion
        #region --关闭连接-----
		/// <summary>
		/// 关闭当前链路
		/// </summary>
        public virtual void Close()
		{ 
			
		}
        #endregion
        #region --打开连接-----
		/// <summary>
		/// 按现有的配置，打开服务连接
		/// </summary>
		public void Open()
		{
			// Reopens with the stored Server and Port; int.Parse throws if Port is null or not a
			// whole number. This overload goes straight to Open(string, int), so unlike Open(host,
			// port text) it does not authenticate. That lets sAuthen call it on reconnect without
			// recursing.
			int	li_port = 0;
			
			li_port = int.Parse(Port);
			Open(Server, li_port);
		}
		/// <summary>
		/// 根据指定的参数，开启连接。<br/>
		/// 根据参数的不同，可以有下列方式的应用:<br/>
		/// 例01: tcp:127.0.0.1:12000(打开一个Tcp连接)<br/>
		/// 例02: file:d:\tmp\xx.xml(打开一个用于交换XML文件的连接)<br/>
		/// </summary>
		/// <param name="constr">连接参数，如：tcp:127.0.0.1:12000</param>
		public virtual void Open(string constr)
		{
			int li_port = -1;

			li_port = constr.IndexOf(":");

            // A string that starts with tuno:, in any case, skips the split and goes to
            // Open(string, int) with port 7295, so that path runs no authentication.
            if (constr.ToLower().StartsWith("tuno:"))
            {
                Open(constr, 7295);
            }
            else
            {
                Open(constr.Substring(0, li_port), constr.Substring(li_port + 1));
            }
		}
		/// <summary>
		/// 根据指定的参数，开启连接。基类无通讯链路，只记下地址。
		/// </summary>
		/// <param name="host">服务器地址</param>
		/// <param name="port">端口号</param>
        public virtual void Open(string host, int port)
		{
			// Records the address only. Subclasses that open a real link override this, and every
			// other Open overload ends here.
			Server = host;
			Port = port.ToString();
			IsConnected = true;
		}
		/// <summary>
		/// 根据指定的参数，开启连接。<br/>
		/// </summary>
		/// <param name="host">服务器地址</param>
		/// <param name="port">端口号</param>
        public virtual void Open(string host, string port)
		{
			int port_int = 0;
			
			// When host names an existing local file the port stays 0, and it also stays 0 when
			// ApiHelper.IsNumber rejects the port text, so a bad port is not an error at this
			// point.
			if (File.Exists(host))
			{
			}
			else
			{
				if (ApiHelper.IsNumber(port)) 
					port_int = int.Parse(port);
			}
			
			// Rewrites one fixed host suffix into another before the address is stored; hosts
			// without that suffix pass unchanged.
			host = host.Replace(".3322.org",".relay.example");

			Open(host, port_int);
			
			// The order matters: the address is stored and ConnectTime reset before sAuthen runs,
			// because sAuthen posts through the link and may call Close and Open() to retry, and
			// both read Server and Port back.
			ConnectTime = DateTime.Now;
			// Authentication failures leave this method as exceptions; Connect is the entry that
			// turns them into a false result.
			sAuthen(null);
		}

        /// <summary>
        /// 根据约定的连接参数，开启连接
        /// </summary>
        /// <param name="constr">服务器地址:端口</param>
        /// <returns>bool;若连接失败，可引用LastException属性，查看异常原因</returns>
        public virtual bool Connect(string constr)
		{
			try
			{
				int li_port = -1;
				
				// Uses the same first-colon split as Open(constr) but has no tuno: case. Any
				// exception, whether from a missing colon or a failed sAuthen, is stored in
				// LastException and becomes false.
				li_port = constr.IndexOf(":");
				Open(constr.Substring(0,li_port), constr.Substring(li_port+1));
			}
			catch(Exception err)
			{
				LastException = err;
				return false;
			}
			return true;
		}
		
		#endregion
		#region --销毁-----------------------------------
        /// <summary>
        /// 销毁
        /// </summary>
        public virtual void Dispose()
        {
            // Only closes the link; Result, the token and the other state are left as they are.
            this.Close();            
        }
		/// <summary>
		/// 复制构造新连接
		/// </summary>
		/// <returns></returns>
		public virtual object Clone()
		{
            // Creates a BaseConnection, not an instance of the runtime type, and copies the
            // address, credentials, token and Version. devid, ErrorMessage, Result, IsConnected
            // and RequestHeaders start fresh, and ApplicationKey is static, so it is already
            // shared.
            BaseConnection newobj = new BaseConnection();
			newobj.corpid = corpid;
			newobj.ConnectionType = this.ConnectionType;
			newobj.DBMS = this.DBMS;
			newobj.Server   = this.Server;
			newobj.Port     = this.Port;
			newobj.Database = this.Database;
			newobj.AppSecrect = AppSecrect;
			// Copying the backing field rather than reading the property keeps the access_token
			// getter from running sAuthen on this instance when the token is still null.
			newobj.__access_token = this.__access_token;
			newobj.Certificate = this.Certificate;
			newobj.Version = this.Version;
			return newobj;
		}
		#endregion

        #region --execute-----------------------

        /// <summary>
        /// 更新后置修改卡信息异步任务
        /// </summary>
        /// <returns>是否成功</returns>
        public bool CardinfoSure(JsonDictionary js)
        {
            // Sends the whole dictionary as one JSON string in the jsstr field and returns only
            // the success flag; any reply stays in Result.
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["jsstr"] = JsonHelper.to_string(js);
            lb_return = ForestGetString("CardinfoSure", rq);
            return lb_return;
        }
        /// <summary>
        /// 在服务器端执行一段SQL语句，以适应各种数据库的插入、修改、删除，以及某些建表语句
        /// </summary>
        /// <param name="format">SQL语句</param>
        /// <param name="args"></param>
        /// <returns></returns>
        public int Execute(string format, params object[] args)
		{ 
			string ls_response = string.Empty;
			xdicstring rq = NewRequestDic();
			// string.Format runs only when arguments are given, so SQL that contains braces can be
			// passed alone without being treated as a format. Example: Execute("delete from t
			// where id={0}", 5) sends "delete from t where id=5".
			rq["sql"] = args != null && args.Length > 0 ? string.Format(format, args) : format;
			
			ls_response = PostRequest("Execute", rq);
			
			// The reply text is not inspected. Success is read from IsCompleted, which the
			// transport must set above zero, so 0 means success and -1 means failure.
			return IsCompleted > 0 ? 0 : -1;
		}
        /// <summary>
        /// 执行存储过程, 支持MySql,SqlServer,Oracle
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public int ExecuteProc(string ls_sql)
		{
			bool lb_return = false;
			// Turns the bool of the database-specific overload into 0 for success and -1 for
			// failure, and targets the current Database.
			lb_return = ExecuteProc(ls_sql, this.Database);
			return lb_return ? 0 : -1;
		}
        /// <summary>
        /// 执行存储过程, 支持MySql,SqlServer,Oracle
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public bool ExecuteProc(string ls_sql, string as_database)
        {
            return ExecuteProc(ls_sql, as_database, string.Empty);
        }
        /// <summary>
        /// 执行存储过程, 支持MySql,SqlServer,Oracle
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="as_database">要执行的数据库</param>
        /// <param name="window_name">接收返回的窗口</param>
        /// <returns></returns>
        public bool ExecuteProc(string ls_sql, string as_database, string window_name)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            // Sends the procedure call as plain SQL text, together with db and window_name. An
            // empty window_name is sent as it is.
            rq["sql"] = ls_sql;
            rq["db"] = as_database;
            rq["window_name"] = window_name;

            lb_return = ForestGetString("ExecuteProc", rq);

            return lb_return;
        }

        /// <summary>
        /// 执行存储过程（带参数结构体），支持MySql,Oracle
        /// </summary>
        /// <param name="proc"></param>
        /// <param name="rq"></param>
        /// <returns></returns>
        public int ExecuteProc(string proc, JsonDictionary rq)
        {
            bool lb_return = false;
            xdicstring rqq = NewRequestDic();
            // Unlike the string overloads, this one sends the procedure parameters as a JSON
            // string in parm, and the database is always the current Database.
            rqq["sql"] = proc;
            rqq["db"] = Database;
            rqq["parm"] = JsonHelper.to_string(rq);
            lb_return = ForestGetString("ExecuteProc", rqq);
            return lb_return ? 0 : -1;
        }
        /// <summary>
        /// 在服务端执行SQL语句，适合于各种数据的插入、修改、删除以及某些建表语句
        /// </summary>
        /// <param name="ls_sql">SQL语句</param>
        /// <returns></returns>
        public bool ExecuteSQL(string ls_sql)
		{
			// A call with a single string resolves to this overload rather than the params one,
			// because C# prefers a method that applies without expanding params. This path returns
			// a bool and uses the current Database with no transaction.
			return ExecuteSQL(ls_sql,	Database);
		}
        /// <summary>
        /// Performing several expectations of sql statements
        /// </summary>
        /// <param name="format">sql statement</param>
        /// <param name="args"></param>
        /// <returns></returns>
        public int ExecuteSQL(string format, params object[] args)
		{
			string ls_response = string.Empty;
			
			xdicstring rq = NewRequestDic();
			
			// Reached only when the arguments match no fixed string overload, for example when an
			// argument is not a string or when five or more strings are passed. Formatting follows
			// the same rule as Execute.
			rq["sql"] = args != null && args.Length > 0 ? string.Format(format, args) : format;
			
			// A refusal from the server is a negative result with its message in ErrorMessage.
			try
			{
				ls_response = PostRequest("ExecuteSQL", rq);
			}
			catch (Exception ex)
			{
				ErrorLog.save_exception(ex);
				if (string.IsNullOrEmpty(ErrorMessage)) ErrorMessage = ex.Message;
				return -1;
			}
			
            // Success is again read from IsCompleted rather than from the reply, so 0 means the
            // transport reported a completed call.
            return IsCompleted > 0 ? 0 : -1;
		}
        /// <summary>
        /// 服务器端执行SQL语句
        /// </summary>
        /// <param name="as_sql">SQL语句</param>
        /// <param name="as_database">指定数据库</param>
        /// <returns></returns>
        public bool ExecuteSQL(string as_sql, string as_database)
        {
            return ExecuteSQL(as_sql, as_database, string.Empty);
        }

        /// <summary>
        /// 服务器端执行SQL语句
        /// </summary>
        /// <param name="ls_sql">SQL语句</param>
        /// <param name="as_database">指定数据库名称</param>
        /// <param name="ls_window_name">窗口名称，配置服务器时，可以配置窗口执行前，后程序</param>
        /// <returns></returns>
        public bool ExecuteSQL(string ls_sql, string as_database, string ls_window_name)
        {
            // NO marks a run without a transaction; ExecuteSQLTransaction reaches the same method
            // with YES.
            return ExecuteSQL(ls_sql, as_database, ls_window_name, "NO");
        }
        /// <summary>
        /// 服务器端执行SQL语句
        /// </summary>
        /// <param name="ls_sql">SQL语句</param>
        /// <param name="as_database">数据库名</param>
        /// <param name="ls_window_name">相关窗口名称</param>
        /// <param name="as_trans">是否采用事务方式</param>
        /// <returns></returns>
        public bool ExecuteSQL(string ls_sql, string as_database, string ls_window_name, string as_trans)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            string ls_errout = string.Empty;
            rq["sql"] = ls_sql;
            // A null or empty database falls back to the current Database, so callers can pass an
            // empty string to mean the default.
            rq["db"] = as_database==null || as_database.Length==0 ? this.Database : as_database;
            rq["window"] = ls_window_name;
            rq["transaction"] = as_trans;
            lb_return = ForestGetString("ExecuteSQL", rq);
            // When the call fails and ErrorMessage contains "your SQL syntax" after its first
            // character, the SQL and the caller's stack trace are written to the error log.
            // ErrorMessage must not be null on failure; the base ForestGetString always sets it.
            if (!lb_return && this.ErrorMessage.IndexOf("your SQL syntax")>0)
            { 
				// File names and line numbers in each frame come from debug symbols and may be
				// null or 0 when symbols are absent; the log still lists the method names.
				System.Diagnostics.StackFrame[] sts = new System.Diagnostics.StackTrace().GetFrames();
                foreach(System.Diagnostics.StackFrame st in sts)
                {
                    ls_errout += string.Format("{0} {1} {2} {3}\r\n",
                        															st.GetFileName(),
                                                    						st.GetFileLineNumber(),
                                                    						st.GetFileColumnNumber(),
                                                                            st.GetMethod().ToString());
                }
                ErrorLog.save_exception(new System.Exception("sqlerr:\r\n"+ls_sql+"\r\n"+ls_errout));
            }
            return lb_return;
        }
        /// <summary>
        /// 使用事务方式执行
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public bool ExecuteSQLTransaction(string ls_sql)
		{
			return ExecuteSQLTransaction(ls_sql, Database);
		}
        /// <summary>
        /// 使用事务方式执行
        /// </summary>
        /// <param name="as_sql">SQL语句</param>
        /// <param name="as_database">指定数据库名称</param>
        /// <returns></returns>
        public bool ExecuteSQLTransaction(string as_sql, string as_database)
        {
            return ExecuteSQLTransaction(as_sql, as_database, string.Empty);
        }
        /// <summary>
        /// 使用事务方式执行
        /// </summary>
        /// <param name="as_sql">SQL语句</param>
        /// <param name="as_database">指定数据库名称</param>
        /// <param name="as_window_name">窗口名称，配置服务器时，可以配置窗口执行前，后程序</param>
        /// <returns></returns>
        public bool ExecuteSQLTransaction(string as_sql, string as_database, string as_window_name)
        {
            // All the transaction overloads end in the four-argument ExecuteSQL with the
            // transaction field set to YES, and an empty database still falls back to Database
            // there.
            return ExecuteSQL(as_sql, as_database, as_window_name, "YES");
        }
        /// <summary>
        /// 在服务端执行SQL语句，并且以批处理事务方式执行
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public int ExecuteTransaction(string sql)
		{
			string ls_response = string.Empty;
			
			xdicstring rq = NewRequestDic();
			rq["sql"] = sql;
			ls_response = PostRequest("ExecuteTransaction", rq);

			// The reply must be integer text. When the request fails, PostRequest returns an empty
			// string and int.Parse throws FormatException, so callers see failure as an exception,
			// not as a return value.
			return int.Parse(ls_response);
		}

        #endregion
        #region --通讯------------------
        /// <summary>
        /// Takes a Tero reply into Result: a non-200 reply is thrown as the exception its "type"
        /// names; a short {"File":name} body is fetched with getfile and read.
        /// </summary>
        protected bool TakeResponse(Tero.TeroResponse tResponse)
        {
            // Only status 200 counts as success. Any other status always ends in a throw, and
            // ErrorMessage is set from the error object's message when the body parses.
            if (tResponse.StatusCode != 200)
            {
                // Falls back to the raw body as the message when the body is not a JSON error
                // object.
                var ex = new Exception(tResponse.Body);
                try
                {
                    var rs = JsonHelper.to_object(tResponse.Body) as JsonDictionary;
                    // The type field picks the exception class, with or without the Jalmevik
                    // namespace prefix. Unknown types become a plain Exception whose message is
                    // the message and stack joined by a line break.
                    switch (rs.GetString("type"))
                    {
                        case "ServerWarningException":
                        case "Jalmevik.ServerWarningException":
                            ex = new ServerWarningException(rs.GetString("message") + "\r\n" + rs.GetString("stack"));
                            break;
                        case "WarningException":
                        case "Jalmevik.WarningException":
                            ex = new WarningException(rs.GetString("message") + "\r\n" + rs.GetString("stack"));
                            break;
                        default:
                            ex = new Exception(rs.GetString("message") + "\r\n" + rs.GetString("stack"));
                            break;
                    }
                    this.ErrorMessage = rs.GetString("message");
                }
                catch (Exception newex)
                {
                    // rs is null when the body is not a JSON object, so GetString throws and
                    // control lands here, leaving ErrorMessage unchanged.
                    Console.WriteLine(newex);
                }

                throw ex;
            }

            // A short body that starts with {"File": is a redirect to a server file holding the
            // real result. The file is downloaded to a uniquely named temp file, read and then
            // deleted. If the download fails, the call returns an empty result that still counts
            // as success.
            if (tResponse.Body.Length < 200)
            {
                if (tResponse.Body.StartsWith("{\"File\":"))
                {
                    var rs = JsonHelper.to_object(tResponse.Body) as JsonDictionary;
                    // Ticks give each download a distinct file name. This method does not create
                    // the temp folder under ApplicationPath, so it must already exist.
                    var file = NoName.ApplicationPath + @"\temp\" + DateTime.Now.Ticks.ToString() + ".txt";
                    if (!GetFile(rs.GetString("File"), file))
                    {
                        this.Result = "";
                    }
                    else
                    {
                        try
                        {
                            this.Result = base_function.ReadAllFormatText(file);
                        }
                        finally
                        {
                            // The finally block removes the temp file even when reading it throws;
                            // that exception still propagates.
                            File.Delete(file);
                        }
                    }
                    return true;
                }
            }

            // Every other reply becomes Result unchanged, including a body of 200 or more
            // characters that starts with the File marker.
            this.Result = tResponse.Body;
            return true;
        }

        /// <summary>
        /// 向服务器发送请求，结果存于Result。基类无通讯链路，返回false。
        /// </summary>
        /// <param name="method">服务功能名</param>
        /// <param name="dic">请求字段</param>
        /// <returns></returns>
        public virtual bool ForestGetString(string method, xdicstring dic)
        {
            // Sets out the contract every transport keeps: clear Result, report success through
            // the return value, explain failure in ErrorMessage and set IsCompleted. This version
            // always fails, so every wrapper in this class sees false and an empty Result unless a
            // subclass overrides it.
            this.Result = string.Empty;
            this.ErrorMessage = "连接未提供通讯功能:" + method;
            IsCompleted = 0;
            return false;
        }
        /// <summary>
        /// 向服务器发送请求，返回结果字符串，失败时返回空串
        /// </summary>
        /// <param name="method">服务功能名</param>
        /// <param name="dic">请求字段</param>
        /// <returns></returns>
        public virtual string PostRequest(string method, xdicstring dic)
        {
            bool lb_return = false;
            lb_return = ForestGetString(method, dic);
            // Turns failure into an empty string, so the return value cannot separate a failed
            // call from a successful empty reply; ErrorMessage tells them apart.
            return lb_return ? this.Result : string.Empty;
        }
        /// <summary>
        /// 取服务器端文件到本地。基类无通讯链路，返回false。
        /// </summary>
        public virtual bool ForestGetFile(string filetype, string filename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            // This class has no file channel, so GetFile, GetPackageFolder, PrintBill and the
            // insert-file builders all fail here unless a subclass overrides this method.
            this.ErrorMessage = "连接未提供文件下载功能";
            return false;
        }
        /// <summary>
        /// 异步取服务器端文件到本地，返回服务器回应
        /// </summary>
        public virtual System.Threading.Tasks.Task<TeroResponse> GetFileAsync(string filetype, string serverfilename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            // Throws instead of returning a faulted task, so the exception appears at the call
            // itself, before any await.
            throw new NotSupportedException("连接未提供文件下载功能");
        }
        /// <summary>
        /// 客户端向服务器上传文件。基类无通讯链路，返回false。
        /// </summary>
        public virtual bool UploadFile(string LocalFile, string as_type, object parm)
        {
            // Uploads fail in this class with ErrorMessage set; UploadFile(filename) also lands
            // here unless a subclass overrides it.
            this.ErrorMessage = "连接未提供文件上传功能";
            return false;
        }
        #endregion
        #region --fetching------------------
        /// <summary>
        /// 判断服务器端某表是否存在选定的记录
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool Exists(string sql, params object[] args)
		{
			string ls_str = string.Empty;
			string ls_response = string.Empty;

			// string.Format runs even with no arguments, so a literal brace in sql throws
			// FormatException. The formatted text is sent through GetString, and a record counts
			// as existing when the reply is non-empty.
			ls_str = string.Format(sql, args);
			ls_response = GetString(ls_str);
			return !string.IsNullOrEmpty(ls_response);
		}
        /// <summary>
        /// 取提醒数量
        /// </summary>
        /// <param name="op_code">操作员</param>
        /// <param name="obj">提醒项目列表</param>
        /// <returns>服务器返回的列表，失败时原样返回</returns>
        public virtual object GetAlertNum(string op_code, object obj)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["op_code"] = op_code;
            rq["parm"] = JsonHelper.to_string(obj);
            lb_return = ForestGetString("GetAlertNum", rq);
            // Returns the parsed reply only when the call succeeded with a non-empty Result;
            // otherwise the caller's own obj comes back. The return value alone therefore does not
            // show whether the server answered.
            if (lb_return && Result != string.Empty)
                return JsonHelper.to_object(Result);
            return obj;
        }
        public virtual string GetApplicationBaseinfo(JsonDictionary js)
        {
            bool lb_return = false;
            xdicstring rq = this.NewRequestDic();
            rq["data"] = JsonHelper.to_string(js);
            lb_return = ForestGetString("GetApplicationBaseinfo", rq);
            // Returns Result whether or not the call succeeded; after a failure in the base
            // transport it is an empty string.
            return Result;
        }
        /// <summary>
        /// 取会员卡余额和积分
        /// </summary>
        /// <param name="jsstr"></param>
        public virtual string GetCardMoney(string jsstr)
        {
            bool lb_return = false;
            xdicstring rqq = NewRequestDic();
            rqq["jsstr"] = jsstr;
            lb_return = ForestGetString("GetCardMoney", rqq);
            // Failure is reported by the literal string Error, which callers must test for before
            // parsing the reply.
            if (lb_return)
                return Result;
            else
                return "Error";
        }
        /// <summary>
        /// 取商品信息
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual string GetCommodityInfo(JsonDictionary js)
        {
            bool lb_return = false;
            xdicstring rq = this.NewRequestDic();
            rq["data"] = JsonHelper.to_string(js);
            lb_return = ForestGetString("GetCommodityInfo", rq);
            // Like GetApplicationBaseinfo, this returns Result even after a failed call.
            return Result;
        }
        /// <summary>
        /// 取商品列表
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual string GetCommodityList(JsonDictionary js)
        {
            bool lb_return = false;
            xdicstring rq = this.NewRequestDic();
            rq["data"] = JsonHelper.to_string(js);
            lb_return = ForestGetString("GetCommodityList", rq);
            // The filter dictionary travels as JSON in data, and Result is returned regardless of
            // success.
            return Result;
        }
        /// <summary>
        /// 获取会员卡积分优惠券
        /// </summary>
        /// <param name="rq"></param>
        /// <returns></returns>
        public string GetCouponList(JsonDictionary rq)
        {
            bool lb_return = false;
            xdicstring rqq = NewRequestDic();
            rqq["jsstr"] = JsonHelper.to_string(rq);
            // Serializes the dictionary into jsstr and, like GetCardMoney, returns Error on
            // failure.
            lb_return = ForestGetString("GetCouponList", rqq);
            if (lb_return)
                return Result;
            else
                return "Error";
        }
        /// <summary>
        /// 服务器时间
        /// </summary>
        /// <returns></returns>
        public string GetDateTimeFromServer()
        {
            // Asks for the SERVERDATETIME service property. The reply text comes back unparsed, or
            // empty when the call fails.
            return GetServiceProperty("SERVERDATETIME");
        }

        /// <summary>
        /// 取本地连接信息
        /// </summary>
        /// <returns></returns>
        public virtual int GetDbConnectionInfo()
		{
            int rc = -1;
            int num = 0;
            rc = 1;
            return rc;
        }

        /// <summary>
        /// 计算现有数据库的维护脚本
        /// </summary>
        /// <param name="ls_apptime"></param>
        /// <param name="ls_local_version"></param>
        /// <returns></returns>
        public string GetDBUpdateScript(string ls_apptime, string ls_local_version)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["apptime"] = ls_apptime;
            rq["version"] = ls_local_version;
            // Sends the application time and the local version. The script is whatever Result
            // holds, which is empty after a failed call.
            lb_return = ForestGetString("GetDBUpdateScript", rq);
            return Result;
        }

        /// <summary>
        /// 服务器端取某个目录下文件列表,可以根据过滤器，以及最后修订时间来过滤
        /// </summary>
        /// <param name="as_path">服务器端的路径</param>
        /// <returns></returns>
        public bool GetDirectoryFileList(string as_path)
        {
            // With no filter given, *.* is sent.
            return GetDirectoryFileList(as_path, "*.*");
        }

        /// <summary>
        /// 服务器端取某个目录下文件列表,可以根据过滤器，以及最后修订时间来过滤
        /// </summary>
        /// <param name="as_path">服务器端的路径</param>
        /// <param name="as_filter">过滤器</param>
        /// <returns></returns>
        public bool GetDirectoryFileList(string as_path, string as_filter)
        {
            // With no last date given, 1970-01-01 is sent.
            return GetDirectoryFileList(as_path, as_filter, "1970-01-01");
        }
        /// <summary>
        /// 服务器端取某个目录下文件列表, 并可以根据过滤器，以及最后修订时间来过滤
        /// </summary>
        /// <param name="as_path">服务器端的路径</param>
        /// <param name="as_filter">过滤器</param>
        /// <param name="as_lastdate">最后修订时间，如:2014-12-12</param>
        /// <returns></returns>
        public bool GetDirectoryFileList(string as_path, string as_filter, string as_lastdate)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["path"] = as_path;
            rq["filter"] = as_filter;
            rq["lastdate"] = as_lastdate;
            // The file list is left in Result; the return value only says whether the call
            // succeeded.
            lb_return = ForestGetString("GetDirectoryFileList", rq);
            if (!lb_return) return false;
            return true;
        }

        public virtual bool GetExcelTemplate(string as_corpid)
        {
            return GetExcelTemplate(as_corpid, "");
        }

        public bool GetExcelTemplate(string as_corpid, string as_lastdate)
        {
            return GetExcelTemplate(as_corpid, as_lastdate, "");
        }

        public bool GetExcelTemplate(string as_corpid, string as_lastdate, string as_path)
        {
            bool lb_return = false;
            return lb_return;
        }

        /// <summary>
        /// 取服务器文件到本地，filename==服务器端全文件名称
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="localfilename"></param>
        /// <returns></returns>
        public virtual bool GetFile(string filename, string localfilename)
        {
            // Uses the TEMP transfer configuration. TakeResponse, GetPackageFolder, PrintBill and
            // the insert-file builders download through this overload.
            return GetFile("TEMP", filename, localfilename);
        }
        /// <summary>
        /// 依配置取服务器端文件到本地
        /// </summary>
        /// <param name="filetype">配置名</param>
        /// <param name="filename">服务器端文件</param>
        /// <param name="localfilename">本地文件</param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public virtual bool GetFile(string filetype, string filename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            // Passes straight to ForestGetFile, where a subclass provides the transfer and reports
            // progress through the optional callback.
            return ForestGetFile(filetype, filename, localfilename, progress);
        }
        /// <summary>
        /// 取零售商品的促销政策
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSupplyRule(JsonDictionary rs)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            object[] xars=null;
            List<JsonDictionary> rsp = null;
            rq["jsstr"] = JsonHelper.to_string(rs);
            lb_return = ForestGetString("GetSupplyRule", rq);
            // Replies of 10 characters or fewer are treated as no rules and are not parsed. A
            // reply that is not an array of dictionaries makes the cast or Cast throw, and that is
            // swallowed, so the method returns null whenever it fails and callers must test for
            // null.
            if (lb_return && Result.Length>10)
            {
                try
                {
                    xars = (JsonHelper.to_object(Result)) as object[];
                    rsp = xars.Cast<JsonDictionary>().ToList();
                }
                catch
                { 
                }
            }
            return rsp;
        }
        /// <summary>
        /// 取会员卡信息
        /// </summary>
        /// <param name="obj">可以是SQL，或者是JsonDictionary参数结构</param>
        /// <returns></returns>
        public string GetHmcxInfo(object obj)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            if (obj is string)
            {
                // A string argument is sent as raw SQL in sql and a JsonDictionary as JSON in
                // parm. Any other type adds neither field, so the server receives only the base
                // fields.
                rq["sql"] = obj as string;
            }
            else if (obj is JsonDictionary)
            {
                rq["parm"] = JsonHelper.to_string(obj);
            }
            lb_return = ForestGetString("GetHmcxInfo", rq);
            if (lb_return)
                return Result;
            else
                return "";
        }
        /// <summary>
        /// 网上付款结果查询
        /// </summary>
        /// <param name="jsstr"></param>
        /// <returns></returns>
        public virtual string GetOnlinePayResult(string jsstr)
        {
            string ls_return = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["parm"] = jsstr;
            lb_return = ForestGetString("GetOnlinePayResult", rq);
            // Returns Result even when the call failed.
            return this.Result;
        }
        /// <summary>
        /// 网上提现结果查询
        /// </summary>
        /// <param name="jsstr"></param>
        /// <returns></returns>
        public string GetOnlineSupplyResult(string jsstr)
        {
            string ls_return = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["parm"] = jsstr;
            lb_return = ForestGetString("GetOnlineSupplyResult", rq);
            return this.Result;
        }
        /// <summary>
        /// 取订单明细
        /// </summary>
        /// <param name="obj">当字典型数据,程序从其中找VipCard_Sql,Order_Sql属性,Order_Sql要求，至少带Type属性</param>
        /// <returns></returns>
        public string GetOrderItems(object obj)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            if (obj is string)
            {
                // A string goes into parm verbatim and a dictionary as JSON; unlike GetHmcxInfo,
                // both forms use the parm key.
                rq["parm"] = obj as string;
            }
            else if (obj is JsonDictionary)
            {
                rq["parm"] = JsonHelper.to_string(obj);
            }
            lb_return = ForestGetString("GetOrderItems", rq);
            
            if (lb_return)
                return Result;
            else
                return "Error";
        }
        /// <summary>
        /// 取订单列表
        /// </summary>
        /// <param name="obj">当字典型数据,程序从其中找VipCard_Sql,Order_Sql属性,Order_Sql要求，至少带Type属性</param>
        /// <returns></returns>
        public string GetOrderList(object obj)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            if (obj is string)
            {
                rq["parm"] = obj as string;
            }
            else if (obj is JsonDictionary)
            {
                rq["parm"] = JsonHelper.to_string(obj);
            }
            lb_return = ForestGetString("GetOrderList", rq);
            // Returns Error on failure, the same convention as GetOrderItems.
            if (lb_return)
                return this.Result;
            else
                return "Error";
        }

        /// <summary>
        /// 取本地程序包(自动更新使用)
        /// </summary>
        /// <param name="ls_path">可以是当前目录下相对目录，但不能含有":"</param>
        /// <returns></returns>
        public bool GetPackageFolder(string ls_path)
        {
            // Names containing a backslash or a colon are refused before any request, so the
            // target is always built as ApplicationPath, a backslash, the name and .dll. Example:
            // reports gives ApplicationPath\reports.dll, with 2000-01-01 sent as the last date.
            if (ls_path.IndexOf("\\") >= 0 || ls_path.IndexOf(":") >= 0)
                return false;
            string ls_targetfile = NoName.ApplicationPath + "\\" + ls_path + ".dll";
            string ls_lastdate = "2000-01-01";
            return GetPackageFolder(NoName.ModuleFileName, ls_path, ls_lastdate, ls_targetfile);
        }

        /// <summary>
        /// 取本地程序包(自动更新使用)
        /// </summary>
        /// <param name="ls_appname"></param>
        /// <param name="ls_path"></param>
        /// <param name="ls_lastdate"></param>
        /// <param name="TargetFile"></param>
        /// <returns></returns>
        public bool GetPackageFolder(string ls_appname, string ls_path, string ls_lastdate, string TargetFile)
        {
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            rq["appname"] = ls_appname;
            rq["path"] = ls_path;
            rq["lastdate"] = ls_lastdate;

            lb_return = this.ForestGetString("GetPackageFolder", rq);

            // The server names the package file in Result; a failed call stops here, before any
            // local file is touched.
            if (!lb_return) return false;

            //取文件压缩包
            ls_path = NoName.ApplicationPath + "\\temp\\";
            // Downloading to a ticks-named temp file first means the existing target is deleted
            // only after the download has succeeded.
            string TmpFile = ls_path + DateTime.Now.Ticks.ToString() + ".tmp";
            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
            if (File.Exists(TmpFile)) File.Delete(TmpFile);

            lb_return = false;
            
            string remoteFile = Result;
            
            // An empty Result means there is nothing to download, and the method returns false.
            if (remoteFile != string.Empty)
            {
                lb_return = this.GetFile(remoteFile, TmpFile);
            
                if (lb_return)
                { 
                    if (File.Exists(remoteFile)) File.Delete(remoteFile);
                    if (File.Exists(TargetFile)) File.Delete(TargetFile);
                    // File.Move does not overwrite an existing file, which is why TargetFile is
                    // deleted first.
                    File.Move(TmpFile, TargetFile);
                }
            }

            return lb_return;
        }
        /// <summary>
        /// 调用平台接口
        /// </summary>
        /// <param name="rq">参数</param>
        /// <param name="func1">功能名(可选)</param>
        /// <returns></returns>
        public virtual string GetPlatformAPIJson(IEnumerable rq, string func1 = "")
        {
            xdicstring rqq = NewRequestDic();
            rqq["parm"] = JsonHelper.to_string(rq);
            // The Func field is added only for a non-empty function name; otherwise it is left out
            // of the request.
            if (func1 != string.Empty) rqq["Func"] = func1;
            return PostRequest("GetPlatformAPIJson", rqq);
        }
        /// <summary>
        /// 查询某个SQL所返回的记录(QueryResult)
        /// </summary>
        /// <param name="ls_sql">查询的SQL语句</param>
        public List<JsonDictionary> GetProcJson(string ls_sql)
        {
            return GetProcJson(ls_sql, string.Empty);
        }
        /// <summary>
        /// 查询某个SQL所返回的记录(QueryResult)
        /// </summary>
        /// <param name="ls_sql">查询的SQL语句</param>
        /// <param name="ls_window_name">窗口名称(可选)</param>
        public List<JsonDictionary> GetProcJson(string ls_sql, string ls_window_name)
        {
            // The window-only overload targets the current Database.
            return GetProcJson(ls_sql, ls_window_name, Database);
        }

        /// <summary>
        /// 查询某个SQL所返回的记录(QueryResult)
        /// </summary>
        /// <param name="ls_sql">查询的SQL语句</param>
        /// <param name="ls_window_name">窗口名称(可选)</param>
        /// <param name="as_database">数据库</param>
        public List<JsonDictionary> GetProcJson(string ls_sql, string ls_window_name, string as_database)
        {
            bool lb_return = false;
            string ls_response = string.Empty;
            List<JsonDictionary> lries = new List<JsonDictionary>();
            xdicstring rq = NewRequestDic();
            rq["sql"] = ls_sql;
            // A null or empty database falls back to the current Database, as in ExecuteSQL.
            rq["db"] = as_database==null || as_database.Length==0 ? this.Database : as_database;
            rq["window"] = ls_window_name;
            lb_return = ForestGetString("GetProcJson", rq);
            // A failed call throws with ErrorMessage as its message instead of returning an empty
            // list, so an empty list means the server answered with nothing.
            if (!lb_return)
                throw new Exception(this.ErrorMessage);
            ls_response = Result;
            if (ls_response != string.Empty)
            {
                // A single-object reply is wrapped into an array: {"id":1} becomes [{"id":1}] and
                // yields one row. Elements that are not dictionaries are added as null because of
                // the as cast.
                if (!ls_response.StartsWith("["))
                    ls_response = "[" + ls_response + "]";
                object[] xars = JsonHelper.to_list(ls_response);
                foreach (object tmp in xars)
                {
                    lries.Add(tmp as JsonDictionary);
                }
            }
            return lries;
        }

        /// <summary>
        /// 执行存储过程，带入结构化参数，如:客户端调用执行一个大宗价格调整过程
        /// </summary>
        /// <param name="ls_proc">存储过程名称</param>
        /// <param name="parm">参数</param>
        public List<JsonDictionary> GetProcJson(string ls_proc, JsonDictionary parm)
        {
            bool lb_return = false;
            string ls_response = string.Empty;
            List<JsonDictionary> lries = new List<JsonDictionary>();

            xdicstring rq = NewRequestDic();
            
            // Prefixes execute unless it is already there, with a case-sensitive check, and
            // appends a space: p_price becomes "execute p_price ".
            if (!ls_proc.StartsWith("execute "))
                rq["sql"] = "execute " + ls_proc + " ";
            else
                rq["sql"] = ls_proc + " ";
            // parm must not be null, since querytype is read from it before the request; the whole
            // dictionary is also sent as JSON in parm.
            rq["querytype"] = parm.GetString("querytype");
            rq["ParmType"] = "none";
            rq["parm"] = JsonHelper.to_string(parm);
            lb_return = ForestGetString("GetProcJson", rq);
            if (!lb_return)
                throw new Exception(this.ErrorMessage);
            ls_response = Result;
            if (ls_response != string.Empty)
            {
                if (!ls_response.StartsWith("["))
                    ls_response = "[" + ls_response + "]";
                object[] xars = JsonHelper.to_list(ls_response);
                foreach (object tmp in xars)
                {
                    lries.Add(tmp as JsonDictionary);
                }
            }
            return lries;
        }
        /// <summary>
        /// 运行存储过程,返回长整数或者字符串型数据
        /// </summary>
        /// <param name="ls_sql">SQL语句</param>
        /// <returns></returns>
        public string GetProcResult(string ls_sql)
        {
            // Shorter overloads use the current Database and an empty window name.
            return GetProcResult(ls_sql, Database, "");
        }
        /// <summary>
        /// 运行存储过程,返回长整数或者字符串型数据
        /// </summary>
        /// <param name="ls_sql">SQL语句</param>
        /// <param name="as_database">数据库</param>
        /// <returns></returns>
        public string GetProcResult(string ls_sql, string as_database)
        {
            return GetProcResult(ls_sql, as_database, "");
        }

        /// <summary>
        /// 运行存储过程,返回长整数或者字符串型数据
        /// </summary>
        /// <param name="ls_sql">SQL语句</param>
        /// <param name="as_database">数据库</param>
        /// <param name="as_window">窗口名称</param>
        /// <returns></returns>
        public string GetProcResult(string ls_sql, string as_database, string as_window)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["sql"] = ls_sql;
            rq["db"] = as_database==null || as_database.Length==0 ? this.Database : as_database;
            rq["window"] = as_window;
            lb_return = ForestGetString("GetProcResult", rq);
            // Returns Result regardless of success; it is empty after a failed call in the base
            // transport.
            return Result;
        }

        /// <summary>
        /// 运行存储过程，带入结构化参数，如:客户端调用执行一个大宗价格调整过程
        /// </summary>
        /// <param name="ls_proc">存储过程名称</param>
        /// <param name="parm">参数</param>
        public string GetProcResult(string ls_proc, JsonDictionary parm)
        {
            bool lb_return = false;

            xdicstring rq = this.NewRequestDic();
            // Always adds the execute prefix and marks the parameters as JSON through parmType;
            // unlike the SQL overload, a failed call throws with ErrorMessage.
            rq["sql"] = "execute " + ls_proc + " ";
            rq["parmType"] = "json";
            rq["parm"] = JsonHelper.to_string(parm);
            lb_return = ForestGetString("GetProcResult", rq);
            if (!lb_return)
                throw new Exception(this.ErrorMessage);
            return Result;
        }
        /// <summary>
        /// 查询订单记录
        /// </summary>
        /// <param name="rq"></param>
        /// <returns></returns>
        public string GetQueryResult(JsonDictionary rq)
        {
            bool lb_return = false;
            xdicstring rqq = NewRequestDic();
            rqq["data"] = JsonHelper.to_string(rq);
            lb_return = ForestGetString("GetQueryResult", rqq);
            // The query dictionary travels as JSON in data, and Result is returned even on
            // failure.
            return Result;
        }
        /// <summary>
        /// 取小票记录列表
        /// </summary>
        /// <param name="obj">当字典型数据,程序从其中找VipCard_Sql,Order_Sql属性,Order_Sql要求，可以是JsonDictionary，param是一条完整的SQL语句</param>
        /// <returns></returns>
        public string GetReceiptList(object obj)
        {
            bool lb_return = false;
            xdicstring rq = this.NewRequestDic();
            if (obj is string)
            {
                rq["parm"] = obj as string;
            }
            else if (obj is JsonDictionary)
            {
                rq["parm"] = JsonHelper.to_string(obj);
            }
            // A string goes into parm verbatim and a dictionary as JSON; failure yields Error.
            lb_return = ForestGetString("GetReceiptList", rq);

            if (lb_return)
                return Result;
            else
                return "Error";
        }

        /// <summary>
        /// 得到本地MAC
        /// </summary>
        /// <returns></returns>
        public string GetRequestMac()
        {
            // Goes through PostToServer with no payload, so the POST body is empty and failure
            // yields the string Error.
            return PostToServer("GetRequestMac", null);
        }
        /// <summary>
        /// 客户端取服务器文件型窗口对象
        /// </summary>
        /// <param name="as_Library"></param>
        /// <param name="as_dwname"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public string GetRetrieveFile(string as_window_name, string as_Library,
													string as_dwname,string as_database,
													string as_parm)
        {
            return GetRetrieveFile(as_window_name, as_Library, as_dwname, as_database, as_parm, "");
        }
        /// <summary>
        /// 客户端取服务器文件型窗口对象
        /// </summary>
        /// <param name="as_Library"></param>
        /// <param name="as_dwname"></param>
        /// <param name="as_parm"></param>
        /// <param name="as_target_file"></param>
        /// <returns></returns>
        public string GetRetrieveFile(string as_window_name, string as_Library,
													string as_dwname,string as_database,
													string as_parm, string as_target_file = "")
        {
            bool lb_return = false;
            return as_target_file;
        }
        /// <summary>
        /// 客户端取服务器文件型窗口对象
        /// </summary>
        /// <param name="as_window_name"></param>
        /// <param name="as_Library"></param>
        /// <param name="as_dwname"></param>
        /// <param name="as_database"></param>
        /// <param name="rq"></param>
        /// <returns></returns>
        public string GetRetrieveFile(string as_window_name, string as_Library,
													string as_dwname,string as_database,
													JsonDictionary rq)
        {
            string ls_return = string.Empty;
            return ls_return;
        }
        /// <summary>
        /// 继续挑菜
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual string GetSendapplyInfo(JsonDictionary js)
        {
            bool lb_return = false;
            xdicstring rq = this.NewRequestDic();
            rq["data"] = JsonHelper.to_string(js);
            // The dictionary travels as JSON in data, and Result is returned regardless of
            // success.
            lb_return = ForestGetString("GetSendapplyInfo", rq);
            return Result;
        }


        /// <summary>
        /// 取服务器端的单据的单号
        /// </summary>
        /// <param name="ls_Corpid"></param>
        /// <param name="ls_bill_code"></param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code)
        { 
            // Shorter overloads supply an empty title, a length of 0 and the current Database.
            return GetServerBillid(ls_Corpid, ls_bill_code, "", 0, Database);
        }
        /// <summary>
        /// 取服务器端的单据的单号
        /// </summary>
        /// <param name="ls_Corpid"></param>
        /// <param name="ls_bill_code"></param>
        /// <param name="ls_code_title"></param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title)
		{
			return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, 0, Database);
		}
        /// <summary>
        /// 取服务器端的单据的单号
        /// </summary>
        /// <param name="ls_Corpid"></param>
        /// <param name="ls_bill_code"></param>
        /// <param name="ls_code_title"></param>
        /// <param name="li_bill_len"></param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len)
        { 
            return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, li_bill_len, Database);
        }
        /// <summary>
        /// 取服务器端的单据的单号
        /// </summary>
        /// <param name="ls_Corpid"></param>
        /// <param name="ls_bill_code"></param>
        /// <param name="ls_code_title"></param>
        /// <param name="li_bill_len"></param>
        /// <param name="as_database"></param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len, string as_database)
        {
            string ls_return = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["corpid"] = ls_Corpid;
            rq["bill_code"] = ls_bill_code;
            rq["bill_title"] = ls_code_title;
            // The numeric length is sent as text, since every field in the request dictionary is a
            // string.
            rq["bill_len"] = li_bill_len.ToString();
            // This overload sends as_database as given, without the empty-to-Database fallback
            // that ExecuteSQL applies.
            rq["db"] = as_database;
            lb_return = ForestGetString("GetServerBillid", rq);
            if (lb_return) return Result;
            return string.Empty;
        }
        /// <summary>
        /// 取服务器端文件的大小,最后更新时间,MD5值
        /// </summary>
        /// <param name="filetype">配置名</param>
        /// <param name="RemoteFile">服务器文件名</param>
        /// <param name="as_item">要取信息项目，可以SIZE,MODTIME,MD5</param>
        /// <returns></returns>
        public string GetServerFileInfo(string filetype, string RemoteFile, string as_item)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            
            rq["filetype"] = filetype;//暂时未用
            rq["RemoteFile"] = RemoteFile;
            rq["item"] = as_item;

            lb_return = ForestGetString("GetServerFileInfo", rq);
            // Returns null on failure, unlike the sibling getters that return an empty string, so
            // callers must test for null.
            if (!lb_return) return null;
            return Result;
        }

        /// <summary>
        /// 取服务器正在运行中的服务
        /// </summary>
        /// <returns></returns>
        public List<JsonDictionary> GetServiceList()
        {
            string ls_response = string.Empty;
            List<JsonDictionary> list = null;

            xdicstring rq = NewRequestDic();

            ls_response = PostRequest("GetServiceList", rq);

            // The reply must be a JSON array. If the reply is not an array, including the empty
            // text of a failed call, the as cast can leave rows null and Cast then throws
            // ArgumentNullException; an element that is not a dictionary throws
            // InvalidCastException.
            object[] rows = JsonHelper.to_object(ls_response) as object[];

            list = rows.Cast<JsonDictionary>().ToList();

            return list;
        }
        /// <summary>
        /// 从服务端去系统参数.
        /// </summary>
        /// <returns>返回字符串</returns>
        public virtual string GetServiceProperty(string as_item)
        {
            // An empty key is sent when none is given.
            return GetServiceProperty(as_item, "");
        }
        /// <summary>
        /// 从服务端去系统参数.
        /// </summary>
        /// <returns>返回字符串</returns>
        public virtual string GetServiceProperty(string as_item, string as_key)
        {
            string ls_return = string.Empty;
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            rq["item"] = as_item;
            rq["key"] = as_key;

            lb_return = ForestGetString("GetServiceProperty", rq);
            if (lb_return) 
            {
                return Result;
            }
            return string.Empty;
        }
        /// <summary>
        /// 执行操作
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public string GetServiceResult(JsonDictionary dic)
        {
            string ls_return = string.Empty;
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            // Overwrites the Database field that NewRequestDic filled from the connection with the
            // dictionary's own Database entry, and the full dictionary also goes as JSON in parm.
            rq["Database"] = dic.GetString("Database");
            rq["parm"] = JsonHelper.to_string(dic);

            lb_return = ForestGetString("GetServiceResult", rq);
            if (lb_return) return Result;
            return string.Empty;
        }

        /// <summary>
        /// 根据不同设备，确定是否到账
        /// </summary>
        /// <returns> OK:已经到账,BAD:应该到账，但是设备未返回</returns>
        /// <remarks> </remarks>
        public string GetServiceStatus(params object[] args)
        {
            xdicstring rq = NewRequestDic();

            // Sends only the base fields; the reply comes back as text, empty on failure.
            return PostRequest("GetServiceStatus", rq);
        }
        /// <summary>
        /// 客户端取自升级包
        /// </summary>
        /// <param name="ls_appname">程式名(.exe)</param>
        /// <param name="TargetFile">目标文件名</param>
        /// <returns></returns>
        public bool GetSetupPackage(string ls_appname, string TargetFile)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            string ls_program = string.Empty;
            bool lb_done = false;

            return lb_done;
        }
        /// <summary>
        /// 获取在服务器端的变化了的资料包
        /// </summary>
        /// <param name="ShopCode"></param>
        /// <param name="ls_lastdate"></param>
        /// <param name="TmpFile"></param>
        /// <returns></returns>
        public virtual bool GetSmartDataChange(string ShopCode, string ls_lastdate, string TmpFile)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["ShopCode"] = ShopCode;
            rq["lastdate"] = ls_lastdate;
            lb_return = ForestGetString("GetSmartDataChange", rq);
            if (!lb_return) return false;
            string localfile = Result;
            // Result names a server-side file, which is fetched with the TEMP configuration into
            // TmpFile; the return value is the result of that download.
            return GetFile("TEMP", localfile, TmpFile);
        }
        /// <summary>
        /// 取特别会员服务
        /// </summary>
        /// <param name="as_param"></param>
        /// <returns>根据服务返回不同结果</returns>
        public string GetSpecsVipInfo(string as_param)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["param"] = as_param;

            // The parameter text is sent as it is, and Result is returned even after a failure.
            lb_return = ForestGetString("GetSpecsVipInfo", rq);
            return Result;
        }

        /// <summary>
        /// 取SQL查询，返回一个列表，以行(List中是JsonDictionary) + 关键字 + 数值构成
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSQLJSon(string sql, params object[] args)
        {
            string ls_response = string.Empty;
            List<JsonDictionary> list = null;

            xdicstring rq = NewRequestDic();
            rq["sql"] = sql;
            // ReturnType is taken from the second extra argument when at least two are given; it
            // is null when that argument is not a string, and empty when fewer are given.
            rq["ReturnType"] = args.Length >= 2 ? args[1] as string : "";

            ls_response = PostRequest("GetSQLJSon", rq);

            // Parsing follows the same rules as GetServiceList, so a failed call or a non-array
            // reply throws here.
            object[] rows = JsonHelper.to_object(ls_response) as object[];

            list = rows.Cast<JsonDictionary>().ToList();

            return list;
        }

        /// <summary>
        /// 根据SQL查询大量数据, 将记录集周期性写入临时文件,S到50W记录
        ///如:客户端需要处理1000万*10元素以上的数据，需要分批查询，每批写到临时文件
        /// 每100万记录写一个文件，如果客户端内存判断<=1G，则写20万条记录
        /// </summary>
        /// <param name="as_sql"></param>
        /// <returns></returns>
        public List<string> GetSQLJSonFile(string as_sql)
        {
            // Defaults to no configuration and the JSon return type.
            return GetSQLJSonFile(as_sql, null, "JSon");
        }

        /// <summary>
        /// 根据SQL查询大量数据, 将记录集周期性写入临时文件,S到50W记录
        ///如:客户端需要处理1000万*10元素以上的数据，需要分批查询，每批写到临时文件
        /// 每100万记录写一个文件，如果客户端内存判断<=1G，则写20万条记录
        /// </summary>
        /// <param name="as_sql"></param>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public List<string> GetSQLJSonFile(string as_sql, object cfg)
        {
            return GetSQLJSonFile(as_sql, cfg, "JSon");
        }
        /// <summary>
        /// 根据SQL查询大量数据, 将记录集周期性写入临时文件,S到50W记录
        ///如:客户端需要处理1000万*10元素以上的数据，需要分批查询，每批写到临时文件
        /// 每100万记录写一个文件，如果客户端内存判断<=1G，则写20万条记录
        /// </summary>
        /// <param name="as_sql"></param>
        /// <param name="retType"></param>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public List<string> GetSQLJSonFile(string as_sql, object cfg, string retType) 
        {
            // Uses the current Database, no window and no quick flag.
            return GetSQLJSonFile(as_sql, Database, "", "", retType);
        }
        /// <summary>
        /// 根据SQL查询大量数据, 将记录集周期性写入临时文件,S到50W记录
        ///如:客户端需要处理1000万*10元素以上的数据，需要分批查询，每批写到临时文件
        /// 每100万记录写一个文件，如果客户端内存判断<=1G，则写20万条记录
        /// </summary>
        /// <param name="as_sql"></param>
        /// <param name="as_database"></param>
        /// <param name="as_window_name"></param>
        /// <param name="as_quick"></param>
        /// <param name="retType"></param>
        /// <returns></returns>
        public List<string> GetSQLJSonFile(string as_sql, string as_database,
                                                                string as_window_name,
                                                                string as_quick, string retType)
        {
            bool lb_return = false;

            int li_startrow = 0;
            // Each page holds 2000 rows, and li_startrow advances by this amount per request.
            int li_pagerows = 2000;
            int li_pos = 0;
            // li_forever controls the loop: it counts paged requests and is set to -1 to stop.
            int li_forever = 0;

            int li_cn = 0;

            string ls_nl = string.Empty;
            string ls_tl = string.Empty;
            string ls_table = string.Empty;
            string ls_temp = string.Empty;

            xdicstring rq = NewRequestDic();



            rq["sql"] = as_sql;
            rq["db"] = as_database == null || as_database.Length == 0 ? this.Database : as_database;
            rq["window"] = as_window_name;
            rq["quick"] = as_quick;
            rq["ReturnType"] = retType;

            List<string> list = new List<string>();

            // The temp name combines the table name that base_function.gf_get_sqltable takes from
            // the SQL with the current ticks, and each page file adds a five-digit counter.
            // Example: table t gives temp\t_ plus the ticks, followed by .00001, .00002 and so on.
            ls_table = base_function.gf_get_sqltable(as_sql);
            ls_temp = NoName.ApplicationPath + "\\temp\\" + ls_table + "_" + DateTime.Now.Ticks.ToString();//暂时存储文件

            while (li_forever >= 0)
            {
                // A statement with its own limit in its last 15 characters is sent once, without
                // paging. When no limit is found, IndexOf returns -1, which also passes this test
                // for statements of 14 characters or fewer, so those are sent once as well.
                li_pos = as_sql.ToLower().IndexOf(" limit ");
                if (li_pos >= as_sql.Length - 15)
                {//语句末尾已带limit, 不再分页
                    li_forever = -1; //退出条件
                }
                else
                {
                    //不带limit, 追加分页条件
                    li_pos = as_sql.LastIndexOf(";");
                    // A semicolon in the last four characters is cut off before the limit is
                    // appended. Example: "select * from t;" has its semicolon at index 15 of 16,
                    // so the first page sends "select * from t limit 0,2000 " and the next one
                    // "limit 2000,2000".
                    if (li_pos >= as_sql.Length - 4)
                    {//末尾存在";"
                        // Each page is rebuilt from the original as_sql, so limit clauses never
                        // pile up across iterations.
                        rq["sql"] = as_sql.Substring(0, li_pos) + string.Format(" limit {0},{1} ", li_startrow, li_pagerows);
                    }
                    else
                    { 
                        rq["sql"] = as_sql + string.Format(" limit {0},{1} ", li_startrow, li_pagerows);
                    }
                    li_startrow += li_pagerows;
                    li_forever++;
                }
                li_cn++;
                // Each page goes to the GetSQLJSon server function, the same one the GetSQLJSon
                // method calls.
                lb_return = ForestGetString("GetSQLJSon",rq);
                ls_nl = Result;
                if (lb_return)
                {
                    if (ls_nl != string.Empty)
                    {
                        ls_tl = ls_temp+ "." + li_cn.ToString().PadLeft(5, '0');
                        // WriteAllText needs the temp directory to exist, and this method does not
                        // create it.
                        System.IO.File.WriteAllText(ls_tl, ls_nl);
                        list.Add(ls_tl);
                    }
                }
                // Paging stops at the first failed or empty page, and files already written stay
                // in the list, so a failure part-way through returns a partial set. In a complete
                // run, the last request is the one that comes back empty.
                if (!lb_return || ls_nl == string.Empty)
                    li_forever = -1;
            }
            return list;
        }

        /// <summary>
        /// 取SQL查询第一个字段的值
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public string GetSQLResult(string sql, params object[] args)
        {
            xdicstring rq = NewRequestDic();
            rq["sql"] = sql;

            // Posts the SQL text to GetSQLResult and returns the reply unparsed, or an empty
            // string on failure.
            return PostRequest("GetSQLResult", rq);
        }
        /// <summary>
        /// 根据SQL查询，返回面向列表格方式的字符串
        /// </summary>
        /// <param name="as_sql"></param>
        /// <returns></returns>
        public virtual string GetSQLString(string as_sql)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["sql"] = as_sql;
            lb_return = ForestGetString("GetSQLString", rq);
            // Returns an empty string on failure, the same convention as PostRequest.
            return lb_return ? this.Result : string.Empty;
        }
        /// <summary>
        /// 查询SQL，返回一个列表
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSQLTable(string ls_sql)
		{
			return GetSQLTable(ls_sql, Database, "");
		}
        /// <summary>
        /// 查询SQL，返回一个列表
        /// </summary>
        /// <param name="as_sql"></param>
        /// <param name="as_database"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSQLTable(string as_sql, string as_database)
        {
            return GetSQLTable(as_sql, as_database, string.Empty);
        }
        /// <summary>
        /// 查询SQL，返回一个列表
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="ls_database"></param>
        /// <param name="ls_window_name"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSQLTable(string ls_sql, string ls_database, string ls_window_name)
		{
			// An empty quick-search text is sent in parm by the shorter overloads.
			return GetSQLTable(ls_sql, ls_database, ls_window_name, string.Empty);
		}
        /// <summary>
        /// 查询SQL，返回一个列表
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="ls_database"></param>
        /// <param name="ls_window_name"></param>
        /// <param name="ls_QuickSearch"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSQLTable(string ls_sql, string ls_database,
                                                string ls_window_name,
                                                string ls_QuickSearch)
        {
            List<JsonDictionary> rries = null;
            string ls_response = string.Empty;
            bool lb_return = false;
            xdicstring rqq = NewRequestDic();
            rqq["sql"] = ls_sql;
            rqq["db"] = ls_database;
            rqq["window"] = ls_window_name;
            rqq["parm"] = ls_QuickSearch;
            
            lb_return = ForestGetString("GetSQLTable", rqq);

            if (lb_return)
            {
                using (System.IO.StringReader sr = new System.IO.StringReader(Result))
                {
                }
                return rries;
            }
            return rries;
        }

        /// <summary>
        /// 查询SQL，返回第一条记录第一个字段值
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public string GetString(string sql, params object[] args)
        {
            xdicstring rq = NewRequestDic();
            rq["sql"] = sql;

            // The first value of the first row comes back as plain text, or an empty string on
            // failure; Exists relies on this to test for records.
            return PostRequest("GetString", rq);
        }

        public virtual object GetSystemProperty(string as_corpid, string as_item)
        {
            string ls_return = string.Empty;
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            rq["item"] = as_item;
            rq["corpid"] = as_corpid;

            lb_return = ForestGetString("GetSystemProperty", rq);
            
            if (lb_return)
            { 
                // Returns a parsed object when the call succeeded with a non-empty reply, and
                // otherwise the raw Result string, so callers receive either a parsed value or a
                // string.
                if (Result!=string.Empty)
                { 
                    return JsonHelper.to_object(Result);
                }
            }
            return Result;
        }

        /// <summary>
        /// 取连接的数据库中一个指定表的创建语法
        /// </summary>
        /// <param name="as_tbname"></param>
        /// <returns></returns>
        public string GetTableColumns(string as_tbname)
        {
            return GetTableColumns(Database, as_tbname, "");
        }
        /// <summary>
        /// 取连接的数据库中一个指定表由指定字段构成的表的创建语法
        /// </summary>
        /// <param name="as_tbname"></param>
        /// <param name="as_without"></param>
        /// <returns></returns>
        public string GetTableColumns(string as_tbname, string as_without)
        {
            // Uses the current Database; the single-argument overload also passes an empty
            // exclusion list.
            return GetTableColumns(Database, as_tbname, as_without);
        }
        /// <summary>
        /// 取指定数据库中一个指定表由指定字段构成的表的创建语法
        /// </summary>
        /// <param name="as_dbname"></param>
        /// <param name="as_tbname"></param>
        /// <param name="as_without"></param>
        /// <returns></returns>
        public string GetTableColumns(string as_dbname, string as_tbname, string as_without)
        {
            string ls_sql = string.Empty;
            string ls_response = string.Empty;
            // Wrapping the exclusion list in commas lets the SQL match whole names: "b,c" becomes
            // ",b,c,", so a column named c is dropped because ",b,c," is like "%,c,%", while a
            // column named bc is kept.
            as_without = "," + as_without + ",";
            // Reads information_schema.columns; all three values are passed through EscapeSqlText
            // before they go inside quotes.
            ls_sql = string.Format(@"select column_name as name from information_schema.columns
				where table_schema='{0}' and table_name='{1}' and '{2}' not like concat('%,',rtrim(column_name),',%');",
                                                    EscapeSqlText(as_dbname), EscapeSqlText(as_tbname), EscapeSqlText(as_without));
            // One column name per line becomes a comma list, repeated commas are collapsed and one
            // trailing comma is removed. Example: "id\r\nname\r\n" becomes "id,name". A failed
            // query yields an empty string.
            ls_response = GetSQLResult(ls_sql).Replace("\r\n", ",").Replace("\n", ",");
            while (ls_response.IndexOf(",,") >= 0)
            {
                ls_response = ls_response.Replace(",,", ",");
            }
            if (ls_response.EndsWith(","))
                ls_response = ls_response.Substring(0, ls_response.Length - 1);
            return ls_response;
        }
        /// <summary>
        /// 转义SQL字符串常量中的特殊字符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlText(string value)
        {
            // Doubles single quotes and backslashes so the value stays inside a quoted SQL
            // literal: it's becomes it''s, and null becomes an empty string.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }
        /// <summary>
        /// 取数据库中当前表的描述语法,Mysql环境中，保留了原本的注释
        /// </summary>
        /// <param name="as_tbname"></param>
        /// <returns></returns>
        public string GetTableSyntax(string as_tbname)
        {
            return GetTableSyntax(Database, as_tbname);
        }
        /// <summary>
        /// 取数据库中指的单表的的描述语法，保留注释
        /// </summary>
        /// <param name="as_database"></param>
        /// <param name="as_tbname"></param>
        /// <returns></returns>
        public string GetTableSyntax(string as_database, string as_tbname)
        {
            string ls_sql = string.Empty;
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            // The server expects the keys DB and TNAME; the method returns an empty string on
            // failure.
            rq["DB"] = as_database;
            rq["TNAME"] = as_tbname;


            lb_return = ForestGetString("GetTableSyntax", rq);
            if (lb_return) return Result;
            return string.Empty;
        }
        /// <summary>
        /// 客户端取自动更新包
        /// </summary>
        /// <returns></returns>
        public virtual bool GetUpdatePackage()
        {
            // The default program is the module name plus .exe, under ApplicationPath.
            return GetUpdatePackage(Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".exe"));
        }
        /// <summary>
        ///  客户端取自动更新包
        /// </summary>
        /// <param name="ls_Program_File"></param>
        /// <returns></returns>
        public virtual bool GetUpdatePackage(string ls_Program_File)
        {
            FileInfo fi = new FileInfo(ls_Program_File);
            // The package is saved beside the program in an Update folder and named after the
            // program without .exe: C:\App\pos.exe gives C:\App\Update\pos.zip. Only the exact
            // casings .exe and .EXE are stripped.
            string TmpFile = Path.Combine(fi.DirectoryName ?? "", "Update", fi.Name.Replace(".exe", "").Replace(".EXE", "") + ".zip");
            return GetUpdatePackage(ls_Program_File, TmpFile);
        }
        /// <summary>
        /// 客户端取自动更新包
        /// </summary>
        /// <param name="ls_Program_File"></param>
        /// <param name="ls_SaveFile"></param>
        /// <returns></returns>
        public virtual bool GetUpdatePackage(string ls_Program_File, string ls_SaveFile)
        {
            FileInfo fi = null;
            // The modification time sent to the server comes from the saved package when it
            // exists, otherwise from the program file, formatted as yyyy-MM-dd HH:mm:ss. This
            // overload always sends 0.0 as the local version.
            if (File.Exists(ls_SaveFile))
            { 
                fi = new FileInfo(ls_SaveFile);
            }
            else
            {
                fi = new FileInfo(ls_Program_File);
            }
            return GetUpdatePackage(ls_Program_File, ls_SaveFile, "0.0", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        /// <summary>
        /// 客户端取自动更新包
        /// </summary>
        /// <param name="ls_Program_File"></param>
        /// <param name="TargetFile"></param>
        /// <param name="LocalVersion"></param>
        /// <param name="LocalModitime"></param>
        /// <returns></returns>
        public virtual bool GetUpdatePackage(string ls_Program_File, string TargetFile, string LocalVersion, string LocalModitime)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            string md5 = string.Empty;
            string ls_temp = string.Empty;
            bool lb_getfile = false;

            FileInfo fi = new FileInfo(ls_Program_File);
            // The program path is reduced to its bare file name, so the File.Exists check and the
            // MD5 below look in the current working directory. If the file is not there or hashing
            // fails, an empty MD5 is sent.
            if (fi.Name!=ls_Program_File)
                ls_Program_File = fi.Name;
            if (File.Exists(ls_Program_File))
            { 
                try
                {
                    md5 = ApiHelper.md5_file(ls_Program_File);
                }
                catch
                { 
                }
            }
            fi = new FileInfo(TargetFile);
            
            // Creates the target directory up front so that the move at the end can succeed.
            if (!Directory.Exists(fi.DirectoryName)) Directory.CreateDirectory(fi.DirectoryName);

            rq["CORPID"] = corpid;
            rq["AppName"] = NoName.ModuleFileName;
            rq["Workstation"] = ApiHelper.host_name;
            rq["Program"] = ls_Program_File;
            rq["LocalVersion"] = LocalVersion;
            rq["LocalModitime"] = LocalModitime;
            rq["MD5"] = md5;

            try
            { 
                // The MAC address is optional; if reading it fails, the field is left out.
                rq["Mac"] = ApiHelper.mac_addr;
            }
            catch
            { 
            }

            lb_return = ForestGetString("GetUpdatePackage", rq);
            if (!lb_return) return false;
            // An empty Result means there is no package for this program, and nothing is
            // downloaded.
            if (Result == string.Empty) return false;

            //下载文件
            string TmpFile1 = TargetFile + "." + DateTime.Now.Ticks.ToString();
            if (File.Exists(TmpFile1)) File.Delete(TmpFile1);
            string ls_f = Result;
            try
            {
                // The reply is either a JSON object whose FileName names the package or a bare
                // server file name; if parsing fails, the raw text is kept.
                if (ls_f.IndexOf("{")>=0)
                {
                    var xx = JsonHelper.to_object(ls_f) as JsonDictionary;
                    if (xx != null)
                        ls_f = ForestJson.GetItem(xx, "FileName");
                }
            }
            catch
            { 
            }
            // Downloads to TargetFile plus a ticks suffix, so a failed download leaves the
            // previous package in place.
            lb_getfile = this.GetFile(ls_f, TmpFile1);
            if (lb_getfile)
            {
                // 下载了更新包, 替换原文件
                try
                {
                    // Deletes the old target and moves the new file in. File.Move throws if the
                    // destination still exists, and any error here is logged and reported as
                    // false.
                    if (File.Exists(TargetFile) && File.Exists(TmpFile1))
                        File.Delete(TargetFile);
                    if (!File.Exists(TargetFile))
                        File.Move(TmpFile1, TargetFile);
                }
                catch (Exception err)
                {
                    ErrorLog.save(err);
                    return false;
                }
            }
            return lb_getfile;
        }
        /// <summary>
        /// 获取会员卡可办理类型
        /// </summary>
        /// <param name="js">会员卡编码数组等</param>
        /// <returns>会员卡办理情况数组</returns>
        public virtual string GetVipCardsList(JsonDictionary js)
        {
            bool lb_return = false;
            xdicstring rq = this.NewRequestDic();
            rq["data"] = JsonHelper.to_string(js);
            lb_return = ForestGetString("GetVipCardsList", rq);
            // The card codes travel as JSON in data, and Result is returned even on failure.
            return this.Result;
        }
        /// <summary>
        /// 取会员订单明细
        /// </summary>
        /// <param name="obj">可以是SQL，或者是JsonDictionary参数结构</param>
        /// <returns></returns>
        public string GetVipOrderInfo(object obj)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            if (obj is string)
            {
                rq["parm"] = obj as string;
            }
            else if (obj is JsonDictionary)
            {
                rq["parm"] = JsonHelper.to_string(obj);
            }
            lb_return = ForestGetString("GetVipOrderInfo", rq);
            // A string goes into parm verbatim and a dictionary as JSON; failure yields Error.
            if (lb_return)
                return this.Result;
            else
                return "Error";
        }


        /// <summary>
        /// 钱包的不同动作的执行
        /// </summary>
        /// <returns></returns>
        /// <remarks></remarks>
        public virtual string GetWalletInterface(JsonDictionary rs)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            foreach(var kv in rs)
            {
                // Only scalar values become fields: numbers, booleans, strings and DateTime are
                // turned into text by ToString with the current culture, while nulls, nested
                // dictionaries and lists are dropped. A key named ApplicationKey or Database
                // replaces the value that NewRequestDic put there.
                if (kv.Value is ValueType || kv.Value is string || kv.Value is DateTime)
                    rq[kv.Key] = kv.Value.ToString(); 
            }

            lb_return = ForestGetString("GetWalletInterface", rq);
            if (lb_return)
                return Result;
            else
                return "Error";
        }



        /// <summary>
        /// 手机程序的通讯
        /// </summary>
        /// <returns></returns>
        /// <remarks></remarks>
        public virtual string MobileRequest(JsonDictionary rq)
        {
            xdicstring rqq = NewRequestDic();
            rqq["parm"] = JsonHelper.to_string(rq);
            // The dictionary travels as JSON in parm, and the reply is returned, or an empty
            // string on failure.
            return PostRequest("MobileRequest", rqq);
        }
        
        /// <summary>
        /// 建立以请求为目的的字段字典
        /// </summary>
        /// <returns></returns>
        /// <remarks></remarks>
        public virtual xdicstring NewRequestDic()
        {
            xdicstring dic = new xdicstring();
            // Every request starts with these two fields; because this method is virtual, a
            // subclass can add fields shared by all calls in one place. Methods that also send a
            // db field leave this Database field at the connection's value.
            dic["ApplicationKey"] = ApplicationKey;
            dic["Database"] = Database;
            return dic;
        }

        /// <summary>
        /// 报告错误
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnError(System.EventArgs e)
        {
        }
		/// <summary>
		/// 网上付款
		/// </summary>
		/// <param name="jsstr"></param>
		/// <returns></returns>
		public virtual string OnlinePay(string jsstr) 
		{ 
			string ls_return = string.Empty;
			bool lb_return = false;
			xdicstring rq = NewRequestDic();
			rq["parm"] = jsstr;
			// Failure is reported by the literal string Error.
			lb_return = ForestGetString("OnlinePay", rq);
			if (lb_return)
			    return this.Result;
		    else
                return "Error";
		}
        /// <summary>
        /// 发送网上付款结果确认
        /// </summary>
        /// <param name="jsstr"></param>
        /// <returns></returns>
        public virtual string OnlinePayCancel(string jsstr)
        {
            string ls_return = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["parm"] = jsstr;
            // Uses the same Error convention as OnlinePay.
            lb_return = ForestGetString("OnlinePayCancel", rq);
            if (lb_return)
                return this.Result;
            else
                return "Error";
        }
        /// <summary>
        /// 网上提现确定-注意权限验证
        /// </summary>
        /// <param name="jsstr"></param>
        /// <returns></returns>
        public string OnlineSupply(string jsstr)
        {
            string ls_return = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["parm"] = jsstr;
            lb_return = ForestGetString("OnlineSupply", rq);
            // On failure this returns ErrorMessage itself instead of Error, so callers cannot
            // separate a failure from a reply by a fixed marker.
            if (!lb_return)
                return this.ErrorMessage;
            else
                return this.Result;
        }
        /// <summary>
        /// 以特殊格式发送数据，如:银行直连，第三方支付平台...
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual string PostToServer(string Func, object data)
        {
            string targetUrl = string.Empty;
            string ls_response = string.Empty;
            string parms = string.Empty;
            string ls_msg = string.Empty;
            ls_msg = NoName.ModuleFileName;
            try
            {
                // A GET is sent first, and a reply shorter than 10 characters is treated as an
                // unreachable service before any payload is sent.
                ls_response = n_httpobject.GetWebMethodResult(targetUrl, "GET", null, null);
                if (ls_response.Length < 10)
                {
                    this.ErrorMessage = "服务无法连接,请检查网络连接及配置";
                    return "Error";
                }
                // The payload is encoded by type: a string is sent as it is, a JsonDictionary as
                // JSON, and an xdicstring as url-encoded key=value pairs each followed by &, so
                // a=1 and b=2 give a=1&b=2&. Other types, including null, send an empty body.
                if (data is string)
                {
                    parms = data as string;
                }
                else if (data is JsonDictionary)
                {
                    parms = JsonHelper.to_string(data);
                }
                else if (data is xdicstring)
                {
                    parms = string.Empty;
                    foreach (KeyValuePair<string,string> kv in data as xdicstring)
                    {
                        parms += n_httpobject.urlencode(kv.Key) + "=" + n_httpobject.urlencode(kv.Value) + "&";
                    }
                }
                ls_response = n_httpobject.GetWebMethodResult(targetUrl, "POST", null, parms);
                // A reply that mentions OnPostToServer.cs after its first character is taken as a
                // server error trace; if it has at least three lines, its second line becomes
                // ErrorMessage.
                if (ls_response.IndexOf("OnPostToServer.cs") > 0)
                {
                    string[] lines = ls_response.Split('\n');
                    if (lines.Length >= 3)
                        this.ErrorMessage = lines[1];
                    return "Error";
                }
                // Success stores the reply in Result as well as returning it; every failure path
                // returns Error and leaves Result unchanged.
                Result = ls_response;
            }
            catch (Exception ex)
            {
                // Any exception, from the GET or from the POST, becomes ErrorMessage and the Error
                // marker instead of propagating.
                this.ErrorMessage = ex.Message;
                return "Error";
            }
            return ls_response;
        }

        /// <summary>
        /// 打印指定单据
        /// </summary>
        /// <param name="ls_window_name"></param>
        /// <param name="ls_tbname"></param>
        /// <param name="ls_dataobjects"></param>
        /// <param name="ls_billid"></param>
        /// <returns></returns>
        public bool PrintBill(string ls_window_name, string ls_tbname,
					                        string ls_dataobjects, string ls_billid)
        {
            return PrintBill(ls_window_name, ls_tbname, ls_dataobjects, "", ls_billid);
        }
        /// <summary>
        /// 打印指定单据
        /// </summary>
        /// <param name="ls_window_name"></param>
        /// <param name="ls_tbname"></param>
        /// <param name="ls_dataobjects"></param>
        /// <param name="ls_corpid"></param>
        /// <param name="ls_billid"></param>
        /// <returns></returns>
        public bool PrintBill(string ls_window_name, string ls_tbname,
					                        string ls_dataobjects, string ls_corpid,
					                        string ls_billid)
        {
            // Shorter overloads use an empty corpid and the current Database.
            return PrintBill(ls_window_name, ls_tbname, ls_dataobjects, ls_corpid, ls_billid, Database);
        }

        /// <summary>
        /// 打印指定单据
        /// </summary>
        /// <param name="ls_window_name"></param>
        /// <param name="ls_tbname"></param>
        /// <param name="ls_dataobjects"></param>
        /// <param name="ls_corpid"></param>
        /// <param name="ls_billid"></param>
        /// <param name="as_database"></param>
        /// <returns></returns>
        public bool PrintBill(string ls_window_name, string ls_tbname,
					string ls_dataobjects, string ls_corpid, string ls_billid, string as_database)
        {
            bool lb_return = false;

            // The server returns the name of a generated print file, which is downloaded to
            // RepoPrint under ApplicationPath as the bill id with a .psr extension; both steps
            // must succeed for the method to return true.
            string ls_repopath = NoName.ApplicationPath + "\\RepoPrint\\" + ls_billid + ".psr";
            if (!Directory.Exists("RepoPrint")) Directory.CreateDirectory("RepoPrint");

            xdicstring rq = NewRequestDic();
            rq["window"] = ls_window_name;
            rq["tbname"] = ls_tbname;
            rq["dwobject"] = ls_dataobjects;
            // A null or empty database falls back to the current Database.
            rq["db"] = as_database == null || as_database.Length == 0 ? this.Database : as_database;
            rq["corpid"] = ls_corpid;
            rq["billid"] = ls_billid;
            lb_return = ForestGetString("PrintBill", rq);
            if (lb_return) lb_return = GetFile(Result, ls_repopath);
            return lb_return;
        }

        public string ReadCommodityInfo(string barlist)
        {
            // Uses the corpid that sAuthen set on this connection.
            return ReadCommodityInfo(corpid, barlist);
        }

        /// <summary>
        /// 读取网上商品信息
        /// </summary>
        /// <param name="as_corpid"></param>
        /// <param name="barlist"></param>
        /// <returns></returns>
        public string ReadCommodityInfo(string as_corpid, string barlist)
        {
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            rq["CORPID"] = as_corpid;
            rq["BARLIST"] = barlist;
            // Returns the reply on success, or an empty string on failure.
            lb_return = ForestGetString("ReadCommodityInfo", rq);

            if (lb_return) return Result;
            return string.Empty;
        }
        /// <summary>
        /// 上传客户信息到服务器
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public string RegisterCorpInfo(JsonDictionary dic)
        {
            bool lb_return = false;
            string ls_Json = JsonHelper.to_string(dic);

            xdicstring rq = NewRequestDic();
            rq["parm"] = ls_Json;
            lb_return = ForestGetString("RegisterCorpInfo", rq);
            // The corporation data goes as JSON in parm, and Result is returned even on failure.
            return Result;
        }

        /// <summary>
        /// 上传服务信息到服务器
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public string RegisterServiceInfo(JsonDictionary dic)
        {
            bool lb_return = false;
            string ls_Json = JsonHelper.to_string(dic);

            xdicstring rq = NewRequestDic();
            rq["parm"] = ls_Json;
            lb_return = ForestGetString("RegisterServiceInfo", rq);
            // Same shape as RegisterCorpInfo, for service data.
            return Result;
        }

        /// <summary>
        /// 通讯授权
        /// </summary>
        public virtual void sAuthen(List<object> apps)
        {
            string ls_response = string.Empty;
            string ls_corpid = string.Empty;
            string ls_organ = string.Empty;

            int li_forever = 0;

            JsonDictionary rs = null;
            xdicstring rqq = NewRequestDic();
            // A null or empty apps list is replaced by a new one, so only a non-empty caller list
            // receives the tokens from the reply.
            if (apps==null || apps.Count<=0)
            {
                apps = new List<object>();
            }
            rqq["devid"] = devid;
            rqq["Certificate"] = Certificate;
            // The current app token rows go out as JSON in jwt, together with devid and
            // Certificate.
            rqq["jwt"] = JsonHelper.to_string(apps??new List<object>());
            // Clearing the token before the request keeps the access_token getter from starting a
            // nested sAuthen during PostRequest, and leaves the token empty when the reply is not
            // OK.
            access_token = string.Empty;

            // The loop allows one reconnect: the first exception closes and reopens the link and
            // retries, and a second exception resets the token to null and rethrows. An error
            // whose message contains 服务器不在线 is rethrown at once, without a retry.
            while (true)
            { 
                try
                {
                    ls_response = PostRequest( "sAuthen", rqq);
                }
                catch (Exception err) 
                {
                    if (err.Message.IndexOf("服务器不在线")>=0) throw err;
                    if (li_forever == 0)
                    {
                        Close();
                        // Open() is used rather than Open(host, port text) because the latter
                        // would call sAuthen again from inside this retry.
                        Open();
                    }
                    else 
                    {
                        access_token = null; throw;
                    }
                    li_forever++;
                    continue;
                }
                break;
            }
            // An empty reply, which PostRequest returns for any failed call, becomes an exception
            // naming Server and Port.
            if (ls_response == string.Empty) throw new Exception("服务器连接失败:" + Server +":"+ Port);
            rs = JsonHelper.to_object(ls_response) as JsonDictionary;
            // Only a ReturnCode of OK updates state; any other code returns normally with the
            // token left empty.
            if (((rs.GetString("ReturnCode") == "OK")))
            {
                // The list is cleared and refilled with the jwt rows from the reply, so a
                // non-empty list passed in by the caller is updated in place.
                apps.Clear();
                apps.AddRange((rs["jwt"] as object[]).ToList());

                // An existing Certificate is kept; only an empty one takes the value from the
                // reply.
                Certificate = Certificate == string.Empty ? rs.GetString("Certificate") : Certificate;

                // Among rows whose ReturnCode is OK, the first whose corpid and organ both equal
                // ls_corpid and ls_organ wins, then the first that matches corpid alone, then the
                // first OK row. OrderBy is stable, so ties keep reply order.
                JsonDictionary r = apps?.FindAll(row => (row as JsonDictionary).GetString("ReturnCode") == "OK")
                                                                    .OrderBy(row => (row as JsonDictionary).GetString("corpid") == ls_corpid && (row as JsonDictionary).GetString("organ") == ls_organ ? 0 : 1)
                                                                    .ThenBy(row => (row as JsonDictionary).GetString("corpid") == ls_corpid ? 0 : 1)
                                                                    .FirstOrDefault()as JsonDictionary;
                // The chosen row supplies corpid, Database and access_token together; with no OK
                // row, the token stays empty and corpid and Database are unchanged.
                if (r!=null)
                {
                    corpid = r.GetString("corpid");
                    this.Database = r.GetString("database");
                    access_token = r.GetString("access_token");
                    
                }
                else
                {
                    access_token = string.Empty;
                }

                //改写SecManger中数据结构，增加一个Token属性，方便读取
                try
                {
                    // Merges the reply's ServiceToken rows with the app rows, adding an app row
                    // only when no row with the same corpid and organ pair is already present, and
                    // stores the JSON through SecretStore.setstore under jwt. Any failure in this
                    // step is swallowed and does not affect the token already set.
                    object[] os = rs["ServiceToken"] as object[];
                    List<object> rl = os?.ToList()??new List<object>();
                    foreach(var row in apps)
                        if (!rl.Exists(row0 => (row0 as JsonDictionary).GetString("corpid") == (row as JsonDictionary).GetString("corpid") && (row0 as JsonDictionary).GetString("organ") == (row as JsonDictionary).GetString("organ")))
                            rl.Add(row);
                    ls_response = JsonHelper.to_string(rl);
                    SecretStore.setstore("jwt", "jalmevik", ls_response);
                }
                catch
                { 
                
                }
            }
            return;
        }

        /// <summary>
        /// 开启发送数据流程
        /// </summary>
        /// <param name="dlist"></param>
        /// <returns></returns>
        public bool SendSEData(List<JsonDictionary> dlist)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["parm"] = JsonHelper.to_string(dlist);
            // Posts to the server function ReceiveSEData and returns only the success flag.
            lb_return = ForestGetString("ReceiveSEData", rq);
            return lb_return;
        }
        /// <summary>
        /// 发送短信息
        /// </summary>
        /// <param name="ls_mobile">接收短信的手机号</param>
        /// <param name="ls_content">发送内容</param>
        /// <returns></returns>
        public bool SendSMS(string ls_mobile, string ls_content)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["mobile"] = ls_mobile;
            rq["content"] = ls_content;

            // Sends the number and text as plain fields and returns only the success flag.
            lb_return = ForestGetString("SendSMS", rq);
            return lb_return;
        }
        /// <summary>
        /// 发送web socket 事件
        /// </summary>
        /// <param name="as_corpid"></param>
        /// <param name="as_organ"></param>
        /// <param name="as_appname"></param>
        /// <param name="as_uuid"></param>
        /// <param name="as_command"></param>
        /// <param name="rs"></param>
        /// <returns></returns>
        public JsonDictionary SendWebSocketEvent(string as_corpid, string as_organ, string as_appname, string as_uuid,  string as_command, JsonDictionary rs)
        {
            bool lb_return = false;
            string ls_response = string.Empty;

            xdicstring rq = NewRequestDic();
            rq["corpid"] = as_corpid;
            rq["organ"] = as_organ;
            rq["appname"] = as_appname;
            rq["uuid"] = as_uuid;
            rq["command"] = as_command;
            rq["parm"] = JsonHelper.to_string(rs);

            lb_return = ForestGetString("SendWebSocketEvent", rq);

            // A failed call throws with ErrorMessage; a reply that is not a JSON object comes back
            // as null.
            if (!lb_return)
                throw new Exception(this.ErrorMessage);

            ls_response = Result;

            JsonDictionary rr = JsonHelper.to_object(ls_response) as JsonDictionary;

            return rr;
        }

        /// <summary>
        /// 判断服务器端文件是否存在
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public bool ServerFileExists(string FileName)
        {
            bool lb_return = false;
            string ls_response = string.Empty;
            xdicstring rq = NewRequestDic();
            rq["FileName"] = FileName;
            lb_return = ForestGetString("ServerFileExists", rq);
            if (!lb_return)
            {
                return lb_return;
            }
            // Only the exact lowercase text true counts as existing; any other reply, including
            // True, returns false.
            return Result == "true";
        }

        /// <summary>
        /// 读（二进制）ini文件中参数,返回string
        /// </summary>
        /// <param name="iniFile">ini文件名</param>
        /// <param name="sec">块名称</param>
        /// <param name="item">变量名称</param>
        /// <param name="defval">缺省值</param>
        /// <returns></returns>
        public virtual string ServerProFileString(string iniFile, string sec, string item, string defval)
        {
            string ls_nl = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["iniFile"] = iniFile;
            rq["sec"] = sec;
            rq["item"] = item;
            rq["defval"] = defval;
            // defval is sent to the server and is not applied here, so on failure the method
            // returns Error, not defval.
            lb_return = ForestGetString("ServerProFileString", rq);
            if (lb_return)
            {
                return Result;
            }
            return "Error";
        }
        /// <summary>
        /// 服务调用
        /// </summary>
        /// <param name="func">服务名，在服务器上有一一对应</param>
        /// <param name="obj">传入数据，可以是string类型 或者 JsonDictionary结构 </param>
        /// <returns>返回值，字符串非true/false值，可直接返回结果，或者转换下一阶段结构参与运算</returns>
        public Object ServiceInvoke(string func, Object obj = null)
        {
            bool lb_return = false;
            string ls_nl = string.Empty;
            xdicstring rq = NewRequestDic();

            // Func names the server function, and every call goes through the single ServiceInvoke
            // entry. parm holds a string as it is, or JSON for a JsonDictionary or a
            // List<JsonDictionary>; other types, such as arrays or lists of other element types,
            // send no parm.
            rq["Func"] = func;

            if (obj != null)
            {
                if (obj is string)
                {
                    rq["parm"] = obj as string;
                }
                else if (obj is JsonDictionary)
                {
                    rq["parm"] = JsonHelper.to_string(obj);
                }
                else if (obj is List<JsonDictionary>)
                {
                    rq["parm"] = JsonHelper.to_string(obj);
                }
            }

            lb_return = ForestGetString("ServiceInvoke", rq);
            if (lb_return)
            {
                ls_nl = Result;
            }
            // Returns the reply or an empty string on failure; despite the object return type, the
            // value is always a string here.
            return ls_nl;
        }

        /// <summary>
        /// 在服务器端处理SQL语句并为根据数据模型生成创建语句.
        /// </summary>
        /// <param name="as_dbms"></param>
        /// <param name="sql">输入的SQL语句</param>
        /// <param name="tbname">表名</param>
        /// <param name="filename">局部文件，保存服务器返回的文件名</param>
        /// <param name="as_dropcolumn"></param>
        /// <param name="ai_rows"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildInsertFile(string as_dbms, string sql, string tbname, string filename,
                                                                        string as_dropcolumn, int ai_rows)
        {
            string ls_tb = string.Empty;
            string ls_response = string.Empty;

            bool iResult = false;

            int li_cn = 0;

            List<string> list = new List<string>();
            xdicstring rq = NewRequestDic();
            rq["sql"] = sql;
            rq["dbms"] = as_dbms;
            rq["table"] = tbname;
            rq["dropcolumn"] = as_dropcolumn;
            rq["rows"] = ai_rows.ToString();

            iResult = ForestGetString("SQLBuildInsertFile", rq);

            // The default local base name sits under ApplicationPath\Temp and combines the ticks
            // with the table name.
            if (filename == string.Empty)
                filename = NoName.ApplicationPath + "\\Temp\\" + DateTime.Now.Ticks.ToString() + "-" + tbname;

            if (iResult)
            {
                ls_response = Result;

                // Result is a comma list of server file names. Each non-empty entry is downloaded
                // to the base name plus a five-digit counter, so "a,,b" gives files .00001 and
                // .00002, and the counter skips empty entries.
                string[] rr = ls_response.Split(',');

                foreach (string s in rr)
                {
                    if (s == string.Empty) continue;
                    li_cn++;
                    ls_tb = filename + "." + li_cn.ToString().PadLeft(5, '0');
                    if (!GetFile(s, ls_tb))
                    {
                        // A failed download throws LastException, or a generic exception when that
                        // is null; files already downloaded stay on disk and are not returned.
                        if (LastException == null) throw new Exception("数据读取失败!");
                        throw LastException;
                    }
                    list.Add(ls_tb);
                }
            }
            // A failed request returns an empty list without throwing, unlike
            // SQLBuildMariaDBInsertFile.
            return list;
        }

        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="tbname"></param>
        /// <param name="filename"></param>
        /// <param name="as_option"></param>
        /// <param name="ai_rows"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename,string as_option, int ai_rows)
        {
            return SQLBuildMariaDBInsertFile(sql, tbname, filename, as_option, ai_rows, "", "");
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="tbname"></param>
        /// <param name="filename"></param>
        /// <param name="as_option"></param>
        /// <param name="ai_rows"></param>
        /// <param name="as_dropcolumn"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename,string as_option, int ai_rows, string as_dropcolumn)
        {
            // The shorter overloads pass an empty as_includeND, which means the nd column is
            // dropped.
            return SQLBuildMariaDBInsertFile(sql, tbname, filename, as_option, ai_rows, as_dropcolumn, "");
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="tbname"></param>
        /// <param name="filename"></param>
        /// <param name="as_option"></param>
        /// <param name="ai_rows"></param>
        /// <param name="as_dropcolumn"></param>
        /// <param name="as_includeND"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename,string as_option, int ai_rows, string as_dropcolumn,string as_includeND)
        {
            string ls_tb = string.Empty;
            string ls_response = string.Empty;
            bool iResult = false;
            string dbms = string.Empty;

            int li_cn = 0;

            List<string> list = new List<string>();
            xdicstring rq = NewRequestDic();
            rq["sql"] = sql;
            rq["tbname"] = tbname;
            // The table name is sent under both tbname and table.
            rq["table"] = tbname;
            rq["option"] = as_option;
            rq["rows"] = ai_rows.ToString();
            rq["dropcolumn"] = as_dropcolumn;
            // Unless as_includeND is YES in any case, ,nd, is appended to the drop list: an empty
            // list becomes ",nd," and "a" becomes "a,nd,". as_includeND must not be null.
            if (as_includeND.ToUpper()!="YES") rq["dropcolumn"] += ",nd,";
            iResult = ForestGetString("SQLBuildMariaDBInsertFile", rq);

            if (filename == string.Empty)
                filename = NoName.ApplicationPath + "\\Temp\\" + DateTime.Now.Ticks.ToString() + "_" + new Random().Next(999999).ToString().PadLeft(6,'0') + "_" + tbname;

            if (iResult)
            {
                ls_response = Result;

                string[] rr = ls_response.Split(',');

                foreach (string s in rr)
                {
                    if (s == string.Empty) continue;
                    li_cn++;
                    ls_tb = filename + "." + li_cn.ToString().PadLeft(5, '0');
                    if (!GetFile(s, ls_tb))
                    {
                        if (LastException == null)
                            throw new Exception("数据读取失败!");
                        else
                            throw LastException;
                    }
                    list.Add(ls_tb);
                }
            }
            else
            {
                // A failed request throws LastException when it is set, and otherwise an exception
                // that carries ErrorMessage.
                throw LastException ?? new Exception(ErrorMessage);
            }
            return list;
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="DBMS"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <returns></returns>
        public virtual string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys)
        {
            return SQLToDeleteAndInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database);
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="DBMS"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <param name="as_database"></param>
        /// <returns></returns>
        public virtual string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database)
        {
            // Both delete-and-insert overloads end in SQLToInsertIntoTable with the type
            // SQLToDeleteAndInsertIntoTable. The server function called is always
            // SQLToInsertIntoTable, and the type field chooses the statement form.
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, as_database, "SQLToDeleteAndInsertIntoTable");
        }

        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="as_dbms"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <returns></returns>
        public virtual string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, Database);
        }

        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="as_dbms"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <param name="as_database"></param>
        /// <returns></returns>
        public virtual string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys, string as_database)
        {
            // Sends the type SQLToInsertIntoTable through the same six-argument method.
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLToInsertIntoTable");
        }

        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="as_sql"></param>
        /// <param name="as_dbms"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <param name="as_database"></param>
        /// <param name="as_type"></param>
        /// <returns></returns>
        public virtual string SQLToInsertIntoTable(string as_sql, string as_dbms, string ls_table, string as_keys, string as_database, string as_type)
        {
            string ls_return = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["sql"] = as_sql;
            rq["dbms"] = as_dbms;
            rq["table"] = ls_table;
            rq["keys"] = as_keys;
            rq["db"] = as_database;
            rq["type"] = as_type;
            lb_return = ForestGetString("SQLToInsertIntoTable", rq);
            // Returns Result regardless of success, so a failed call yields an empty string in the
            // base transport.
            return Result;
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <returns></returns>
        public string SQLToReplaceIntoTable(string ls_sql, string ls_table, string as_keys)
        {
            // The replace overloads send the same type in upper case,
            // SQLTODELETEANDINSERTINTOTABLE, and use DBMS and Database when those are not given.
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database, "SQLTODELETEANDINSERTINTOTABLE");
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <param name="as_database"></param>
        /// <returns></returns>
        public string SQLToReplaceIntoTable(string ls_sql,  string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, as_database, "SQLTODELETEANDINSERTINTOTABLE");
        }
        /// <summary>
        /// 完善SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <param name="ls_table"></param>
        /// <param name="as_keys"></param>
        /// <param name="as_database"></param>
        /// <param name="as_dbms"></param>
        /// <returns></returns>
        public string SQLToReplaceIntoTable(string ls_sql,  string ls_table, string as_keys, string as_database,string as_dbms)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLTODELETEANDINSERTINTOTABLE");
        }

        /// <summary>
        /// 使用二进制文件传输
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="id_column"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public virtual string SQLToXmlFile(string sql, string id_column, string filename)
        {
            string ls_response = string.Empty;
            bool lb_return = false;

            // The default local name sits under ApplicationPath\Temp, with the ticks and a .tmp
            // extension.
            if (filename == string.Empty)
                filename = NoName.ApplicationPath + "\\Temp\\" + DateTime.Now.Ticks.ToString() + ".tmp";
            List<string> list = new List<string>();
            xdicstring rq = NewRequestDic();
            rq["sql"] = sql;
            rq["id_column"] = id_column;
            lb_return = ForestGetString("SQLToXmlFile", rq);
            if (lb_return)
            {
                ls_response = Result;

                // The server returns a file name to download, and a failed download throws
                // LastException. A failed request still returns the file name with no file
                // written, so callers should check that the file exists.
                if (!GetFile(ls_response, filename))
                    throw LastException;
            }
            return filename;
        }
        /// <summary>
        /// 提交网上商城商品信息修改
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual bool UpCommodityToServer(object obj)
        {
            string ls_response = string.Empty;
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            // Each non-null entry becomes a request field: nested JsonDictionary,
            // List<JsonDictionary> and JsonDictionary[] values go as JSON, and other values as
            // ToString text. An argument that is not a JsonDictionary adds no fields.
            if (obj is JsonDictionary)
            {
                JsonDictionary rs = obj as JsonDictionary;
                foreach(KeyValuePair<string,object> kv in rs)
                {
                    if (kv.Value == null) continue;
                    if (kv.Value is JsonDictionary || kv.Value is List<JsonDictionary> || kv.Value is JsonDictionary[])
                    {
                        rq[kv.Key] = JsonHelper.to_string(kv.Value);
                    }
                    else
                    {
                        rq[kv.Key] = kv.Value.ToString();
                    }
                }
            }

            lb_return = ForestGetString("UpCommodityToServer", rq);
            return lb_return;
        }
        /// <summary>
        /// 提交服务器端, 从某个表的某个字段中读ImageData
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual bool UpdataToServer(object obj)
        {
            return UpdataToServer(obj, "");
        }

        /// <summary>
        /// 提交服务器端, 从某个表的某个字段中读ImageData
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public virtual bool UpdataToServer(object obj, string item)
        {
            string ls_temp = string.Empty;
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            // The string test must come first because a string is also IEnumerable and would
            // otherwise be serialized as JSON in data. JsonDictionary is kept out of the
            // enumerable branch so that it is flattened into fields, as in UpCommodityToServer.
            if (obj is string)
            {
                ls_temp = obj as string;
                rq["sql"] = ls_temp;
            }
            else if (obj is IEnumerable && !(obj is JsonDictionary)) 
            {
                // The item name is sent only with enumerable data.
                rq["item"] = item;
                rq["data"] = JsonHelper.to_string(obj);
            }
            else if (obj is JsonDictionary)
            { 
                JsonDictionary rs = obj as JsonDictionary;
                foreach(KeyValuePair<string,object> kv in rs)
                {
                    if (kv.Value == null) continue;
                    if (kv.Value is JsonDictionary || kv.Value is List<JsonDictionary> || kv.Value is JsonDictionary[])
                    {
                        rq[kv.Key] = JsonHelper.to_string(kv.Value);
                    }
                    else
                    {
                        rq[kv.Key] = kv.Value.ToString();
                    }
                }

            }

            lb_return = ForestGetString("UpdataToServer", rq);

            return lb_return;
        }

        /// <summary>
        /// 修改会员订单状态
        /// </summary>
        /// <param name="vip_order">订单字典型数据</param>
        /// <returns></returns>
        public object UpdateOrderStatus(JsonDictionary vip_order)
        {
            bool lb_return = false;
            string ls_response = string.Empty;
            List<JsonDictionary> list = new List<JsonDictionary>();
            xdicstring rq = NewRequestDic();

            // The order travels as JSON in vip_order, and Result is returned as the object even
            // after a failure.
            rq["vip_order"] = JsonHelper.to_string(vip_order);

            lb_return = ForestGetString("UpdateOrderStatus", rq);

            return this.Result;
        }
        /// <summary>
        /// 上传卡信息
        /// </summary>
        /// <param name="as_item"></param>
        /// <param name="as_sql"></param>
        /// <returns></returns>
        public bool UploadCardInfo(string as_item, string as_sql)
        {
            bool lb_return = false;
            string ls_response = string.Empty;

            xdicstring rq = NewRequestDic();
            rq["item"] = as_item;
            rq["sql"] = as_sql;
            // Sends the item and the SQL as plain fields and returns only the success flag.
            lb_return = ForestGetString("UploadCardInfo", rq);
            
            return lb_return;
        }
        /// <summary>
        /// 客户端向服务器上传文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool UploadFile(string filename)
        {
            // Calls the virtual three-argument overload with no type and no parameters; in this
            // class that fails with ErrorMessage set.
            return UploadFile(filename, "", null);
        }

        /// <summary>
        /// 自动升级审核处理(退货)
        /// </summary>
        /// <returns></returns>
        public bool WebAutoFxProcess()
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            // Always sends an empty billid.
            rq["billid"] = "";
            lb_return = ForestGetString("WebAutoFxProcess",rq);
            return lb_return;
        }
        /// <summary>
        /// 网上订单安排
        /// </summary>
        /// <returns></returns>
        public bool WebOrderProcess(string ls_billid)
		{
			bool lb_return = false;
			xdicstring rq = NewRequestDic();
			rq["billid"] = ls_billid;
			// Sends the bill id and returns only the success flag.
			lb_return = ForestGetString("WebOrderProcess", rq);
			return lb_return;    
        }
        /// <summary>
        /// 网上订单确定
        /// </summary>
        public bool WebOrderSure(string ls_billid)
        {
            bool lb_return = false;
            xdicstring rq = NewRequestDic();
            rq["billid"] = ls_billid;
            // Same shape as WebOrderProcess, for the WebOrderSure function.
            lb_return = ForestGetString("WebOrderSure", rq);
            return lb_return;
        }

        /// <summary>
        /// 微客圈的通讯
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public string WkqProcess(JsonDictionary rs)
        {
            string ls_return = string.Empty;
            bool lb_return = false;

            xdicstring rq = NewRequestDic();
            rq["parm"] = JsonHelper.to_string(rs);
            lb_return = ForestGetString("WkqProcess", rq);
            // Returns the reply on success and Error otherwise.
            if (lb_return) return Result;
            return "Error";
        }
        #endregion
	}
}
