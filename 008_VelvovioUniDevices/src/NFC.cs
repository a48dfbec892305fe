/*
 * Declares an empty NFC class with no members in this namespace.
 */
namespace Velvovio.Uni.Devices
{
    public class NFC
    {
    }
}
