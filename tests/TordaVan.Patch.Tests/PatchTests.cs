/*
 * Runs the patch server stub on a free loopback port over a temporary tree, so
 * FileDifference.Fetch reads a real manifest. The server has three files and the local copy has
 * two: one matches, one differs only in content and one is missing. FileHash.Compare must then
 * queue exactly two entries. Download is checked for progress, for a hash mismatch and for
 * cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Tests
{
    /// <summary>
    /// Verify and patch against the patch server stand-in, serving a temporary folder.
    /// </summary>
    public class PatchTests : IDisposable
    {
        private readonly string _Root = Directory.CreateTempSubdirectory("tordavan-").FullName;
        private readonly string _Local;
        private readonly string _Server;
        private readonly HttpListener _Listener;

        public PatchTests()
        {
            // Binding port 0 makes the OS pick a free port, which is read and then released for
            // the stub to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _Listener = PatchServer.Start(Path.Combine(_Root, "server"), port);
            _Server = "http://127.0.0.1:" + port + "/Live/";
            _Local = Path.Combine(_Root, "local");

            Write("server/Live/same.txt", "same");
            Write("server/Live/changed.txt", "new");
            // The space must be URL-escaped in the request; the stub unescapes it before looking
            // up the file.
            Write("server/Live/Data/missing file.bin", "abc");
            Write("local/same.txt", "same");
            Write("local/changed.txt", "old");
        }

        public void Dispose()
        {
            // Closing makes the stub's accept loop throw on GetContext, which ends its background
            // thread.
            _Listener.Close();
            Directory.Delete(_Root, true);
        }

        private void Write(string relative, string text)
        {
            var path = Path.Combine(_Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private FileDifference Fetch(string path)
        {
            return FileDifference.Fetch(_Server, CancellationToken.None).Single(d => d.Path == path);
        }

        [Fact]
        public void VerifyFindsMissingAndChangedFiles()
        {
            var remote = FileDifference.Fetch(_Server, CancellationToken.None);

            var queue = FileHash.Compare(_Local, remote, 2, 4096, null, CancellationToken.None);

            // same.txt matches, so only two actions remain; they are sorted so the test does not
            // depend on Compare's order.
            Assert.Equal(new[] { "Install Data/missing file.bin", "Update changed.txt" }, queue.Select(d => d.Action).OrderBy(a => a));
            // new and abc are both 3 bytes, so both entries report a remote size of 3.
            Assert.All(queue, d => Assert.Equal(3, d.RemoteSize));

            // Clearing Apply must turn the action text into a Skip entry.
            queue[0].Apply = false;
            Assert.StartsWith("Skip ", queue[0].Action);
        }

        [Fact]
        public void DownloadWritesTheFile()
        {
            long done = 0;

            Fetch("Data/missing file.bin").Download(_Server, _Local, 2, (d, size) => done = d, CancellationToken.None);

            Assert.Equal("abc", File.ReadAllText(Path.Combine(_Local, "Data", "missing file.bin")));
            // The last progress report equals the 3 bytes of the file, and Data must hold only
            // that file afterwards.
            Assert.Equal(3, done);
            Assert.Single(Directory.GetFiles(Path.Combine(_Local, "Data")));
        }

        [Fact]
        public void DownloadOfAFileChangedOnTheServerThrowsAndKeepsTheTarget()
        {
            var diff = Fetch("changed.txt");
            // Same length as before, so only the hash now differs from what diff read from the
            // manifest.
            Write("server/Live/changed.txt", "xyz");

            Assert.Throws<InvalidDataException>(() => diff.Download(_Server, _Local, 4096, null, CancellationToken.None));

            // The local file keeps its old content, and no extra file is left beside it.
            Assert.Equal("old", File.ReadAllText(Path.Combine(_Local, "changed.txt")));
            Assert.Equal(2, Directory.GetFiles(_Local).Length);
        }

        [Fact]
        public void ACancelledTokenStopsCompareAndDownload()
        {
            var cancelled = new CancellationToken(true);
            var remote = FileDifference.Fetch(_Server, CancellationToken.None);

            Assert.ThrowsAny<OperationCanceledException>(() => FileHash.Compare(_Local, remote, 2, 4096, null, cancelled));
            // The stub lists files in ordinal order, where Data/ sorts before lowercase names, so
            // if Fetch keeps that order the first entry is the missing file, which must not be
            // created.
            Assert.ThrowsAny<OperationCanceledException>(() => remote[0].Download(_Server, _Local, 4096, null, cancelled));
            Assert.False(File.Exists(Path.Combine(_Local, remote[0].Path)));
        }
    }
}
