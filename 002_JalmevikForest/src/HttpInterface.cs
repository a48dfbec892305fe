/*
 * Declares a disposable contract whose only member is a settable sys_token dictionary.
 */
using System;

namespace Jalmevik.Forest
{
    using g;

    public interface HttpInterface : IDisposable
    {
        JsonDict sys_token { get; set; }
    }
}
