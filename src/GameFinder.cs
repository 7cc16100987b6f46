/*
 * Finds a Steam game folder by reading only the registry and disk. Detect gets the Steam root from
 * SteamPath and expands it into library folders through SteamLibraries. It returns the first
 * library whose steamapps\common holds the game folder, or else the default Program Files (x86)
 * Steam location. LooksLikeGame works on its own: it tests a folder the user picked against marker
 * names that the caller supplies.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace InfinityInstaller
{
    /// <summary>
    /// Working out where the official game is installed. Nothing here changes that install.
    /// </summary>
    public static class GameFinder
    {
        /// <summary>
        /// Folder name looked up under steamapps\common in each Steam library in turn.
        /// </summary>
        const string GameFolderName = "AdventureQuest Worlds Unity Playtest";

        /// <summary>The Steam install of AE, wherever Steam's libraries have it — or null.</summary>
        public static string Detect()
        {
            // SteamLibraries is lazy, so reading the library file stops at the first hit, and the
            // Steam root is tried before any extra library.
            foreach (string library in SteamLibraries())
            {
                string candidate = Path.Combine(library, "steamapps", "common", GameFolderName);
                if (Directory.Exists(candidate)) return candidate;
            }

            // Used when the registry gives no Steam path or no library holds the game; the result
            // is null if this folder is missing too.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                           "Steam", "steamapps", "common", GameFolderName);
            return Directory.Exists(fallback) ? fallback : null;
        }

        /// <summary>Does this folder hold an AE install? Pack markers confirm it.</summary>
        public static bool LooksLikeGame(string folder, IEnumerable<string> markers)
        {
            // An empty marker list gives false, so at least one marker has to exist as a file or
            // folder for a match.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            foreach (string marker in markers)
            {
                string path = Path.Combine(folder, marker);
                if (File.Exists(path) || Directory.Exists(path)) return true;
            }
            return false;
        }

        static IEnumerable<string> SteamLibraries()
        {
            string steam = SteamPath();
            // With no Steam install the sequence is empty and Detect goes straight to its
            // fallback.
            if (steam == null) yield break;

            yield return steam;

            string vdf;
            string vdfPath = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            // A missing or unreadable library file ends the sequence after the Steam root alone.
            try { vdf = File.ReadAllText(vdfPath); }
            catch (IOException) { yield break; }
            catch (UnauthorizedAccessException) { yield break; }

            // The file is Valve's KeyValues text; "path" entries are all we need, so this is not a parser.
            foreach (Match m in Regex.Matches(vdf, "\"([A-Za-z]:\\\\[^\"]*)\""))
            {
                // Only quoted values that start with a drive letter and an escaped backslash are
                // captured, so other keys are skipped; D:\\SteamLibrary becomes D:\SteamLibrary
                // here.
                string library = m.Groups[1].Value.Replace("\\\\", "\\");
                if (Directory.Exists(library)) yield return library;
            }
        }

        static string SteamPath()
        {
            // The current-user hive and the native key are tried first; any failure to open or
            // read a key is swallowed and the next combination is tried.
            RegistryKey[] hives = { Registry.CurrentUser, Registry.LocalMachine };
            string[] keys = { @"Software\Valve\Steam", @"Software\Wow6432Node\Valve\Steam" };
            foreach (RegistryKey hive in hives)
                foreach (string key in keys)
                    try
                    {
                        using (RegistryKey k = hive.OpenSubKey(key))
                        {
                            // SteamPath is preferred over InstallPath; the null-conditional turns
                            // a missing key into null instead of an exception.
                            string path = k?.GetValue("SteamPath") as string ?? k?.GetValue("InstallPath") as string;
                            // Forward slashes in the stored value become backslashes so later
                            // Path.Combine results use one separator style.
                            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path.Replace('/', '\\');
                        }
                    }
                    catch (Exception) { }
            return null;
        }
    }
}
