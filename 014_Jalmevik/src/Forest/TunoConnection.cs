/*
 * Sends requests and file downloads through a Tuno client. Open breaks the host string into a
 * numeric serial, a port and a tel part and hands them to the client. PostRequest opens on demand
 * and then calls ForestGetString. Before each call, ForestGetString and both file methods rebuild
 * the client's headers from RequestHeaders plus fixed identity values. An IsWorking flag rejects a
 * second string request while one is running. Clone copies the settings into a new instance that
 * has its own client.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Jalmevik.Forest
{
    public class TunoConnection : BaseConnection
    {
        /// <summary>
        /// One client per instance, and every request clears its headers before filling them again.
        /// </summary>
        Tuno.TunoClient _tuno;
        public string __token = string.Empty;

        public TunoConnection():base()
        { 
            // The client gets no connection info until Open runs.
            _tuno = new Tuno.TunoClient();
        }
        public override void Close()
        {
            _tuno.Close();
            // Resetting this flag makes the next PostRequest call Open again.
            this.IsConnected = false;
        }

        /// <summary>
        /// Server keeps the raw host, prefix included, and Port keeps the argument even when the
        /// host string supplies another port. A missing part or a non-numeric serial or port throws
        /// inside the try. The catch then leaves IsConnected false and rethrows.
        /// </summary>
        public override void Open(string host, int port)
        {
            string serial = string.Empty;
            string tel = string.Empty;
            int p = port;

            try
            {
                if (host == string.Empty) throw new Exception("服务器地址为空!");

                IsConnected = false;
                this.Server = host;
                this.Port = port.ToString();

                // "tuno:12-8080-abc" loses its prefix, then splits on dashes into serial 12, port
                // 8080 and tel "abc".
                if (host.ToLower().StartsWith("tuno:"))
                {
                    host = host.Substring(5);
                    string[] ss = host.Split("-");
                    serial = ss[0];
                    p = int.Parse(ss[1]);
                    tel = ss[2];
                }
                else
                  if (host.IndexOf(".") >= 0)
                {
                    string[] ss = host.Split(".");
                    serial = ss[0];
                    tel = ss[1];
                }
                else
                {
                    // Any other host must already be in the dash form serial-port-tel.
                    string[] ss = host.Split("-");
                    serial = ss[0];
                    p = int.Parse(ss[1]);
                    tel = ss[2];
                }
                // The serial must parse as an int, and the two trailing arguments are passed as
                // null and 0.
                this._tuno.SetConnectionInfo(int.Parse(serial), p, tel, null, 0);
                this.IsConnected = true;
            }
            catch
            {
                IsConnected = false;
                throw;
            }
        }

        public override string PostRequest(string method, xdicstring dic)
        {
            bool bresult = false;
            // Opens through the parameterless Open when the connection is not yet marked as
            // connected.
            if (!IsConnected) Open();

            bresult = ForestGetString(method, dic);

            // Returns Result on success and an empty string when ForestGetString reports false.
            return (bresult ? this.Result : "");
        }

        public override bool ForestGetString(string method, xdicstring dic)
        {
            Tero.TeroResponse tResponse = null;
            this.ErrorMessage = string.Empty;
            _tuno.RequestHeaders.Clear();
            foreach (var kv in this.RequestHeaders)
            {
                // Values that are not strings become null through the cast and are skipped, like
                // empty strings.
                if (string.IsNullOrEmpty(kv.Value as string)) continue;

                _tuno.RequestHeaders[kv.Key] = kv.Value as string;
            }
            // The fixed headers are written after the copy, so they replace any same-named entries
            // from RequestHeaders. Null values become empty strings.
            _tuno.RequestHeaders["version"] = Version ?? "";
            _tuno.RequestHeaders["access_token"] = this.access_token ?? string.Empty;
            _tuno.RequestHeaders["corpid"] = this.corpid ?? string.Empty;
            _tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            _tuno.RequestHeaders["Certificate"] = this.Certificate ?? "";
            _tuno.RequestHeaders["devid"] = (BaseConnection.deviceid) ?? "";
            _tuno.RequestHeaders["appname"] = NoName.ModuleFileName ?? "";
            _tuno.RequestHeaders["apptime"] = NoName.ModuleModitime ?? "";
            // String requests use 600, and the synchronous download uses 6000.
            _tuno.ReadTimeout = 600;
            // A second call made while one is running throws WarningException. The finally block
            // clears the flag even when the request fails.
            if (IsWorking) throw new WarningException("程序运行中");
            this.IsWorking = true;
            try
            {
                // Removes every "Token/" from the method name before sending.
                method = method.Replace("Token/", "");
                tResponse = _tuno.GetResponse(method, JsonHelper.to_string(dic));
            }
            catch (WarningException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Non-warning failures are logged, the access_token is cleared, and the exception
                // is rethrown.
                ErrorLog.save_exception(ex);
                this.access_token = null;
                throw;
            }
            finally
            {
                this.IsWorking = false;
            }

            // A null response counts as a dropped link. The client is closed and the connection is
            // marked disconnected so the next PostRequest reopens it, then a WarningException is
            // thrown.
            if (tResponse == null)
            {
                this.Result = string.Empty;
                _tuno.Close();
                this.IsConnected = false;
                throw new WarningException("服务器连接已被断开!");
            }

            // Whatever TakeResponse returns becomes the bool result.
            return TakeResponse(tResponse);
        }

        public override bool ForestGetFile(string filetype, string filename,
                string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null)
        {
            _tuno.RequestHeaders.Clear();
            // Unlike ForestGetString, this copy keeps empty and non-string values, and this method
            // is not guarded by IsWorking.
            foreach (var kv in this.RequestHeaders)
            {
                _tuno.RequestHeaders[kv.Key] = kv.Value as string;
            }
            _tuno.RequestHeaders["version"] = Version ?? "";
            _tuno.RequestHeaders["access_token"] = this.access_token ?? string.Empty;
            _tuno.RequestHeaders["corpid"] = this.corpid ?? string.Empty;
            _tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            _tuno.RequestHeaders["Certificate"] = this.Certificate ?? "";
            _tuno.RequestHeaders["devid"] = (BaseConnection.deviceid) ?? "";
            _tuno.RequestHeaders["appname"] = NoName.ModuleFileName ?? "";
            _tuno.RequestHeaders["apptime"] = NoName.ModuleModitime ?? "";
            _tuno.ReadTimeout = 6000;

            Tero.TeroResponse tResponse;
            tResponse = _tuno.GetFile(filetype, filename, progress);
            // A status other than 200 returns false without passing localfilename to ReadFile.
            if (tResponse.StatusCode != 200)
                return false;

            tResponse.ReadFile(localfilename);
            return true;
        }

        /// <summary>
        /// Only GetFile runs on the thread pool. ReadFile runs after the await and also receives
        /// the progress callback. The status code is not checked, and the response is returned as
        /// it is.
        /// </summary>
        public override async Task<Tero.TeroResponse> GetFileAsync(string filetype, string serverfilename,
                string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null)
        {
            _tuno.RequestHeaders.Clear();
            foreach (var kv in this.RequestHeaders)
            {
                _tuno.RequestHeaders[kv.Key] = kv.Value as string;
            }
            _tuno.RequestHeaders["version"] = Version ?? "";
            _tuno.RequestHeaders["access_token"] = this.access_token ?? string.Empty;
            _tuno.RequestHeaders["corpid"] = this.corpid ?? string.Empty;
            _tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            _tuno.RequestHeaders["Certificate"] = this.Certificate ?? "";
            _tuno.RequestHeaders["devid"] = (BaseConnection.deviceid) ?? "";
            // appname comes from ForestApp.AppName here. No apptime header is sent, and
            // ReadTimeout keeps whatever value was set last.
            _tuno.RequestHeaders["appname"] = ForestApp.AppName ?? "";
            var res = await Task.Run(() => _tuno.GetFile(filetype, serverfilename, progress));
            res.ReadFile(localfilename, progress);
            return res;
        }
        public override xdicstring NewRequestDic()
        {
            // Every new request dictionary starts with the current Database.
            var dic = new xdicstring();
            dic["Database"] = this.Database;
            return dic;
        }

        public override object Clone()
        {
            // Copies settings, credentials and Version, but not the connected state or
            // RequestHeaders. The copy has a fresh client, so it must be opened before use.
            TunoConnection d = new TunoConnection();
            d.corpid = this.corpid;
            d.ConnectionType = this.ConnectionType;
            d.DBMS = this.DBMS;
            d.Server = this.Server;
            d.Port = this.Port;
            d.Database = this.Database;
            d.AppSecrect = this.AppSecrect;
            d.__access_token = this.__access_token;
            d.Certificate = this.Certificate;
            d.Version = this.Version;

            return d;
        }

    }
}
