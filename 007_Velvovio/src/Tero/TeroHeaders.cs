/*
 * Header collection: a NameValueCollection with no added members.
 */
using System.Collections.Specialized;
namespace Tero
{
    public class TeroHeaders : NameValueCollection
    {
    }
}
