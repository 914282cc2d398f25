using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace torviria.Tests
{
    public class UpdateCheckTests
    {
        private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes");

        [Fact]
        public async Task DownloadReturnsTheServedInstaller()
        {
            using var server = new LocalServer(Installer);
            var reports = new List<int>();

            string path = await UpdateCheck.DownloadInstallerAsync(Update(server.Url, Hash(Installer).ToUpperInvariant()), new Recorder(reports), CancellationToken.None);
            try
            {
                Assert.Equal(Installer, File.ReadAllBytes(path));
                Assert.Equal(100, reports[reports.Count - 1]);
            }
            finally
            {
                UpdateCheck.DeleteDownloadedInstaller(path);
            }
        }

        [Fact]
        public async Task DownloadWithWrongHashThrowsAndLeavesNoFile()
        {
            using var server = new LocalServer(Installer);
            string before = string.Join("|", Directory.GetFiles(Path.GetTempPath(), "torviria-setup-*"));

            await Assert.ThrowsAsync<InvalidDataException>(() =>
                UpdateCheck.DownloadInstallerAsync(Update(server.Url, Hash(new byte[1])), null, CancellationToken.None));

            Assert.Equal(before, string.Join("|", Directory.GetFiles(Path.GetTempPath(), "torviria-setup-*")));
        }

        [Fact]
        public void StartInstallerRefusesAFileThatDoesNotMatch()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Installer);
                Assert.Throws<InvalidDataException>(() => UpdateCheck.StartInstaller(path, Hash(new byte[1])));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task FeedWithNewerVersionGivesTheUpdate()
        {
            using var server = new LocalServer(Encoding.UTF8.GetBytes(
                "{\"version\":\"99.1.0\",\"url\":\"https://example.test/setup.exe\",\"sha256\":\"ab12\",\"notes\":\"Faster trail\"}"));

            UpdateInfo update = await UpdateCheck.CheckForUpdateAsync(server.Url);

            Assert.Equal(new Version(99, 1, 0), update.Version);
            Assert.Equal("https://example.test/setup.exe", update.InstallerUrl);
            Assert.Equal("ab12", update.Sha256);
            Assert.Equal("Faster trail", update.Notes);
        }

        [Fact]
        public async Task FeedWithRunningVersionGivesNothing()
        {
            using var server = new LocalServer(Encoding.UTF8.GetBytes(
                "{\"version\":\"" + App.DisplayVersion + "\",\"url\":\"https://example.test/setup.exe\",\"sha256\":\"ab12\"}"));

            Assert.Null(await UpdateCheck.CheckForUpdateAsync(server.Url));
        }

        [Fact]
        public async Task MalformedFeedThrows()
        {
            using var server = new LocalServer(Encoding.UTF8.GetBytes("<html>not json</html>"));

            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCheck.CheckForUpdateAsync(server.Url));
        }

        private static UpdateInfo Update(string url, string sha256)
        {
            return new UpdateInfo(new Version(2, 0, 0), url, sha256, null);
        }

        private static string Hash(byte[] data)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
        }

        private sealed class Recorder : IProgress<int>
        {
            private readonly List<int> _reports;

            public Recorder(List<int> reports)
            {
                _reports = reports;
            }

            public void Report(int value)
            {
                _reports.Add(value);
            }
        }

        /// <summary>
        /// Serves the same body to every request on a free port of 127.0.0.1.
        /// </summary>
        private sealed class LocalServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public LocalServer(byte[] body)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context = await _listener.GetContextAsync();
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Url { get; }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
