/*
 * Posts request bodies to an HTTP API rooted at BaseUrl and returns the responses. reqSync turns
 * an ObjectDictionary into JSON with JsonCodec, posts it with WebClient.UploadString and parses
 * the reply back into a dictionary. RequestAsync runs that same call on a pool task, while the
 * string overload and postText send raw text. IsDebugMode and BaseUrl are static, so every caller
 * shares them.
 */
using System;
using System.Text;
using System.Net;
using System.Threading.Tasks;

namespace Data.Extensions
{
	public class ApiClient
	{
		public static bool IsDebugMode { get; set; }

		/// <summary>
		/// api 服务的地址，由设置给出
		/// </summary>
		public static string BaseUrl { get; set; } = "http://127.0.0.1:7280";

		public static ObjectDictionary reqSync(string path, ObjectDictionary dicreq)
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				string data = JsonCodec.stringify(dicreq);
				if (IsDebugMode)
				{
					Console.WriteLine("API/ " + path + " REQ: " + data);
				}
				ObjectDictionary dicret;
				// Network and parse failures are caught here, so the caller receives a dictionary
				// holding the message under return_msg instead of an exception.
				try
				{
					string ret = wc.UploadString(BaseUrl + path, data);
					if (IsDebugMode)
					{
						Console.WriteLine("API/ " + path + " RES: " + ret);
					}
					dicret = JsonCodec.dictify(ret);
				}
				catch (Exception e)
				{
					if (IsDebugMode)
					{
						Console.WriteLine("API/ " + path + " ERR: " + e.Message);
					}
					dicret = new("return_msg", e.Message);
				}
				return dicret;
			}
		}

		public static async Task<ObjectDictionary> RequestAsync(string path, ObjectDictionary dicreq)
		{
			return await Task.Factory.StartNew(() => reqSync(path, dicreq));
		}

		public static async Task<string> RequestAsync(string path, string data)
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				return await wc.UploadStringTaskAsync(BaseUrl + path, data);
			}
		}

		public static string postText(string url, string data, string? contenttype = null)
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				if (contenttype != null)
				{
					wc.Headers["Content-Type"] = contenttype;
				}
				return wc.UploadString(url, data);
			}
		}
	}
}
