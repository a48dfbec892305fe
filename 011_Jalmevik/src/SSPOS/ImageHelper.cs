/*
 * Loads bitmaps from Avalonia resources embedded in this assembly, addressed by an avares URI.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Reflection;

namespace SSPOS
{
    public class ImageHelper
    {
        private static readonly string asm = typeof(ImageHelper).Assembly.GetName().Name;

        /// <summary>
        /// The path is appended right after the assembly name, so it needs a leading slash, e.g.
        /// "/Assets/logo.png".
        /// </summary>
        public static Bitmap Load(string path) => new Bitmap(AssetLoader.Open(new Uri("avares://" + asm + path)));
    }
}
