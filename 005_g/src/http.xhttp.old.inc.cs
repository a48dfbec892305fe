/*
 * Extends xhttpresponse with the media type, error code and message that readText2 fills.
 */
namespace g
{
    public class xhttpresult : xhttpresponse
    {
        public string type { get; internal set; }
        public string errno { get; internal set; }
        public string errmsg { get; internal set; }
    }
}
