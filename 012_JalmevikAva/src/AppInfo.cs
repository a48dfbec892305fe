using Velvovio.Uni;

namespace Jalmevik.Ava;

/// <summary>
/// Version text of the app, read through AppInfoImpl.
/// </summary>
public static class AppInfo
{
    static IAppInfo impl;

    public static string BuildString => current.BuildString;

    static IAppInfo current => impl ?? (impl = new AppInfoImpl());
}
