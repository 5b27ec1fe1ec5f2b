using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace TordaVan.Patch.IO
{
    /// <summary>
    /// One file of the server's manifest that differs from the install folder.
    /// </summary>
    public class FileDifference
    {
        /// <summary>
        /// One client is shared by the manifest fetch and every download, including parallel ones.
        /// </summary>
        private static readonly HttpClient _Http = new HttpClient();

        /// <summary>
        /// Relative, with forward slashes.
        /// </summary>
        public string Path { get; set; }

        public long RemoteSize { get; set; }

        public string RemoteHash { get; set; }

        /// <summary>
        /// -1 when the file is missing.
        /// </summary>
        public long LocalSize { get; set; } = -1;

        public bool Apply { get; set; } = true;

        public string Action => (!Apply ? "Skip " : LocalSize < 0 ? "Install " : "Update ") + Path;

        /// <summary>
        /// Reads server + "manifest": one line per file, "SHA256-HEX SIZE RELATIVE/PATH".
        /// </summary>
        public static List<FileDifference> Fetch(string server, CancellationToken token)
        {
            var list = new List<FileDifference>();

            using (var response = _Http.Send(new HttpRequestMessage(HttpMethod.Get, server + "manifest"), token))
            using (var reader = new StreamReader(response.EnsureSuccessStatusCode().Content.ReadAsStream(token)))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Splits into at most three parts, so the path keeps any spaces it holds.
                    var parts = line.Split(' ', 3);

                    if (parts.Length < 3)
                        throw new InvalidDataException("Bad manifest line: " + line);

                    list.Add(new FileDifference
                    {
                        RemoteHash = parts[0],
                        RemoteSize = long.Parse(parts[1], CultureInfo.InvariantCulture),
                        Path = parts[2]
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Fetches the file into a temporary file beside its target, reporting bytes done of
        /// RemoteSize. The target is replaced only when the bytes have RemoteHash.
        /// </summary>
        public void Download(string server, string root, int bufferSize, Action<long, long> progress, CancellationToken token)
        {
            var target = System.IO.Path.Combine(root, Path);
            var temp = target + ".part";
            // Each segment is escaped on its own so the slashes stay separators. For example, "a
            // b/c" becomes "a%20b/c".
            var url = server + string.Join("/", Path.Split('/').Select(Uri.EscapeDataString));

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));

            try
            {
                // Headers only, so the body streams from the network instead of being buffered
                // whole first.
                using (var response = _Http.Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead, token))
                using (var source = response.EnsureSuccessStatusCode().Content.ReadAsStream(token))
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[bufferSize];
                    var done = 0L;
                    int read;

                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked only once a read returns, between chunks.
                        token.ThrowIfCancellationRequested();

                        file.Write(buffer, 0, read);
                        hash.AppendData(buffer, 0, read);
                        progress?.Invoke(done += read, RemoteSize);
                    }

                    // Ignores case, since the manifest's hex may be upper-case while this side is
                    // lower.
                    if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), RemoteHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The downloaded file does not match the manifest.");
                }

                // Runs after the using block has closed the temp file. An existing target is
                // overwritten.
                File.Move(temp, target, true);
            }
            finally
            {
                // After a successful move the temp file is gone and deleting it does nothing. On a
                // failure or cancel this removes the partial file.
                File.Delete(temp);
            }
        }
    }
}
