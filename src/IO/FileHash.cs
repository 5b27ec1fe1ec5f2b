using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TordaVan.Patch.IO
{
    public static class FileHash
    {
        /// <summary>
        /// True while Compare runs.
        /// </summary>
        public static bool Processing { get; private set; }

        /// <summary>
        /// The file's SHA-256 in lower-case hex.
        /// </summary>
        public static string Compute(string path, int bufferSize)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize))
            {
                return Convert.ToHexStringLower(SHA256.HashData(stream));
            }
        }

        /// <summary>
        /// The entries whose file under root is missing or differs, by size first, then by hash.
        /// Up to taskCount files are hashed at once; progress reports files done of all.
        /// </summary>
        public static List<FileDifference> Compare(string root, IEnumerable<FileDifference> remote, int taskCount, int bufferSize, Action<long, long> progress, CancellationToken token)
        {
            Processing = true;

            try
            {
                var items = remote.ToList();
                var differs = new bool[items.Count];
                var done = 0L;
                var options = new ParallelOptions { MaxDegreeOfParallelism = taskCount, CancellationToken = token };

                Parallel.For(0, items.Count, options, i =>
                {
                    var item = items[i];
                    var file = new FileInfo(Path.Combine(root, item.Path));

                    item.LocalSize = file.Exists ? file.Length : -1;
                    differs[i] = item.LocalSize != item.RemoteSize
                        || !string.Equals(Compute(file.FullName, bufferSize), item.RemoteHash, StringComparison.OrdinalIgnoreCase);

                    progress?.Invoke(Interlocked.Increment(ref done), items.Count);
                });

                return items.Where((item, i) => differs[i]).ToList();
            }
            finally
            {
                Processing = false;
            }
        }
    }
}
