using System;
using System.IO;
using System.Threading.Tasks;
using Jalmevik.Ava;

namespace Jalmevik
{
    /// <summary>
    /// Hot-update packages. Every package is built into this program, so the named types are
    /// made from this assembly and no package is kept locally.
    /// </summary>
    public static class Hots
    {
        public class HotInfo
        {
            public DateTime? LocalTime;
            public DateTime? RemoteTime;
        }

        static HotInfo _info = null;

        /// <summary>
        /// Creates typeName from this assembly; null when no such type exists.
        /// </summary>
        public static Task<object> CreateInstance(string appName, string version, string assemblyName, string typeName)
        {
            var type = typeof(Hots).Assembly.GetType(typeName);
            return Task.FromResult(type == null ? null : Activator.CreateInstance(type));
        }

        /// <summary>
        /// The local version is the time of the program file in use; no remote version is known.
        /// </summary>
        public static Task<HotInfo> GetInfo()
        {
            _info ??= new HotInfo { LocalTime = File.GetLastWriteTime(typeof(Hots).Assembly.Location) };
            return Task.FromResult(_info);
        }

        public static void Reset()
        {
            _info = null;
        }
    }

    /// <summary>
    /// Loads the program's start page again.
    /// </summary>
    public static class StubView
    {
        public static async Task load(IIINavigation navigation)
        {
            var entry = await Hots.CreateInstance(ForestApp.AppName, "1a", "SSPOS", "SSPOS.EntryMain") as SSPOS.IEntry;
            navigation.SetMain(await entry.getmainpage());
        }
    }
}
