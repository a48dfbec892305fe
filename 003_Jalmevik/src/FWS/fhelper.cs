/*
 * URL-encodes and decodes strings, in UTF-8 unless told otherwise, and joins a string dictionary
 * into an application/x-www-form-urlencoded body.
 */
using System.Text;
using System.Web;
using g;

namespace Jalmevik.FWS;

internal static class fhelper
{
    public static string? urlEncode(string str)
    {
        return urlEncode(str, Encoding.UTF8);
    }

    public static string? urlEncode(string str, Encoding encoding)
    {
        // A null input returns null instead of reaching HttpUtility.
        if (str == null) return null;
        return HttpUtility.UrlEncode(str, encoding);
    }

    public static string? urlDecode(string str)
    {
        return urlDecode(str, Encoding.UTF8);
    }

    public static string? urlDecode(string str, Encoding encoding)
    {
        if (str == null) return null;
        return HttpUtility.UrlDecode(str, encoding);
    }

    /// <summary>
    /// Keys and values are encoded in UTF-8, e.g. {a: 1, b: x y} gives a=1&amp;b=x+y; an empty
    /// dictionary gives an empty string.
    /// </summary>
    public static string dic_to_urlencoded(xdicstring dic)
    {
        StringBuilder text = new StringBuilder();
        foreach (var pair in (Dictionary<string, string>)dic)
        {
            text.Append(urlEncode(pair.Key)).Append('=').Append(urlEncode(pair.Value)).Append('&');
        }
        if (text.Length > 0) text.Length--; // & 删了
        return text.ToString();
    }
}
