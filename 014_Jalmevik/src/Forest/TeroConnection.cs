using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Jalmevik.Forest
{
    /// <summary>
    /// Connection that reaches the server over one Tero socket to host and port. The first
    /// request on a new socket is sAuthen (through access_token), which sets the token, corpid
    /// and Database for the requests after it.
    /// </summary>
    public class TeroConnection : BaseConnection
    {
        Tero.TeroClient _tero;

        public TeroConnection():base()
        {
            _tero = new Tero.TeroClient();
        }
        public override void Close()
        {
            _tero.Close();
            IsConnected = false;
        }

        public override void Open(string host, int port)
        {
            try
            {
                if (host == string.Empty) throw new Exception("服务器地址为空!");

                IsConnected = false;
                this.Server = host;
                this.Port = port.ToString();
                _tero.Connect(host, port);
                this.IsConnected = true;
            }
            catch
            {
                IsConnected = false;
                throw;
            }
        }

        /// <summary>
        /// Headers sent with every request: the caller's non-empty ones, then the fixed ones.
        /// </summary>
        private NameValueCollection GetHeaders()
        {
            NameValueCollection headers = new NameValueCollection();
            foreach (var kv in this.RequestHeaders)
            {
                if (string.IsNullOrEmpty(kv.Value as string)) continue;

                headers[kv.Key] = kv.Value as string;
            }
            headers["version"] = Version ?? "";
            headers["access_token"] = this.access_token ?? string.Empty;
            headers["corpid"] = this.corpid ?? string.Empty;
            headers["Database"] = this.Database ?? string.Empty;
            headers["Certificate"] = this.Certificate ?? "";
            headers["devid"] = (BaseConnection.deviceid) ?? "";
            headers["appname"] = NoName.ModuleFileName ?? "";
            headers["apptime"] = NoName.ModuleModitime ?? "";
            return headers;
        }

        /// <summary>
        /// Sends one JSON request and leaves the reply in Result. Server errors are rethrown as
        /// ServerWarningException, WarningException or plain Exception, chosen by the reply's
        /// "type" field. A transport failure closes the socket, so the next request reopens it.
        /// </summary>
        public override bool ForestGetString(string method, xdicstring dic)
        {
            Tero.TeroResponse tResponse = null;
            this.ErrorMessage = string.Empty;
            this.IsCompleted = 0;
            if (!IsConnected) Open();
            NameValueCollection headers = GetHeaders();
            _tero.ReadTimeout = 600;
            // A second call while one is running gets a warning and leaves the first call's flag.
            if (IsWorking) throw new WarningException("程序运行中");
            this.IsWorking = true;
            try
            {
                method = method.Replace("Token/", "");
                tResponse = _tero.GetResponse(method, headers, JsonHelper.to_string(dic));
            }
            catch (WarningException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ErrorLog.save_exception(ex);
                this.access_token = null;
                if (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    _tero.Close();
                    this.IsConnected = false;
                }
                throw;
            }
            finally
            {
                this.IsWorking = false;
            }

            bool ok = TakeResponse(tResponse);
            this.IsCompleted = 1;
            return ok;
        }

        public override bool ForestGetFile(string filetype, string filename,
                string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null)
        {
            if (!IsConnected) Open();
            NameValueCollection headers = GetHeaders();
            headers["FileName"] = filename;
            headers["FileType"] = filetype;
            _tero.ReadTimeout = 6000;

            Tero.TeroResponse tResponse;
            tResponse = _tero.GetResponse("getfile", headers, null, false);
            progress?.Invoke(Tero.TeroResponse.ProgressStage.Head, tResponse.BodyLength);
            if (tResponse.StatusCode != 200)
            {
                // The error body is read off the socket so the next request starts clean.
                this.ErrorMessage = tResponse.Body;
                return false;
            }

            tResponse.ReadFile(localfilename);
            return true;
        }

        /// <summary>
        /// Runs the blocking download on a pool thread, then writes the file. The status code is
        /// not checked; the caller gets the response to inspect.
        /// </summary>
        public override async Task<Tero.TeroResponse> GetFileAsync(string filetype, string serverfilename,
                string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null)
        {
            if (!IsConnected) Open();
            NameValueCollection headers = GetHeaders();
            headers["FileName"] = serverfilename;
            headers["FileType"] = filetype;
            var res = await Task.Run(() => _tero.GetResponse("getfile", headers, null, false));
            progress?.Invoke(Tero.TeroResponse.ProgressStage.Head, res.BodyLength);
            res.ReadFile(localfilename, progress);
            return res;
        }

        /// <summary>
        /// Copies the settings and credentials into a new, unopened connection.
        /// </summary>
        public override object Clone()
        {
            TeroConnection d = new TeroConnection();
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
