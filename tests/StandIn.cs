/*
 * Starts SetupServer.exe under mono on a free loopback port with a fresh pack folder, waits for
 * its "Serving" line and exposes the manifest url in Url. Dispose kills the process. Through
 * IClassFixture, xUnit makes one StandIn per test class and disposes it after that class. The
 * assembly attribute turns off parallel test runs, because tests write the static Manifest.Sources
 * and the HKCU SteamPath value. Temp.Folder gives a new uniquely named temp folder that nothing
 * here deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfinityInstaller.Tests
{
    /// <summary>The stand-in setup server on a free loopback port, serving a pack of a.txt and b.txt.</summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process _server;
        public readonly string Url;

        public StandIn()
        {
            string pack = Temp.Folder();
            File.WriteAllText(Path.Combine(pack, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(pack, "b.txt"), "new b");

            int port = FreePort();
            // SetupServer.exe must sit beside the test assembly, and so must the manifest.json it
            // reads from its own base directory.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupServer.exe");
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + pack + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The server prints this line only after listener.Start, so reading it blocks until
            // requests can be served. If the server exits first, ReadLine gives null and the
            // assert fails.
            Assert.StartsWith("Serving", _server.StandardOutput.ReadLine());
            Url = "http://127.0.0.1:" + port + "/setup/manifest";
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free port. The probe stops before returning,
            // so the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server loops forever, so it has to be killed. Waiting for its exit means the
            // process is gone before the next class starts its own.
            _server.Kill();
            _server.WaitForExit();
        }
    }

    static class Temp
    {
        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "InfinityInstaller.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
