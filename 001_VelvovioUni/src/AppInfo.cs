/*
 * Forwards a static build-string lookup to an IAppInfo implementation created on first access.
 */
namespace Velvovio.Uni;

public static class AppInfo
{
    #region Fields

    static IAppInfo impl;

    #endregion

    #region Properties

    public static string BuildString => current.BuildString;

    static IAppInfo current => impl ?? (impl = new AppInfoImpl());

    #endregion

}
