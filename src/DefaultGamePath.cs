/*
 * Looks for the game's install folder. It tries a fixed list of common Steam paths, then every
 * library folder that Steam records for the current user, and takes the first folder that holds
 * the game executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataPngInstaller
{
    internal static class DefaultGamePath
    {
        public const string Fallback = @"E:\SteamLibrary\steamapps\common\Rob Run";

        /// <summary>
        /// Candidates are tried in the order they were added, after removing duplicates ignoring
        /// case, so the fixed paths win over libraries found through the registry. An I/O error on
        /// one candidate moves on to the next, and null means none matched.
        /// </summary>
        public static string Find()
        {
            var candidates = new List<string>();
            candidates.Add(Fallback);
            candidates.Add(@"C:\Program Files (x86)\Steam\steamapps\common\Rob Run");
            candidates.Add(@"C:\Program Files\Steam\steamapps\common\Rob Run");
            candidates.Add(@"D:\SteamLibrary\steamapps\common\Rob Run");
            candidates.Add(@"E:\Steam\steamapps\common\Rob Run");
            foreach (var lib in SteamLibraries())
            {
                candidates.Add(Path.Combine(lib, @"steamapps\common\Rob Run"));
            }
            foreach (var c in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (Directory.Exists(c) && File.Exists(Path.Combine(c, Program.GameExe)))
                    {
                        return c;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// This is a lazy iterator, so the registry and libraryfolders.vdf are read only when Find
        /// enumerates it. A missing key, a missing file or a read error ends the sequence empty
        /// instead of throwing.
        /// </summary>
        private static IEnumerable<string> SteamLibraries()
        {
            string steamPath = null;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        steamPath = key.GetValue("SteamPath") as string;
                    }
                }
            }
            catch { }
            if (string.IsNullOrEmpty(steamPath)) yield break;

            var vdf = Path.Combine(steamPath, @"steamapps\libraryfolders.vdf");
            if (!File.Exists(vdf)) yield break;
            string text;
            try { text = File.ReadAllText(vdf); }
            catch { yield break; }
            // Captures the quoted value after each "path" key and allows backslash escapes inside
            // it. Doubled backslashes are then collapsed, so a stored D:\\Games becomes D:\Games.
            // Folders that no longer exist are left out.
            foreach (Match m in Regex.Matches(text, @"""path""\s*""((?:\\.|[^""\\])*)"""))
            {
                var p = m.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(p)) yield return p;
            }
        }
    }
}
