/*
 * Adapts BaseConnection onto a private ForestClient. The constructor subscribes a handler that
 * stamps application identity onto authorisation dictionaries. Connect validates and rewrites the
 * host, then hands the endpoint to the client. ForestGetString adds version, certificate and
 * device fields to each request and logs failures other than server warnings. When the reply is a
 * short file reference, it downloads that file and puts its text in Result instead of the raw
 * reply.
 */
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Jalmevik.Forest
{
  public class HttpConnection : BaseConnection
  {
    private ForestClient _http;

    /// <summary>
    /// Static, so it is shared by every instance; when positive it replaces the port given to
    /// Connect.
    /// </summary>
    public static int sPort;
    public Task<bool> DownloadFileAsync(string filetype,string filename, string localfilename)
    {
      // Certificate is passed as it is, while the other optional connection fields fall back to
      // empty strings.
      NameValueCollection queries = new NameValueCollection
      {
        { "FileName", filename },
        { "FileType", filetype },
        { "version", Version },
        { "access_token", this.access_token ?? string.Empty },
        { "corpid", this.corpid ?? string.Empty },
        { "Database", this.Database ?? string.Empty },
        { "Certificate", this.Certificate },
        { "devid", BaseConnection.deviceid },
        { "appname", ForestApp.AppName}
      };
      return Jalmevik.FWS.fdown.DownloadFileAsync(this.Server, this.Port, filetype, filename, localfilename, queries);
    }
    public string Tips { get; set; }
    public bool IsShowAlert { get; set; }

    public HttpConnection()
    {
      _http = new ForestClient();
      // Reports DbRequired as YES or NO, and the modify date is the last write time of the
      // module's .exe under ApplicationPath.
      _http.Authen += new ForestClient.AuthenDelegate((xdicstring dic) =>
      { //授权之前检查
        dic["ApplicationKey"] = ApplicationKey;
        dic["Database"] = Database;
        dic["DbRequired"] = DbRequired?"YES":"NO";
        dic["Appname"] = NoName.ModuleFileName;
        dic["apptime"] = NoName.ModuleModitime;
        dic["ApplicationModifyDate"] = new FileInfo(NoName.ApplicationPath + "\\" + NoName.ModuleFileName+".exe").LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
      });
    }

    public override void Open(string host,int port)
    {
      bool rslt = false;
			// Neither the database check nor the test step runs here, so IsConnected becomes true
			// whenever validation passes and nothing throws.
			rslt = Connect(host,port,false,false);
			IsConnected = rslt;
		}

    public virtual bool Connect(string host, int port)
    {
      return Connect(host, port, false, false);
    }

    public virtual bool Connect(string host, int port, bool iRequired, bool test)
    {
      bool rslt = false;
      int rslt1 = -1;

      try
      {
        // A null host passes this check but makes Regex.Replace throw, which the catch below turns
        // into a false result.
        if (host == string.Empty )
        {
          ErrorMessage="未正确设置服务器信息!";
          return false;
        }
        // Example: sPort 0 with port 0 fails, but sPort 8080 with port 0 passes because sPort is
        // used later.
        if (sPort <= 0 && !(port > 0))
        {
          ErrorMessage = "未正确设置服务器端口信息!";
          return false;
        }
        host = Regex.Replace(host, ".3322.org", ".dyn-server.example", RegexOptions.IgnoreCase);
        if (host == "203.0.113.10") host = "203.0.113.20";
        // Server and Port are only filled while unset, so a later Connect with another host leaves
        // them unchanged.
        Server = Server ?? host;
        Port = Port ?? port.ToString();
        #region 取出预定义的域名
        if (host.EndsWith(".dyn-server.example"))
        {
          // If the lookup throws, or finds no address so that ip1 is null, the empty catch keeps
          // the name as the host.
          try
          {
            var ips = System.Net.Dns.GetHostAddresses(host);
            var ip1 = ips.FirstOrDefault();
            host = ip1.ToString();
          }
          catch
          {
          }
        }
        #endregion

        _http.Connect(host,sPort>0? sPort : port);
        // With test false the result is true without contacting the server; with test true it
        // reuses the current IsConnected.
        rslt = test ? IsConnected : true;

        if(!rslt)throw new WarningException("服务器" + host + ":" + port.ToString() +"连接失败!");
        // IsConnected stays false if GetDbConnectionInfo returns -1.
        if (iRequired&&test)
        {
          IsConnected = false;
          rslt1 = GetDbConnectionInfo();
          if (rslt1 == -1) return false;
          IsConnected = true;
        }
      } catch(System.Exception ex)
      {
        ErrorMessage = ex.Message;
				ErrorLog.save_exception(ex);
				rslt=false;
			}

			return rslt;
		}
		/// <summary>
		/// The copy gets its own ForestClient and Authen handler; Tips and IsShowAlert are not
		/// copied.
		/// </summary>
		public override object Clone()
		{
			HttpConnection rslt = new HttpConnection();
			rslt.corpid = this.corpid;
			rslt.ConnectionType = this.ConnectionType;
			rslt.DBMS = this.DBMS;
			rslt.Server = this.Server;
			rslt.Port = this.Port;
			rslt.Database = this.Database;
			rslt.AppSecrect = this.AppSecrect;
			rslt.__access_token = this.__access_token;
			rslt.Certificate = this.Certificate;
			rslt.Version = this.Version;
			return rslt;
		}
		public override string PostRequest( string action , xdicstring dic) 
		{
			bool rslt = false;
			rslt = ForestGetString(action, dic);
			// Returns the client's raw reply, which for a file reference is the short JSON text
			// rather than the file content kept in Result.
			return rslt ? _http.Result : string.Empty;
		}
		
		public override bool ForestGetString(string method, xdicstring dic) {
			System.Exception ex = null;
			ErrorMessage = string.Empty;

			// These keys are written into the caller's dictionary, and appname is kept when the
			// dictionary already yields a value for it.
			dic["version"] = Version;
			dic["Certificate"] = Certificate;
      dic["devid"] = BaseConnection.deviceid;
			dic["appname"] = dic["appname"] ?? ForestApp.AppName; 

      bool rslt = _http.ForestGetString(method,dic);
			if (!rslt) {
				ErrorMessage = _http.ErrorMessage ?? string.Empty;
				// ServerWarningException failures are not logged; any other type is logged with
				// its message, type and stack.
				switch(_http.ErrorType)
				{
          case "ServerWarningException":
            break;
					default:
						ex = new System.Exception(ErrorMessage+"\n"+_http.ErrorType+"\n"+_http.ErrorStack+"\n\n\n");
						ErrorLog.save_exception(ex);
						break;
				}
        IsShowAlert = true;
        if (!IsConnected)
        {
          // Reconnects through the parameterless Open only when the connection is marked closed.
          Open();
				}
			}
      Tips = string.Empty;
      //发现返回文件形式，应该有服务器端决定文件形式
      if (_http.Result.Length < 200 && _http.Result.StartsWith("{\"File\":"))
      {
        JsonDictionary fileDic = JsonHelper.to_object(_http.Result) as JsonDictionary;
        string localfilename = NoName.ApplicationPath + "\\temp\\" + System.DateTime.Now.Ticks.ToString()+".txt";
        if(GetFile(fileDic.GetString("File"), localfilename)==false) Result = "";
        else
        {
          try
          {
            Result = base_function.ReadAllFormatText(localfilename);
          }
          finally
          {
            File.Delete(localfilename);
          }
        }
      }
      else
      {
        Result = _http.Result;
      }

      IsCompleted = rslt ? 1 : 0;
			return rslt;
		}
		
		//----------------------------------------------------------------
		//ForestGetFile
		public override bool ForestGetFile (string filetype, string filename, string localfilename, System.Action<Tero.TeroResponse.ProgressStage, long> progress = null )
		{
			// A backslash only at position 0 is ignored. For "docs\\a.txt", filetype becomes
			// "docs" and filename "a.txt".
			if(filename.IndexOf("\\")>0)
			{
				filetype = Path.GetFileName (Path.GetDirectoryName (filename));
				filename = Path.GetFileName(filename);
			}
			var rslt = _http.PostFile(filetype, filename , localfilename);
      if (rslt.Item1) return true;
      else _http.split(rslt.Item2);
      return false;
    }
		//----------------------------------------------------------------
		
		//ForestUploadFile
		public override bool UploadFile(string LocalFile,string as_type,object parm)
		{
			try
			{
				// parm is passed as null when it is not a string; true is returned whenever the
				// call does not throw.
				_http.UploadFile(as_type, parm as string, LocalFile);
				ErrorMessage = string.Empty;
				return true;
			}
			catch(System.Exception ex)
			{
				ErrorMessage=ex.Message;
				return false;
			}
		}
		//----------------------------------------------------------------
	}
}
