/*
 * Supplies hard-coded version and build strings through the IAppInfo interface.
 */
using Velvovio.Uni;

namespace Jalmevik.Ava;

class AppInfoImpl: IAppInfo
{
    public string VersionString { get { return "1.0.123"; } }
    public string BuildString { get { return "123"; } }
}
