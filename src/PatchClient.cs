using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Client
{
    /// <summary>
    /// The program's core: it makes the window, starts it and runs the background work, one piece
    /// at a time.
    /// </summary>
    public class PatchClient
    {
        public static PatchClient Instance { get; private set; }

        public static ConcurrentQueue<string> Logs { get; } = new ConcurrentQueue<string>();

        public static bool IsWindows10 => Environment.OSVersion.Version.Major >= 10;

        /// <summary>
        /// Volatile, because the worker sets it while UI code reads it.
        /// </summary>
        public static bool IsWorking => _Working;

        public static string Description => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;

        public static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

        private static readonly object _Lock = new object();
        private static Task _Work = Task.CompletedTask;
        private static CancellationTokenSource _Cancel = new CancellationTokenSource();
        private static volatile bool _Working;

        public UI UI { get; }

        /// <summary>
        /// The patch server's address for the chosen channel, from the settings.
        /// </summary>
        public string Server
        {
            get
            {
                var settings = UserSettings.PatchSettings;
                return string.Format("http://{0}:{1}/{2}/", settings.UpdateHost, settings.UpdatePort, settings.TestCenter ? "TestCenter" : "Live");
            }
        }

        public PatchClient()
        {
            Instance = this;
            UI = new UI();
        }

        public void Start()
        {
            UI.Running();
            UITheme.Update(UI);
            UI.UpdateButtons();

            if (!Installer.IsInstalled)
            {
                UI.PathSummary = "Choose the folder to install the game in.";
                UI.SetPathMode(true);
            }
            else if (UserSettings.PatchSettings.AutoUpdate)
                Verify();
            else
                UI.UpdateStatus("Ready.");
        }

        /// <summary>
        /// Queues a piece of background work behind the running one. Its failure is logged and
        /// reported as "what Failed:"; a cancel says that it was cancelled.
        /// </summary>
        public void Run(string what, Action<CancellationToken> work)
        {
            lock (_Lock)
            {
                // ContinueWith runs the next piece whatever the previous one's outcome. The lock
                // keeps two callers from chaining onto the same task, which would run both at
                // once.
                _Work = _Work.ContinueWith(_ =>
                {
                    // A fresh source for each piece. CancelProcess cancels only the piece running
                    // now, not those queued behind it.
                    var cancel = _Cancel = new CancellationTokenSource();

                    _Working = true;
                    UI.UpdateButtons();

                    try
                    {
                        work(cancel.Token);
                    }
                    catch (Exception) when (cancel.IsCancellationRequested)
                    {
                        UI.UpdateStatus("{0} Cancelled.", what);
                    }
                    catch (Exception e)
                    {
                        // The full exception is logged first, then a short message follows.
                        UI.UpdateStatus("Exception Thrown: {0}", e);
                        UI.UpdateStatus("{0} Failed: {1}", what, e.Message);
                    }
                    finally
                    {
                        _Working = false;
                        UI.UpdateButtons();
                    }
                }, TaskScheduler.Default);
            }
        }

        public static void CancelProcess()
        {
            _Cancel.Cancel();
        }

        public void PathSelect(string path)
        {
            if (!Installer.ValidateInstallPath(ref path))
            {
                UI.PathSummary = "That folder can't be used. Choose another.";
                return;
            }

            // Moves only when an install exists and the new folder differs. Both sides are
            // normalized, and case is ignored.
            if (Installer.IsInstalled && !string.Equals(Installer.NormalizePath(Installer.InstallPath), path, StringComparison.OrdinalIgnoreCase))
                Run("Relocate", token => Installer.Relocate(path, (done, all) => UI.UpdateProgress1(done, all), token));
            else
                Installer.InstallPath = path;

            // Saved at once, before a queued Relocate has moved any file.
            UserSettings.PatchSettings.InstallPath = path;
            UserSettings.Push();

            UI.SetPathMode(false);
            Verify();
        }

        public void Relocate()
        {
            if (UI.IsWorking)
                return;

            UI.PathSummary = "Choose the folder to move the game to.";
            UI.SetPathMode(true);
        }

        public void Verify()
        {
            Run("Verify", token =>
            {
                var settings = UserSettings.PatchSettings;

                UI.ClearStatus();
                UI.ResetProgress1();
                UI.ResetProgress2();
                UI.UpdateStatus("Verifying {0}", Installer.InstallPath);

                var remote = FileDifference.Fetch(Server, token);

                // A client's files are left alone when its Auto Update is off.
                var skip = new[]
                {
                    UserSettings.ClassicUOSettings.AutoUpdate ? null : "ClassicUO/",
                    UserSettings.RazorSettings.AutoUpdate ? null : "Razor/",
                    UserSettings.SteamSettings.AutoUpdate ? null : "UOSteam/"
                }.Where(s => s != null).ToArray();

                // Prefixes end in "/", so only files inside that client's folder are skipped,
                // whatever their case.
                remote.RemoveAll(d => skip.Any(s => d.Path.StartsWith(s, StringComparison.OrdinalIgnoreCase)));

                // Set from the worker thread; the patch view reads it afterwards.
                PatchProcessor.Queue = FileHash.Compare(Installer.InstallPath, remote, settings.FileTaskCount, settings.FileBufferSize,
                    (done, all) => UI.UpdateProgress1(done, all), token);

                if (PatchProcessor.Queue.Count == 0)
                {
                    UI.UpdateStatus("Up to date.");
                    UI.FillProgress1();
                }
                else if (settings.AutoPatch)
                    PatchProcessor.NotifyProcessQueue();
                else
                    UI.OpenPatchView();
            });
        }

        public static void Launch(string path, bool configure, bool close, bool minimize)
        {
            Launch(path, string.Empty, null, configure, close, minimize);
        }

        public static void Launch(string path, string args, string dir, bool configure, bool close, bool minimize)
        {
            try
            {
                if (configure)
                    UserSettings.Configure(path);

                Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = true, WorkingDirectory = dir ?? string.Empty });

                // A failed start throws before this, so the window is neither closed nor
                // minimized.
                if (close)
                    ForceExit(false);
                else if (minimize)
                    Instance.UI.WindowState = WindowState.Minimized;
            }
            catch (Exception e)
            {
                Instance.UI.UpdateStatus("Launch Failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Cancels running work and shuts the application down on its UI thread.
        /// </summary>
        public static void ForceExit(bool error)
        {
            // Cancels the running piece only; queued pieces are not cancelled.
            _Cancel.Cancel();

            var app = Application.Current;
            // Application.Current is null when no Application exists, and then nothing is shut
            // down. Invoke blocks until the UI thread takes the call.
            app?.Dispatcher.Invoke(() => app.Shutdown(error ? 1 : 0));
        }

        public static void ClearLogs()
        {
            Logs.Clear();
        }
    }
}
