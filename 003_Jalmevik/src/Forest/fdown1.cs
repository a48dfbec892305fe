/*
 * Declares fdown1, an empty class in the Jalmevik.Forest namespace.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Jalmevik.Forest
{
    class fdown1
    {
    }
}
