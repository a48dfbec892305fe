using System.Collections;
using System.Text;
using System.Web;

namespace g
{
    public static class xapiwin
    {
        /// <summary>
        /// 把 dictionary 转为 a=1&amp;b=2 形式的查询串，键和值按 encoding 做 url 编码；null 值为空串
        /// </summary>
        public static string dic2qs(IDictionary dic, Encoding encoding)
        {
            StringBuilder buff = new StringBuilder();
            foreach (DictionaryEntry e in dic)
            {
                buff.Append(HttpUtility.UrlEncode(e.Key.ToString(), encoding)).Append('=').Append(HttpUtility.UrlEncode(e.Value?.ToString() ?? string.Empty, encoding)).Append('&');
            }
            // Drops the trailing '&'; an empty dictionary gives an empty string.
            if (buff.Length > 0) buff.Length--;
            return buff.ToString();
        }
    }
}
