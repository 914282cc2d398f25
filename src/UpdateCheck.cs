using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using torviria.Util;

namespace torviria
{
    /// <summary>
    /// Reads the update feed, downloads the installer and starts it once its SHA-256 matches the
    /// feed's.
    /// </summary>
    internal static class UpdateCheck
    {
        private static readonly HttpClient Client = CreateClient();

        /// <summary>
        /// Returns the feed's release when it is newer than the running assembly, else null. A
        /// malformed feed throws InvalidDataException.
        /// </summary>
        public static async Task<UpdateInfo> CheckForUpdateAsync(string feedUrl)
        {
            using var response = await Client.GetAsync(feedUrl).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            UpdateFeed feed;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(UpdateFeed));
                using var stream = new MemoryStream(body);
                feed = serializer.ReadObject(stream) as UpdateFeed;
            }
            catch (SerializationException ex)
            {
                throw new InvalidDataException("The update feed is invalid.", ex);
            }

            Version version;
            if (feed == null || !Version.TryParse(feed.Version, out version)
                || string.IsNullOrWhiteSpace(feed.Url) || string.IsNullOrWhiteSpace(feed.Sha256))
            {
                throw new InvalidDataException("The update feed is incomplete.");
            }
            return version > typeof(UpdateCheck).Assembly.GetName().Version
                ? new UpdateInfo(version, feed.Url, feed.Sha256, feed.Notes)
                : null;
        }

        /// <summary>
        /// Reports percent 0 to 100 while the length is known and -1 while it is not. On a hash
        /// mismatch, a failure or a cancel the file is deleted before the exception leaves.
        /// </summary>
        public static async Task<string> DownloadInstallerAsync(UpdateInfo update, IProgress<int> progress, CancellationToken cancellationToken)
        {
            string path = Path.Combine(Path.GetTempPath(), "torviria-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (var response = await Client.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    long? length = response.Content.Headers.ContentLength;
                    using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using var output = File.Create(path);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    progress?.Report(length > 0 ? 0 : -1);
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        received += read;
                        progress?.Report(length > 0 ? (int)Math.Min(100, received * 100 / length.Value) : -1);
                    }
                }
                if (!HashMatches(path, update.Sha256))
                {
                    throw new InvalidDataException("The downloaded installer does not match its published SHA-256.");
                }
                return path;
            }
            catch
            {
                DeleteDownloadedInstaller(path);
                throw;
            }
        }

        /// <summary>
        /// The hash is checked again right before the start, so a file changed since the
        /// download is never run.
        /// </summary>
        public static Process StartInstaller(string path, string sha256)
        {
            if (!HashMatches(path, sha256))
            {
                throw new InvalidDataException("The installer does not match its published SHA-256.");
            }
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public static void DeleteDownloadedInstaller(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DebugLog.WriteException("Deleting the downloaded installer failed", ex);
            }
        }

        private static bool HashMatches(string path, string sha256)
        {
            using var sha = SHA256.Create();
            using var input = File.OpenRead(path);
            string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", string.Empty);
            return string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase);
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("torviria/" + App.DisplayVersion);
            return client;
        }

        [DataContract]
        private sealed class UpdateFeed
        {
            [DataMember(Name = "version")]
            public string Version { get; set; }
            [DataMember(Name = "url")]
            public string Url { get; set; }
            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
            [DataMember(Name = "notes")]
            public string Notes { get; set; }
        }
    }
}
