/*
 * Carries the BaseConnection request and file-download operations over a TunoClient. Open parses
 * the host string into an integer app id, a port and a token for the client; PostRequest opens
 * lazily and then calls ForestGetString. Before each request the client's headers are rebuilt from
 * RequestHeaders plus the connection's identity values, and the dictionary is sent as JSON. A
 * non-200 reply becomes a typed exception, a 200 reply becomes Result, with a short {"File":...}
 * body resolved by downloading and reading that file.
 */
namespace Jalmevik.Forest
{
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;

    using g;

    using Tuno;

    using Tero;

    public class TunoConnection : BaseConnection
    {
        /// <summary>
        /// One client per connection; its RequestHeaders collection is cleared and refilled at the
        /// start of every request, so headers from an earlier call never carry over.
        /// </summary>
        private TunoClient _tuno;
        public string __token = string.Empty;
        public TunoConnection()
        {
            this._tuno = new TunoClient();
        }
        /// <summary>
        /// Marking the connection closed makes the next PostRequest call Open again.
        /// </summary>
        public override void Close()
        {
            this._tuno.Close();
            this.IsConnected = false;
        }
        /// <summary>
        /// Host formats, e.g. "tuno:12-8080-abc" and "12-8080-abc" both give app 12, port 8080,
        /// token abc; "12.abc" gives app 12, token abc and keeps the port argument. A part that is
        /// missing or not numeric raises an exception, which is rethrown after IsConnected is set
        /// to false.
        /// </summary>
        public override void Open(string host, int port)
        {
            string app = string.Empty;
            string token = string.Empty;
            int p = port; 
            try
            {
                // Only the empty string is checked; a null host fails at ToLower and is rethrown
                // by the catch below.
                if (host == string.Empty) throw new Exception("服务器地址为空!");
                this.IsConnected = false;
                this.Server = host;
                this.Port = port.ToString();
                if (host.ToLower().StartsWith("tuno:"))
                {
                    host = host.Substring(5);
                    var ss = host.Split('-');
                    app = ss[0];
                    p = int.Parse(ss[1]);
                    token = ss[2];
                }
                else if (host.IndexOf(".") >= 0)
                {
                    var ss = host.Split('.');
                    app = ss[0];
                    token = ss[1];
                }
                else
                {
                    var ss = host.Split('-');
                    app = ss[0];
                    p = int.Parse(ss[1]);
                    token = ss[2];
                }
                // The app part must parse as an int, otherwise a FormatException is rethrown
                // below.
                this._tuno.SetConnectionInfo(int.Parse(app), p, token);
                this.IsConnected = true;
            }
            catch
            {
                this.IsConnected = false;
                throw;
            }
        }
        public override string PostRequest(string method, xdicstring dic)
        {
            bool b = false;
            if (!this.IsConnected) this.Open();
            b = this.ForestGetString(method, dic);
            return b ? this.Result : "";
        }
        public override bool ForestGetString(string method, xdicstring dic)
        {
            TeroResponse res = null;
            this.ErrorMessage = string.Empty;

            this._tuno.RequestHeaders.Clear();
            // Custom headers are copied first, skipping values that are null, empty or not
            // strings, so the fixed keys set next overwrite any custom header of the same name.
            foreach (var header in this.RequestHeaders)
            {
                if (string.IsNullOrEmpty(header.Value as string)) continue;
                this._tuno.RequestHeaders[header.Key] = header.Value as string;
            }
            this._tuno.RequestHeaders["version"] = this.Version??"";
            this._tuno.RequestHeaders["access_token"] = this.access_token??string.Empty;
            this._tuno.RequestHeaders["corpid"] = this.corpid??string.Empty;
            this._tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            this._tuno.RequestHeaders["Certificate"] = this.Certificate??"";
            this._tuno.RequestHeaders["devid"] = deviceid??"";
            this._tuno.RequestHeaders["appname"] = ForestApp.ModuleFileName ?? "";
            this._tuno.RequestHeaders["apptime"] = ForestApp.ModuleModitime ?? "";

            this._tuno.ReadTimeout = 600;
            // The busy check throws before IsWorking is set, so a rejected call leaves the running
            // call's flag untouched; the finally below clears it only for the call that set it.
            if (this.IsWorking) throw new WarningException("程序运行中");
            this.IsWorking = true;
            try
            {
                // Removes "Token/" anywhere in the method name, e.g. "Token/Login" becomes
                // "Login".
                method = method.Replace("Token/", "");
                res = this._tuno.GetResponse(method, JsonHelper.to_string(dic));
            }
            catch (WarningException)
            {
                throw;
            }
            catch (Exception x)
            {
                ErrorLogger.save_exception(x);
                // Dropping the token makes every later request send an empty access_token header.
                this.access_token = null;
                throw;
            }
            finally
            {
                this.IsWorking = false;
            }
            // A null response is treated as a dropped link: the client is closed and IsConnected
            // cleared so the next PostRequest reopens, then a WarningException is thrown.
            if (res == null)
            {
                this.Result = string.Empty;
                this._tuno.Close();
                this.IsConnected = false;
                throw new WarningException("服务器连接已被断开!");
            }

            // The raw body is the fallback message; if it parses as a JSON dictionary, its type
            // field picks ServerWarningException, WarningException or Exception, with message and
            // stack joined by CRLF. A parse failure, including a body that leaves w null, is
            // written to the console and the fallback is thrown.
            if (res.StatusCode != 200)
            {
                var x = new Exception(res.Body);
                try
                {
                    var w = JsonHelper.to_object(res.Body) as JsonDict;
                    switch (w.GetString("type"))
                    {
                        case "ServerWarningException":
                        case "Jalmevik.ServerWarningException":
                            x = new ServerWarningException(w.GetString("message") + "\r\n" + w.GetString("stack"));
                            break;
                        case "WarningException":
                        case "Jalmevik.WarningException":
                            x = new WarningException(w.GetString("message") + "\r\n" + w.GetString("stack"));
                            break;
                        default:
                            x = new Exception(w.GetString("message") + "\r\n" + w.GetString("stack"));
                            break;
                    }
                    this.ErrorMessage = w.GetString("message");
                }
                catch (Exception x1)
                {
                    Console.WriteLine(x1);
                }
                throw x;
            }
            else
            {
                // A body under 200 characters starting with {"File": names a server file holding
                // the real result; it is downloaded to temp under ApplicationPath with a
                // tick-count name, read, then deleted in finally even if reading fails.
                if (res.Body.Length < 200 && res.Body.StartsWith("{\"File\":"))
                {
                    var w = JsonHelper.to_object(res.Body) as JsonDict;
                    var fn = ForestApp.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".txt";
                    if (!this.GetFile(w.GetString("File"), fn))
                    {
                        this.Result = "";
                    }
                    else
                    {
                        try
                        {
                            this.Result = base_function.ReadAllFormatText(fn);
                        }
                        finally
                        {
                            System.IO.File.Delete(fn);
                        }
                    }
                }
                else
                {
                    this.Result = res.Body;

                }
            }
            return true;
        }
        /// <summary>
        /// Unlike ForestGetString there is no IsWorking guard or error translation: a non-200
        /// status returns false, otherwise the body is written to localfilename. Custom header
        /// values are copied even when empty.
        /// </summary>
        public override bool ForestGetFile(string filetype, string filename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            this._tuno.RequestHeaders.Clear();
            foreach (var header in this.RequestHeaders)
            {
                this._tuno.RequestHeaders[header.Key] = header.Value as string;
            }
            this._tuno.RequestHeaders["version"] = this.Version??"";
            this._tuno.RequestHeaders["access_token"] = this.access_token??string.Empty;
            this._tuno.RequestHeaders["corpid"] = this.corpid??string.Empty;
            this._tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            this._tuno.RequestHeaders["Certificate"] = this.Certificate??"";
            this._tuno.RequestHeaders["devid"] = deviceid??"";
            this._tuno.RequestHeaders["appname"] = ForestApp.ModuleFileName ?? "";
            this._tuno.RequestHeaders["apptime"] = ForestApp.ModuleModitime ?? "";
            this._tuno.ReadTimeout = 6000;
            var res = this._tuno.GetFile(filetype, filename, progress);
            if (res.StatusCode != 200) return false;
            res.ReadFile(localfilename);
            return true;
        }
        /// <summary>
        /// GetFile runs on a pool thread and ReadFile then writes localfilename, passing progress
        /// through; the response comes back without a status check. Here appname comes from
        /// ForestApp.AppName and no apptime header is sent.
        /// </summary>
        public override async Task<TeroResponse> GetFileAsync(string filetype, string serverfilename, string localfilename,Action<TeroResponse.ProgressStage,long> progress = null)
        {
            this._tuno.RequestHeaders.Clear();
            foreach (var header in this.RequestHeaders)
            {
                this._tuno.RequestHeaders[header.Key] = header.Value as string;
            }
            this._tuno.RequestHeaders["version"] = this.Version??"";
            this._tuno.RequestHeaders["access_token"] = this.access_token??string.Empty;
            this._tuno.RequestHeaders["corpid"] = this.corpid??string.Empty;
            this._tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            this._tuno.RequestHeaders["Certificate"] = this.Certificate??"";
            this._tuno.RequestHeaders["devid"] = deviceid??"";
            this._tuno.RequestHeaders["appname"] = ForestApp.AppName ?? "";

            var res = await Task.Run(() => this._tuno.GetFile(filetype, serverfilename,progress));
            
            res.ReadFile(localfilename, progress);
            return res;
        }
        public override xdicstring NewRequestDic()
        {
            var dic = new xdicstring();
            // Every request dictionary starts with the Database value, which is also sent as a
            // header.
            dic["Database"] = this.Database;
            return dic;
        }
        /// <summary>
        /// The copy gets its own TunoClient with no connection info until Open runs on it, and
        /// RequestHeaders, IsConnected, Logid and LogPass are not copied.
        /// </summary>
        public override object Clone()
        {
            var x = new TunoConnection();
            x.corpid = this.corpid;
            x.ConnectionType = this.ConnectionType;
            x.DBMS = this.DBMS;
            x.Server = this.Server;
            x.Port = this.Port;
            x.Database = this.Database;
            x.AppSecrect = this.AppSecrect;
            x.__access_token = this.__access_token;
            x.Certificate = this.Certificate;
            x.Version = this.Version;
            return x;
        }
    }
}
