/*
 * Declares a disposable contract exposing a settable JSON token dictionary.
 */
using System;

namespace Jalmevik.Forest
{
    public interface HttpInterface : IDisposable
    {
        JsonDictionary sys_token { get; set; }
    }
}
