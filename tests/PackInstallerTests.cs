/*
 * Tests PackInstaller.Install with the StandIn pack, in which a.txt holds "new a" and b.txt holds
 * "new b". xUnit builds a new instance for each test, so each test gets a freshly fetched manifest
 * and a new temp game folder with an old b.txt and a file named by the first remove entry. Install
 * returns a backup folder that receives replaced and removed files at the same relative paths. A
 * wrong hash must throw PackVerificationException and leave the folder as it was. A remove entry
 * that climbs out of the folder must throw InvalidDataException.
 */
using System;
using System.IO;
using Xunit;

namespace InfinityInstaller.Tests
{
    public class PackInstallerTests : IClassFixture<StandIn>
    {
        readonly Manifest _manifest;
        readonly string _game = Temp.Folder();

        public PackInstallerTests(StandIn server)
        {
            // Both sources name the same server, so the first try suffices. The error is not
            // checked, so a failed fetch shows up as a null manifest on the lines below.
            Manifest.Sources[0] = Manifest.Sources[1] = server.Url;
            _manifest = Manifest.Fetch(out string error);
            File.WriteAllText(Path.Combine(_game, "b.txt"), "old b");
            // Remove[0] from manifest.json is used directly as a file name in the game folder.
            File.WriteAllText(Path.Combine(_game, _manifest.Remove[0]), "blocker");
        }

        /// <summary>
        /// Path.Combine uses the platform separator, so removal and backup are also checked for a
        /// path one folder deep.
        /// </summary>
        static readonly string Nested = Path.Combine("sub", "c.dll");

        [Fact]
        public void Install_extracts_the_pack_and_backs_up_what_it_replaces()
        {
            Directory.CreateDirectory(Path.Combine(_game, "sub"));
            File.WriteAllText(Path.Combine(_game, Nested), "nested");
            // Changing Remove is confined to this test, because the constructor fetches a new
            // manifest for each one.
            _manifest.Remove = new[] { _manifest.Remove[0], Nested };
            // The progress callback is ignored.
            string backup = new PackInstaller((text, percent) => { }).Install(_manifest, _game);

            Assert.Equal("new a", File.ReadAllText(Path.Combine(_game, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(_game, "b.txt")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(backup, "b.txt")));
            Assert.False(File.Exists(Path.Combine(_game, _manifest.Remove[0])));
            Assert.Equal("blocker", File.ReadAllText(Path.Combine(backup, _manifest.Remove[0])));
            Assert.False(File.Exists(Path.Combine(_game, Nested)));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(backup, Nested)));
        }

        [Fact]
        public void Install_refuses_a_bad_hash_and_names_outside_the_folder()
        {
            var installer = new PackInstaller((text, percent) => { });
            string hash = _manifest.Pack.Sha256;
            // Sixty-four zeros have the length of a hex SHA-256, so only the value is wrong.
            _manifest.Pack.Sha256 = new string('0', 64);
            Assert.Throws<PackVerificationException>(() => installer.Install(_manifest, _game));
            // Listing the folder checks that nothing was added or removed before the throw. The
            // expected order assumes Remove[0] sorts after "b.txt" ordinally.
            string[] left = Array.ConvertAll(Directory.GetFileSystemEntries(_game), Path.GetFileName);
            Array.Sort(left, StringComparer.Ordinal);
            Assert.Equal(new[] { "b.txt", _manifest.Remove[0] }, left);
            Assert.Equal("old b", File.ReadAllText(Path.Combine(_game, "b.txt")));

            // Restores the right hash, so the next throw can come only from the "../x" entry.
            _manifest.Pack.Sha256 = hash;
            _manifest.Remove = new[] { "../x" };
            Assert.Throws<InvalidDataException>(() => installer.Install(_manifest, _game));
        }
    }
}
