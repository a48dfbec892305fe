/*
 * Client contract: send an action with a body and get a TeroResponse back.
 */
using Tero;

namespace Velvovio;

public interface IClient : IDisposable
{
    TeroResponse GetResponse(string action, string body);
    void Close();
}
