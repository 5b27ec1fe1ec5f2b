using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Client
{
    public static class PatchProcessor
    {
        /// <summary>
        /// What Verify found to differ; the patch view binds it.
        /// </summary>
        public static List<FileDifference> Queue { get; set; } = new List<FileDifference>();

        public static void NotifyClearQueue()
        {
            Queue = new List<FileDifference>();

            var ui = PatchClient.Instance.UI;
            ui.UpdateStatus("No patch was applied.");
            ui.UpdateButtons();
        }

        /// <summary>
        /// Downloads the selected items into the install folder as background work.
        /// </summary>
        public static void NotifyProcessQueue()
        {
            var client = PatchClient.Instance;

            client.Run("Patch", token =>
            {
                var ui = client.UI;
                var settings = UserSettings.PatchSettings;
                var server = client.Server;
                var root = Installer.InstallPath;
                // Only the selected items; the total counts their manifest sizes, not what is
                // actually received.
                var items = Queue.Where(d => d.Apply).ToList();
                var total = items.Sum(d => d.RemoteSize);
                var done = 0L;
                var mark = 0L;
                var patched = 0;
                var clock = Stopwatch.StartNew();
                var options = new ParallelOptions { MaxDegreeOfParallelism = settings.FileTaskCount, CancellationToken = token };

                ui.ResetProgress1();
                ui.ResetProgress2();

                try
                {
                    Parallel.ForEach(items, options, item =>
                    {
                        // Bytes this item has already added to done. Each report adds only the
                        // difference, so done sums all parallel downloads. For example, reports of
                        // 4096 then 8192 add 4096 each time.
                        var last = 0L;

                        ui.UpdateStatus("Downloading {0}", item.Path);

                        try
                        {
                            item.Download(server, root, settings.FileBufferSize, (bytes, size) =>
                            {
                                var sum = Interlocked.Add(ref done, bytes - last);
                                last = bytes;

                                ui.UpdateProgress1(sum, total);
                                ui.UpdateProgress2(bytes, size);

                                // The clock is shared by the download threads, so it is locked.
                                // Speed is computed at most once a second as bytes since the last
                                // mark over elapsed time; for example, 3 MB in 1500 ms gives 2 MB
                                // per second.
                                lock (clock)
                                {
                                    if (clock.ElapsedMilliseconds < 1000)
                                        return;

                                    ui.UpdateSpeed((long)((sum - mark) * 1000.0 / clock.ElapsedMilliseconds));
                                    mark = sum;
                                    clock.Restart();
                                }
                            }, token);

                            Interlocked.Increment(ref patched);
                        }
                        catch (Exception e) when (!token.IsCancellationRequested)
                        {
                            ui.UpdateStatus("Download Failed: {0}: {1}", item.Path, e.Message);
                        }
                    });
                }
                finally
                {
                    // Clears the speed even when the loop throws.
                    ui.ClearSpeed();
                }

                // Cleared even when some downloads failed; the next Verify finds those files
                // again.
                Queue = new List<FileDifference>();

                if (settings.DesktopShortcuts)
                    CreateShortcuts();

                ui.UpdateStatus("Patched {0} of {1} files.", patched, items.Count);
                ui.FillProgress1();
            });
        }

        /// <summary>
        /// A desktop shortcut for each client that is installed, with the arguments and working
        /// folder its launch button uses.
        /// </summary>
        private static void CreateShortcuts()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var clients = new[]
            {
                ("ClassicUO", Installer.ClassicUOExePath, string.Empty),
                ("UOSteam", Installer.SteamExePath, string.Empty),
                ("Razor", Installer.RazorExePath, Installer.RazorArgs)
            };

            // The shell's COM object makes the .lnk files, late-bound through dynamic.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));

            foreach (var (name, relative, args) in clients)
            {
                var exePath = Installer.CombinePath(relative);

                if (!File.Exists(exePath))
                    continue;

                dynamic link = shell.CreateShortcut(Path.Combine(desktop, name + ".lnk"));
                link.TargetPath = exePath;
                link.Arguments = args;
                link.WorkingDirectory = Path.GetDirectoryName(exePath);
                link.Save();
            }
        }
    }
}
