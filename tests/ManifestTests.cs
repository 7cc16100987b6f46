/*
 * Tests Manifest.Fetch against the SetupServer.exe process that the StandIn fixture starts. The
 * tests write the static Manifest.Sources array, whose first two entries serve as primary and
 * mirror. Each test sets both entries because the array is shared. Fetch reports failure through a
 * null result and its out error.
 */
using System.Security.Cryptography;
using Xunit;

namespace InfinityInstaller.Tests
{
    public class ManifestTests : IClassFixture<StandIn>
    {
        readonly StandIn _server;

        public ManifestTests(StandIn server) { _server = server; }

        [Fact]
        public void Fetch_falls_back_to_the_mirror_when_the_primary_is_dead()
        {
            // FreePort returns a port that was free a moment ago and that nothing listens on now,
            // so this source cannot answer and Fetch has to move on to the mirror.
            Manifest.Sources[0] = "http://127.0.0.1:" + StandIn.FreePort() + "/none";
            Manifest.Sources[1] = _server.Url;

            Manifest manifest = Manifest.Fetch(out string error);

            Assert.Null(error);
            // The server builds the pack url from the same prefix as the manifest url, so only the
            // last path part differs.
            Assert.Equal(_server.Url.Replace("/setup/manifest", "/setup/client.zip"), manifest.Pack.Url);
            // Downloads the pack and checks its size and its lowercase hex SHA-256 against the
            // manifest, the format SetupServer writes.
            byte[] zip = new System.Net.WebClient().DownloadData(manifest.Pack.Url);
            Assert.Equal(zip.Length, manifest.Pack.Size);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(System.BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant(), manifest.Pack.Sha256);
            // The markers and the revert marker come from the manifest.json beside
            // SetupServer.exe, not from the server code.
            Assert.Equal(new[] { "AdventureQuest Worlds Infinity.exe" }, manifest.GameMarkers);
            Assert.Equal("UserData/infinity_api.txt", manifest.RevertMarker);
        }

        [Fact]
        public void Fetch_returns_null_and_an_error_when_no_source_answers()
        {
            Manifest.Sources[0] = "http://127.0.0.1:" + StandIn.FreePort() + "/none";
            Manifest.Sources[1] = "http://127.0.0.1:" + StandIn.FreePort() + "/none";

            Assert.Null(Manifest.Fetch(out string error));
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
