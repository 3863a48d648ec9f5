/*
 * Loads the brand logo and icon, preferring a manifest resource embedded in the running assembly
 * and falling back to a file in an Assets folder beside the executable. The raw bytes of each
 * asset are cached once found, under one shared lock, while every Load call builds a new Image or
 * Icon from those bytes. Any failure ends in a null result rather than an exception.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Optimizer.Utils
{
    public static class BrandAssets
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays null until a source yields bytes; a miss caches nothing, so the next call searches
        /// again.
        /// </summary>
        private static byte[] _logoBytes;
        private static byte[] _iconBytes;

        public static string LogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "brand_logo.png");
        public static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "lanvoto.ico");

        public static Image LoadLogo()
        {
            try
            {
                var bytes = GetLogoBytes();
                if (bytes == null) return null;
                // GDI+ reads from the stream for the image's whole life, so it stays open; a
                // MemoryStream holds no handle and goes with the image.
                var stream = new MemoryStream(bytes);
                return Image.FromStream(stream);
            }
            catch
            {
                return null;
            }
        }

        public static Icon LoadIcon()
        {
            try
            {
                var bytes = GetIconBytes();
                if (bytes == null) return null;
                using var stream = new MemoryStream(bytes);
                return new Icon(stream);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] GetLogoBytes()
        {
            // The cache is checked here and again inside the lock, so concurrent first calls read
            // the source only once and later calls skip locking.
            if (_logoBytes != null) return _logoBytes;
            lock (Sync)
            {
                if (_logoBytes != null) return _logoBytes;
                _logoBytes = ReadEmbedded("brand_logo.png");
                if (_logoBytes != null) return _logoBytes;
                // With neither an embedded resource nor a file, the method returns null; a read
                // error here is caught by LoadLogo, which then returns null.
                if (!File.Exists(LogoPath)) return null;
                _logoBytes = File.ReadAllBytes(LogoPath);
                return _logoBytes;
            }
        }

        private static byte[] GetIconBytes()
        {
            if (_iconBytes != null) return _iconBytes;
            lock (Sync)
            {
                if (_iconBytes != null) return _iconBytes;
                // Same embedded-then-file order as the logo; an exception here is caught by
                // LoadIcon.
                _iconBytes = ReadEmbedded("lanvoto.ico");
                if (_iconBytes != null) return _iconBytes;
                if (!File.Exists(IconPath)) return null;
                _iconBytes = File.ReadAllBytes(IconPath);
                return _iconBytes;
            }
        }

        private static byte[] ReadEmbedded(string fileName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Matches by suffix, case-insensitively, because manifest names carry a namespace
                // and folder prefix; any name ending in .Assets.brand_logo.png matches, and the
                // first match wins.
                var resourceName = assembly
                    .GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(".Assets." + fileName, StringComparison.OrdinalIgnoreCase));
                if (resourceName == null)
                {
                    return null;
                }

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    return null;
                }

                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }
}
