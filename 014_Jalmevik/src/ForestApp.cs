/*
 * Keeps application state in static members: the application name, a device id computed once per
 * process and cached, base data tables for display lookups, and access to the settings dictionary
 * SessionInfo.sInfo. filldevinfo writes device fields into a request xdic and also moves the
 * shared ApiClient base address to the api_url setting; fillbindinfo calls it and then adds the
 * host name and adapter address. HostOf and UrlOf map host names written in code to addresses from
 * the settings, falling back to this machine. SetConfig writes one key and saves the whole
 * settings dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using g;

namespace Jalmevik
{
    /// <summary>
    /// 应用程序信息：应用名称、设备号、基础资料和配置项。
    /// 配置项存于设置文件（SessionInfo.sInfo）。
    /// </summary>
    public static class ForestApp
    {
        /// <summary>
        /// null means the id has not been computed yet; DevID fills it on first read and returns
        /// the cached value after that.
        /// </summary>
        static string _DevID = null;

        /// <summary>
        /// 应用名称，默认为程序文件名。
        /// </summary>
        public static string AppName { get; set; } = NoName.ModuleFileName;

        /// <summary>
        /// 本机的设备号：machine-id（没有时用主机名）的 md5，同一台机器总是相同。
        /// 设置文件以它为密钥加密。
        /// </summary>
        public static string DevID
        {
            get
            {
                if (_DevID == null)
                {
                    string id = string.Empty;
                    try
                    {
                        // A missing or unreadable machine-id file is not an error: id stays empty
                        // and the host name is hashed instead.
                        if (File.Exists("/etc/machine-id")) id = File.ReadAllText("/etc/machine-id").Trim();
                    }
                    catch { }
                    if (id == string.Empty) id = xapi.host_name;
                    _DevID = xapi.md5(id);
                }
                return _DevID;
            }
        }

        /// <summary>
        /// 基础资料（d_dddw_sys_organ 等），每行有 code 和 name，供显示转换用。
        /// </summary>
        public static Dictionary<string, IEnumerable<xdic>> BaseInfo { get; set; } = new Dictionary<string, IEnumerable<xdic>>();

        /// <summary>
        /// 在请求中填入本机信息：devid、appname、apptime。
        /// api 服务的地址取配置项 api_url（没有时不变，默认本机）。
        /// </summary>
        public static void filldevinfo(xdic dic)
        {
            dic["devid"] = DevID;
            dic["appname"] = AppName;
            dic["apptime"] = NoName.ModuleModitime;

            string url = GetConfigString("api_url");
            // This changes shared client state: the base address applies to every later api call,
            // not just this request, and is left as it was when api_url is unset.
            if (!string.IsNullOrEmpty(url)) global::Data.Extensions.ApiClient.BaseUrl = url;
        }

        /// <summary>
        /// 在绑定设备的请求中填入本机信息：filldevinfo 的各项，再加主机名和网卡地址。
        /// </summary>
        public static void fillbindinfo(xdic dic)
        {
            filldevinfo(dic);
            dic["Workstation"] = xapi.host_name;
            try
            {
                // When the adapter address cannot be read, the request goes out without a Mac
                // entry.
                dic["Mac"] = xapi.mac_addr;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 配置项的值，没有时为 null。
        /// </summary>
        public static string GetConfigString(string key)
        {
            object value = SessionInfo.sInfo?[key];
            if (value == null) return null;
            return value.ToString();
        }

        /// <summary>
        /// 代码中写定的主机名，由设置文件中以该主机名为键的项指向实际地址；没有时为本机 127.0.0.1。
        /// IP 地址与 localhost 不变。
        /// </summary>
        public static string HostOf(string host)
        {
            if (string.IsNullOrEmpty(host) || host == "localhost" || System.Net.IPAddress.TryParse(host, out _)) return host;
            return GetConfigString(host) ?? "127.0.0.1";
        }

        /// <summary>
        /// 把 url 的主机换成 HostOf 给出的地址；该地址是 http(s)://主机:端口 时，协议与端口也随之替换。
        /// </summary>
        public static string UrlOf(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return url;
            string host = HostOf(uri.Host);
            if (Uri.TryCreate(host, UriKind.Absolute, out Uri to) && to.Scheme.StartsWith("http"))
                return new UriBuilder(uri) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri.ToString();
            return new UriBuilder(uri) { Host = host }.Uri.ToString();
        }

        /// <summary>
        /// 配置项的 bool 值（true/yes/y/1），没有时为 false。
        /// </summary>
        public static bool GetConfigBool(string key)
        {
            return xapi.sbool(GetConfigString(key));
        }

        /// <summary>
        /// 设置配置项并保存设置文件。
        /// </summary>
        public static void SetConfig(string key, object value)
        {
            if (SessionInfo.sInfo == null) SessionInfo.sInfo = new xdic();
            SessionInfo.sInfo[key] = value;
            // The whole dictionary is saved on every call, so setting several keys writes the file
            // several times.
            SessionInfo.Save(SessionInfo.sInfo);
        }
    }
}
