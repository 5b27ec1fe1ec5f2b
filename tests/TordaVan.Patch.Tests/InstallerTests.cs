/*
 * Tests Installer's path checks and relocation against a temporary folder that each test instance
 * creates and Dispose deletes. Installer.InstallPath is static, so each relocation test sets it
 * first. The tests expect Relocate to move the tree, report progress and update InstallPath, and a
 * cancelled call to leave both the path and the files untouched.
 */
using System;
using System.IO;
using System.Threading;
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes recursively.
        /// </summary>
        private readonly string _Root = Directory.CreateTempSubdirectory("tordavan-").FullName;

        public void Dispose()
        {
            Directory.Delete(_Root, true);
        }

        /// <summary>
        /// Creates any missing parent folders and returns the full path, so a test can assert on
        /// that file later.
        /// </summary>
        private string Write(string relative, string text)
        {
            var path = Path.Combine(_Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ValidateInstallPathRejectsBadFoldersAndNormalizesGoodOnes()
        {
            var blank = "  ";
            var relative = Path.Combine("some", "folder");
            var file = Write("file.txt", "x");
            // Game does not exist, so an absent folder must still pass; the surrounding spaces and
            // the trailing separator must be stripped through the ref argument.
            var good = "  " + Path.Combine(_Root, "Game") + Path.DirectorySeparatorChar + " ";

            Assert.False(Installer.ValidateInstallPath(ref blank));
            Assert.False(Installer.ValidateInstallPath(ref relative));
            Assert.False(Installer.ValidateInstallPath(ref file));
            Assert.True(Installer.ValidateInstallPath(ref good));
            Assert.Equal(Path.Combine(_Root, "Game"), good);
        }

        [Fact]
        public void RelocateMovesTheInstallation()
        {
            var old = Path.Combine(_Root, "Old");
            var target = Path.Combine(_Root, "New");
            long done = 0, all = 0;
            Write("Old/client.exe", "exe");
            Write("Old/Razor/Razor.exe", "razor");
            Installer.InstallPath = old;

            Installer.Relocate(target, (d, a) => (done, all) = (d, a), CancellationToken.None);

            Assert.Equal(target, Installer.InstallPath);
            Assert.False(Directory.Exists(old));
            Assert.Equal("exe", File.ReadAllText(Path.Combine(target, "client.exe")));
            Assert.Equal("razor", File.ReadAllText(Path.Combine(target, "Razor", "Razor.exe")));
            // Two files were moved, so the final report is (2, 2): progress counts files, not the
            // 8 bytes they hold.
            Assert.Equal((2L, 2L), (done, all));

            // Into a folder inside the installation: the old folder still holds the new one.
            var inner = Path.Combine(target, "Inner");
            // A null progress callback must also be accepted.
            Installer.Relocate(inner, null, CancellationToken.None);

            Assert.Equal("exe", File.ReadAllText(Path.Combine(inner, "client.exe")));
        }

        [Fact]
        public void RelocateStopsOnACancelledToken()
        {
            var old = Path.Combine(_Root, "Old");
            var file = Write("Old/client.exe", "exe");
            Installer.InstallPath = old;

            // The token is cancelled before the call, so Relocate must throw before it moves
            // anything.
            Assert.ThrowsAny<OperationCanceledException>(() => Installer.Relocate(Path.Combine(_Root, "New"), null, new CancellationToken(true)));

            Assert.Equal(old, Installer.InstallPath);
            Assert.True(File.Exists(file));
        }
    }
}
