/*
 * Describes the server's JSON setup manifest and fetches it. Fetch tries Sources in order and
 * returns the first manifest that Download can retrieve and parse. Each failure is kept, and only
 * the last one's message is reported when every source fails. A manifest without a pack URL counts
 * as a failure, so the next source is tried.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace InfinityInstaller
{
    /// <summary>The client pack as the server publishes it. Field names match the server's JSON.</summary>
    [DataContract]
    public class PackFile
    {
        /// <summary>
        /// Both Pack and Loader use this shape; Size stands in for the download length when the
        /// response gives none, and an empty Sha256 skips verification.
        /// </summary>
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "manifest_version")] public int ManifestVersion { get; set; }
        [DataMember(Name = "pack")] public PackFile Pack { get; set; }
        [DataMember(Name = "loader")] public PackFile Loader { get; set; }
        /// <summary>
        /// Relative names; a folder counts as a game install if any one of them exists there.
        /// </summary>
        [DataMember(Name = "game_markers")] public string[] GameMarkers { get; set; }
        /// <summary>
        /// Relative paths moved into the backup folder before extraction; null is treated as an
        /// empty list.
        /// </summary>
        [DataMember(Name = "remove")] public string[] Remove { get; set; }
        [DataMember(Name = "revert_marker")] public string RevertMarker { get; set; }

        /// <summary>Primary first, then the fallback.</summary>
        public static readonly string[] Sources = Environment.GetEnvironmentVariable("MANIFEST_SOURCES")?.Split(';') ?? new[]
        {
            "https://manifest.example/setup/manifest",
            "https://manifest-mirror.example/setup/manifest",
        };

        public static Manifest Fetch(out string error)
        {
            error = null;
            Exception last = null;
            foreach (string source in Sources)
            {
                try { return Download(source); }
                catch (Exception ex) { last = ex; }
            }
            // An empty Sources list means no attempt was made, which gives the fixed message.
            error = last == null ? "No manifest source answered." : last.Message;
            return null;
        }

        static Manifest Download(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "InfinityServer-Setup";
            // Timeout is in milliseconds, so a response has 20 seconds to start.
            request.Timeout = 20000;

            using (WebResponse response = request.GetResponse())
            using (Stream body = response.GetResponseStream())
            using (MemoryStream buffer = new MemoryStream())
            {
                // The body is buffered in memory and rewound so the serializer reads from the
                // start.
                body.CopyTo(buffer);
                buffer.Position = 0;
                var serializer = new DataContractJsonSerializer(typeof(Manifest));
                var manifest = (Manifest)serializer.ReadObject(buffer);

                // Throwing here makes Fetch treat a pack-less manifest like a network error and
                // try the next source.
                if (manifest == null || manifest.Pack == null || string.IsNullOrEmpty(manifest.Pack.Url))
                    throw new InvalidDataException("The server did not offer a client pack.");
                return manifest;
            }
        }
    }
}
