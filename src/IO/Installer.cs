using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TordaVan.Patch.IO
{
    public static class Installer
    {
        // The clients, relative to the install folder.
        public const string UOExePath = "client.exe";
        public const string ClassicUOExePath = "ClassicUO/ClassicUO.exe";
        public const string SteamExePath = "UOSteam/UOSteam.exe";
        public const string RazorExePath = "Razor/Razor.exe";

        /// <summary>
        /// The game's folder; until one is chosen, folder TordaVan in the user's profile.
        /// </summary>
        public static string InstallPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TordaVan");

        public static bool IsInstalled => Directory.Exists(InstallPath);

        /// <summary>
        /// True while Relocate runs.
        /// </summary>
        public static bool Processing { get; private set; }

        /// <summary>
        /// Razor reads the game's data from the folder it is given.
        /// </summary>
        public static string RazorArgs => "\"" + InstallPath + "\"";

        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }

        /// <summary>
        /// Normalizes path in place. False when it is blank, not rooted, holds characters no path
        /// may hold, or names an existing file.
        /// </summary>
        public static bool ValidateInstallPath(ref string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;

            var rooted = Path.IsPathRooted(path.Trim());
            path = NormalizePath(path);

            return rooted && !File.Exists(path);
        }

        public static string CombinePath(string relative)
        {
            return Path.GetFullPath(Path.Combine(InstallPath, relative));
        }

        /// <summary>
        /// Moves every file of the installation to the same relative path under path, reporting
        /// files done of all. The old folder is removed once no file is left in it.
        /// </summary>
        public static void Relocate(string path, Action<long, long> progress, CancellationToken token)
        {
            Processing = true;

            try
            {
                var source = InstallPath;
                var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);

                for (var i = 0; i < files.Length; ++i)
                {
                    token.ThrowIfCancellationRequested();

                    var target = Path.Combine(path, Path.GetRelativePath(source, files[i]));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Move(files[i], target, true);

                    progress?.Invoke(i + 1, files.Length);
                }

                // The new folder may lie inside the old one; then the old one keeps its files.
                if (!Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Any())
                    Directory.Delete(source, true);

                InstallPath = path;
            }
            finally
            {
                Processing = false;
            }
        }
    }
}
