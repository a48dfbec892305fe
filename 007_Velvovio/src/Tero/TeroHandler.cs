/*
 * Base class for action handlers. OnInit must run before Request or Response is used, because both
 * read through Context. OnLoad and OnUnload are empty hooks for subclasses, and OnFlush flushes
 * the response.
 */
using System.Collections.Concurrent;
using Velvovio.Logging;
using Velvovio;
using Tero;
namespace Tero
{
    public abstract class TeroHandler
    {
        public TeroContext Context { get; private set; }
        public TeroRequest Request => this.Context.Request;
        public TeroResponse Response => this.Context.Response;
        internal void OnInit(TeroContext context)
        {
            this.Context = context;
        }
        internal void OnFlush()
        {
            this.Response.flush();
        }
        protected internal virtual void OnLoad()
        {
        }

        protected internal virtual void OnUnload()
        {
        }
    }
}
