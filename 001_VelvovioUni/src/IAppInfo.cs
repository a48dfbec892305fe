/*
 * Defines the build-string contract that AppInfo reads through its lazily created AppInfoImpl.
 */
namespace Velvovio.Uni
{
    public interface IAppInfo
    {

        string BuildString { get; }
    }

}
