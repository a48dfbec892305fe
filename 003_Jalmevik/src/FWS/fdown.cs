using System.Collections.Specialized;
using System.Net.Http;

namespace Jalmevik.FWS;

public class fdown
{
    /// <summary>
    /// Downloads through HttpClient rather than the raw socket used by fclient; each header in the
    /// collection is copied onto the request. A status other than success returns false without
    /// touching the local file; otherwise the method returns true once the body is copied.
    /// </summary>
    public static async Task<bool> DownloadFileAsync(string host, string port, string filetype, string filename, string localfilename, NameValueCollection headers)
    {
        using HttpClient http_client = new();
        string url = $"http://{host}:{port}/Server/Token/GetFile";
        using HttpRequestMessage req = new(HttpMethod.Get, url);
        foreach (string header in headers)
        {
            req.Headers.Add(header, headers[header]);
        }
        using HttpResponseMessage res = await http_client.SendAsync(req);
        if (!res.IsSuccessStatusCode) return false;
        using Stream s1 = await res.Content.ReadAsStreamAsync();
        using FileStream fs = File.Create(localfilename);
        // File.Create truncates, so a shorter download over an existing file leaves none of its
        // old tail bytes after the new content.
        await s1.CopyToAsync(fs);
        fs.Close();
        return true;
    }
}
