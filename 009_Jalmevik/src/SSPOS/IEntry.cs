using System.Threading.Tasks;
using Jalmevik.Ava;

namespace SSPOS
{
    /// <summary>
    /// Start of the program: returns the first page to show.
    /// </summary>
    public interface IEntry
    {
        Task<IIIView> getmainpage();
    }
}
