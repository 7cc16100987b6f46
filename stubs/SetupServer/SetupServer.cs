// Stand-in for the setup server, which can't be had here; not the real server.
// `mono SetupServer.exe PORT PACKFOLDER` zips PACKFOLDER into a client pack and serves, on 127.0.0.1:PORT,
// GET /setup/manifest (the operator's manifest.json beside this file, plus the pack's url, size and sha256)
// and GET /setup/client.zip (the pack). Anything else is 404.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace SetupServer
{
    [DataContract]
    class Pack
    {
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    [DataContract]
    class ServedManifest
    {
        [DataMember(Name = "manifest_version")] public int ManifestVersion { get; set; }
        [DataMember(Name = "pack")] public Pack Pack { get; set; }
        [DataMember(Name = "game_markers")] public string[] GameMarkers { get; set; }
        [DataMember(Name = "remove")] public string[] Remove { get; set; }
        [DataMember(Name = "revert_marker")] public string RevertMarker { get; set; }
    }

    static class Program
    {
        const string ManifestPath = "/setup/manifest";
        const string PackPath = "/setup/client.zip";

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SetupServer.exe PORT PACKFOLDER");
                return 2;
            }
            string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";

            string zip = Path.Combine(Path.GetTempPath(), "SetupServer-" + Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(args[1], zip);
            byte[] pack = File.ReadAllBytes(zip);
            File.Delete(zip);

            var serializer = new DataContractJsonSerializer(typeof(ServedManifest));
            ServedManifest manifest;
            using (FileStream input = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest.json")))
                manifest = (ServedManifest)serializer.ReadObject(input);
            using (SHA256 sha = SHA256.Create())
                manifest.Pack = new Pack
                {
                    Url = prefix.TrimEnd('/') + PackPath,
                    Size = pack.Length,
                    Sha256 = BitConverter.ToString(sha.ComputeHash(pack)).Replace("-", "").ToLowerInvariant(),
                };
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                serializer.WriteObject(buffer, manifest);
                body = buffer.ToArray();
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving " + prefix.TrimEnd('/') + ManifestPath);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                byte[] reply = context.Request.HttpMethod != "GET" ? null
                             : path == ManifestPath ? body
                             : path == PackPath ? pack
                             : null;
                context.Response.StatusCode = reply == null ? 404 : 200;
                if (reply != null)
                {
                    context.Response.ContentType = path == PackPath ? "application/zip" : "application/json";
                    context.Response.ContentLength64 = reply.Length;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                context.Response.Close();
            }
        }
    }
}
