/*
 * Holds the settings fetch passes to the caller's callback. These are the method, URL, string
 * data, extra headers, and the done and fail callbacks, which receive the body and headers, and on
 * failure a status.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace g
{
    public class xhttpoptions
    {
        public string method { get; set; } = "GET";
        public string url { get; set; } = null;
        public object data { get; set; } = null;
        public NameValueCollection headers { get; } = new NameValueCollection();

        public Action<string, NameValueCollection> done { get; set; } = null;
        public Action<string, NameValueCollection, HttpStatusCode> fail { get; set; } = null;
    }
}
