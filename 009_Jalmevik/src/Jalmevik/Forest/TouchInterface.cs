/*
 * Declares an awaitable key handler taking a character code and returning a bool.
 */
using System.Threading.Tasks;

namespace Jalmevik.Forest
{
    public interface TouchInterface
    {
        Task<bool> OnKeyTyped(int ch);
    }
}
