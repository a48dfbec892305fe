namespace Tero
{
    /// <summary>
    /// Request and Response.
    /// </summary>
    public class TeroContext
    {
        /// <summary>
        /// Tero Request
        /// </summary>
        public TeroRequest Request { get; }
        /// <summary>
        /// Tero Response
        /// </summary>
        public TeroResponse Response { get; }
        /// <summary>
        /// Binds one request to the response written for it.
        /// </summary>
        internal TeroContext(TeroRequest req, TeroResponse res)
        {
            this.Request = req;
            this.Response = res;
        }
    }
}
