/*
 * Installs the downloaded pack into a game folder in a fixed order. It downloads to a new temp
 * staging folder, checks the SHA-256, and moves the manifest's Remove entries into a timestamped
 * backup folder. It then extracts the zip, copying each file it is about to overwrite into that
 * same backup first. Progress goes to the report callback as text and a percent, where -1 means
 * unknown. Any exception skips the remaining steps and reaches the caller; staging is deleted
 * either way, but changes already made to the game folder stay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace InfinityInstaller
{
    /// <summary>
    /// Lays the client pack over an existing AE install. It adds files and moves the names the
    /// manifest lists out of the way before extracting.
    ///
    /// Everything replaced is set aside in a dated folder inside the game folder, so nothing is lost.
    /// </summary>
    public class PackInstaller
    {
        readonly Action<string, int> _report;

        public PackInstaller(Action<string, int> report)
        {
            _report = report;
        }

        /// <summary>Download, verify and extract the pack. Returns the folder anything removed was moved to.</summary>
        public string Install(Manifest manifest, string gameFolder)
        {
            // A GUID in the name keeps separate runs from sharing a staging folder.
            string staging = Path.Combine(Path.GetTempPath(), "InfinityServer-Setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);

            try
            {
                string zip = Path.Combine(staging, "client.zip");
                Download(manifest.Pack, zip);
                // Verification comes before any change to the game folder, so a bad download
                // leaves the folder untouched.
                Verify(zip, manifest.Pack.Sha256);

                _report("Preparing the game folder...", -1);
                // The backup name is chosen even when nothing is removed; the folder only appears
                // once something is moved or copied into it.
                string backup = ClearBlockers(gameFolder, manifest.Remove ?? new string[0]);

                _report("Installing...", -1);
                Extract(zip, gameFolder, backup);

                return backup;
            }
            finally
            {
                // Cleanup failures are ignored so they never hide the install's own result or
                // exception.
                try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        void Download(PackFile file, string destination)
        {
            var request = (HttpWebRequest)WebRequest.Create(file.Url);
            request.UserAgent = "InfinityServer-Setup";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 120000;

            using (WebResponse response = request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = new FileStream(destination, FileMode.Create, FileAccess.Write))
            {
                // Content-Length is used when known; otherwise the manifest size is used, and if
                // that is 0 too the progress shows as marquee.
                long total = response.ContentLength > 0 ? response.ContentLength : file.Size;
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    received += read;
                    // The percent is received*100/total, capped at 100; 30 MB of 60 MB reports 50.
                    _report("Downloading... " + (received / 1048576.0).ToString("N1") + " MB",
                            total > 0 ? (int)Math.Min(100L, received * 100L / total) : -1);
                }
            }
        }

        void Verify(string path, string expected)
        {
            _report("Verifying the download...", -1);
            // An empty expected hash skips the check after the status has already been shown.
            if (string.IsNullOrEmpty(expected)) return;

            string actual;
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(path))
                actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();

            // The computed hash is lowercase hex without dashes, compared case-insensitively
            // against the trimmed expected value.
            if (!string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new PackVerificationException(
                    "The downloaded pack does not match what the server published, so nothing was installed. Try again; if it keeps happening, the download is being altered in transit.");
        }

        /// <summary>Move replaced files aside instead of deleting them — the player keeps an easy way back.</summary>
        string ClearBlockers(string gameFolder, IEnumerable<string> names)
        {
            // Local time to the second, formatted with the invariant culture so the name does not
            // depend on the user's regional settings.
            string backup = Path.Combine(gameFolder,
                "InfinityServer-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));

            // The trailing separator makes the prefix test reject sibling folders, such as Game2
            // when the root is Game.
            string root = EnsureTrailingSlash(Path.GetFullPath(gameFolder));
            foreach (string name in names)
            {
                string path = Path.GetFullPath(Path.Combine(gameFolder, name));
                // A name that escapes the folder through .. stops the whole install, and entries
                // moved before it stay in the backup.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The pack manifest names a file outside the game folder.");

                // Keeps the relative layout, so Mods\x.dll goes to the backup folder's Mods\x.dll.
                string moved = Path.Combine(backup, path.Substring(root.Length));
                // A name that exists as neither a file nor a folder is skipped without error.
                if (File.Exists(path)) { Directory.CreateDirectory(Path.GetDirectoryName(moved)); File.Move(path, moved); }
                else if (Directory.Exists(path)) { Directory.CreateDirectory(Path.GetDirectoryName(moved)); Directory.Move(path, moved); }
            }

            return backup;
        }

        void Extract(string zipPath, string gameFolder, string backup)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                int count = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    count++;
                    // Directory records are skipped; their folders get created when a file inside
                    // them is extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // directory record

                    string destination = Path.GetFullPath(Path.Combine(gameFolder, entry.FullName));
                    // Stops any entry whose path escapes the game folder, before anything is
                    // written for it.
                    if (!destination.StartsWith(EnsureTrailingSlash(Path.GetFullPath(gameFolder)), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The pack contains a file path outside the game folder.");

                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // The existing file is copied aside before the overwrite replaces it.
                    if (File.Exists(destination)) KeepOldCopy(destination, gameFolder, backup);
                    entry.ExtractToFile(destination, overwrite: true);

                    // The count includes directory records, so entry 3 of 12 reports 25.
                    _report("Installing... " + entry.FullName, count * 100 / Math.Max(archive.Entries.Count, 1));
                }
            }
        }

        /// <summary>The first copy under the backup folder is the one the install shipped with, so keep that one.</summary>
        static void KeepOldCopy(string target, string gameFolder, string backup)
        {
            // The path relative to the game folder, with leading separators removed.
            string relative = target.Substring(Path.GetFullPath(gameFolder).Length).TrimStart('\\', '/');
            string keep = Path.Combine(backup, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(keep));
            // File.Copy without overwrite would throw if this backup path already existed, for
            // example when the zip lists the same path twice, so the check skips it instead.
            if (!File.Exists(keep)) File.Copy(target, keep);
        }

        static string EnsureTrailingSlash(string path)
        {
            // A separator is added only if missing, so C:\ stays C:\.
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? path : path + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// A separate type so MainForm can show the message as written, without the generic prefix.
    /// </summary>
    public class PackVerificationException : Exception
    {
        public PackVerificationException(string message) : base(message) { }
    }
}
