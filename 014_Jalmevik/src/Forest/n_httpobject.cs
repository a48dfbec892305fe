using System;
using System.Collections.Specialized;
using g;

namespace Jalmevik.Forest
{
    /// <summary>
    /// 简单的 http 调用
    /// </summary>
    public static class n_httpobject
    {
        /// <summary>
        /// 以 method（GET/POST）请求 url，content 为提交的内容，返回应答文本；
        /// 失败时为出错信息。
        /// </summary>
        public static string GetWebMethodResult(string url, string method, object headers, string content)
        {
            try
            {
                if (method == "GET") return xhttp.getText(url);
                return xhttp.postText(url, content, null, headers as NameValueCollection);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 按 UTF-8 作 url 编码。
        /// </summary>
        public static string urlencode(string text) => Jalmevik.FWS.fhelper.urlEncode(text);
    }
}
