using System.IO;
using System.Threading.Tasks;

namespace Jalmevik
{
    /// <summary>
    /// Program update from the settings screen. The package is fetched in the background at start
    /// (base_function.GetUpdatePackage) and installed by EntryMain.AutoUpdate.
    /// </summary>
    public static class AutoUpdater
    {
        static string PackFile => NoName.ApplicationPath + "\\Update\\" + NoName.ModuleFileName.Replace(".Desktop", "") + ".zip";

        /// <summary>
        /// True when a newer package is waiting to be installed.
        /// </summary>
        public static Task<bool> getversion()
        {
            return Task.FromResult(File.Exists(PackFile));
        }

        /// <summary>
        /// The package is already fetched at start; nothing more to download here.
        /// </summary>
        public static Task downloadapk()
        {
            return Task.CompletedTask;
        }

        public static void installupdate()
        {
            SSPOS.EntryMain.AutoUpdate();
        }
    }
}
