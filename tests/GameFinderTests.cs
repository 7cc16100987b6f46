/*
 * Checks GameFinder's two ways of locating the game. LooksLikeGame must accept a folder that holds
 * any one marker, as a file or as a folder, and reject a folder without one or a path that does
 * not exist. Detect must find the game under the Steam path named by the current user's registry.
 * The second test writes that real HKCU value and puts the old one back afterwards.
 */
using Microsoft.Win32;
using System.IO;
using Xunit;

namespace InfinityInstaller.Tests
{
    public class GameFinderTests
    {
        [Fact]
        public void LooksLikeGame_needs_an_existing_folder_holding_a_marker_file_or_folder()
        {
            string[] markers = { "Game.exe", "Game_Data" };
            string withFile = Temp.Folder(), withFolder = Temp.Folder(), without = Temp.Folder();
            File.WriteAllText(Path.Combine(withFile, "Game.exe"), "");
            Directory.CreateDirectory(Path.Combine(withFolder, "Game_Data"));
            File.WriteAllText(Path.Combine(without, "other.exe"), "");

            Assert.True(GameFinder.LooksLikeGame(withFile, markers));
            Assert.True(GameFinder.LooksLikeGame(withFolder, markers));
            Assert.False(GameFinder.LooksLikeGame(without, markers));
            Assert.False(GameFinder.LooksLikeGame(Path.Combine(without, "missing"), markers));
        }

        [Fact]
        public void Detect_finds_the_game_in_the_Steam_folder_the_registry_names()
        {
            string steam = Temp.Folder();
            // The game is expected at steamapps/common/<game folder name> under the Steam path.
            string game = Path.Combine(steam, "steamapps", "common", "AdventureQuest Worlds Unity Playtest");
            Directory.CreateDirectory(game);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                // Keeps any existing SteamPath so that the finally block can restore it, or delete
                // the value if there was none.
                object old = key.GetValue("SteamPath");
                key.SetValue("SteamPath", steam);
                try
                {
                    // Both sides go through GetFullPath so that differences in separators or
                    // relative parts don't make equal paths compare unequal.
                    Assert.Equal(Path.GetFullPath(game), Path.GetFullPath(GameFinder.Detect()));
                }
                finally
                {
                    if (old == null) key.DeleteValue("SteamPath"); else key.SetValue("SteamPath", old);
                }
            }
        }
    }
}
