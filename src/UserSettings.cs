using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Client
{
    /// <summary>
    /// The options, kept in Settings.json. Each option control in UI.xaml is named "Option", its
    /// group and its property: OptionPatchUpdateHost is PatchSettings.UpdateHost.
    /// </summary>
    public static class UserSettings
    {
        public class PatchGroup
        {
            public bool AutoUpdate { get; set; } = true;
            public bool AutoPatch { get; set; }
            public string UpdateHost { get; set; } = "patch.shard-home.example";
            public int UpdatePort { get; set; } = 2594;
            public int FileBufferSize { get; set; } = 65536;
            public int FileTaskCount { get; set; } = 4;
            public bool DesktopShortcuts { get; set; }
            public bool LaunchClose { get; set; }
            public bool TestCenter { get; set; }
            public string InstallPath { get; set; }
        }

        public class ClassicUOGroup
        {
            public bool AutoUpdate { get; set; } = true;
            public bool PreloadMaps { get; set; }
            public bool FixedTimeStep { get; set; }
            public bool Debug { get; set; }
            public bool Profile { get; set; }
            public bool Reconnect { get; set; }
            public int ReconnectDelay { get; set; } = 10;
        }

        /// <summary>
        /// Razor's and Steam's options.
        /// </summary>
        public class ClientGroup
        {
            public bool AutoUpdate { get; set; } = true;
            public bool ResolutionEnabled { get; set; }
            public int ResolutionWidth { get; set; } = 800;
            public int ResolutionHeight { get; set; } = 600;
        }

        public class Groups
        {
            public PatchGroup PatchSettings { get; set; } = new PatchGroup();
            public ClassicUOGroup ClassicUOSettings { get; set; } = new ClassicUOGroup();
            public ClientGroup RazorSettings { get; set; } = new ClientGroup();
            public ClientGroup SteamSettings { get; set; } = new ClientGroup();
        }

        /// <summary>
        /// The file lives in the user's local application data, under TordaVan.
        /// </summary>
        private static readonly string _FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaVan", "Settings.json");
        private static readonly JsonSerializerOptions _JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private static Groups _Settings = new Groups();
        private static UI _UI;

        public static PatchGroup PatchSettings => _Settings.PatchSettings;
        public static ClassicUOGroup ClassicUOSettings => _Settings.ClassicUOSettings;
        public static ClientGroup RazorSettings => _Settings.RazorSettings;
        public static ClientGroup SteamSettings => _Settings.SteamSettings;

        public static void Initialize(UI ui)
        {
            _UI = ui;

            // Range(12, 9) gives 2^12 to 2^20, that is 4096 to 1048576 bytes.
            ui.OptionPatchFileBufferSize.ItemsSource = Enumerable.Range(12, 9).Select(n => 1 << n).ToList();
            // From one to eight files at once.
            ui.OptionPatchFileTaskCount.ItemsSource = Enumerable.Range(1, 8).ToList();

            try
            {
                // A file holding null keeps the defaults. Properties missing from the file keep
                // their initializer values.
                _Settings = JsonSerializer.Deserialize<Groups>(File.ReadAllText(_FilePath)) ?? _Settings;
            }
            catch (Exception)
            {
                // Missing or unreadable: the defaults stand.
            }

            // A saved folder replaces the default folder in the user's profile.
            if (!string.IsNullOrEmpty(PatchSettings.InstallPath))
                Installer.InstallPath = PatchSettings.InstallPath;

            Pull();
        }

        /// <summary>
        /// The settings into the option controls.
        /// </summary>
        public static void Pull()
        {
            foreach (var element in _UI.OptionsElements)
            {
                var (group, property) = Find(element.Name);

                if (property == null)
                    continue;

                var value = property.GetValue(group);

                if (element is CheckBox check)
                    check.IsChecked = (bool)value;
                else if (element is ComboBox combo)
                    combo.SelectedItem = value;
                else if (element is TextBox text)
                    text.Text = Convert.ToString(value);
            }
        }

        /// <summary>
        /// The option controls into the settings, then the file. A text that is not a number keeps
        /// the old value.
        /// </summary>
        public static void Push()
        {
            foreach (var element in _UI.OptionsElements)
            {
                var (group, property) = Find(element.Name);

                if (property == null)
                    continue;

                if (element is CheckBox check)
                    property.SetValue(group, check.IsChecked == true);
                else if (element is ComboBox combo && combo.SelectedItem != null)
                    property.SetValue(group, combo.SelectedItem);
                else if (element is TextBox text && property.PropertyType == typeof(string))
                    property.SetValue(group, text.Text.Trim());
                else if (element is TextBox number && int.TryParse(number.Text, out var value))
                    property.SetValue(group, value);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_FilePath));
            // The whole file is rewritten each time.
            File.WriteAllText(_FilePath, JsonSerializer.Serialize(_Settings, _JsonOptions));
        }

        /// <summary>
        /// Hands the launched client its options, merged into settings.json beside its executable.
        /// </summary>
        public static void Configure(string exePath)
        {
            Dictionary<string, object> options;

            // Exact string comparison, so exePath must arrive as the full path CombinePath gives,
            // with the same case.
            if (exePath == Installer.CombinePath(Installer.ClassicUOExePath))
            {
                options = new Dictionary<string, object>
                {
                    ["preload_maps"] = ClassicUOSettings.PreloadMaps,
                    ["fixed_time_step"] = ClassicUOSettings.FixedTimeStep,
                    ["debug"] = ClassicUOSettings.Debug,
                    ["profiler"] = ClassicUOSettings.Profile,
                    ["reconnect"] = ClassicUOSettings.Reconnect,
                    ["reconnect_time"] = ClassicUOSettings.ReconnectDelay
                };
            }
            else if (exePath == Installer.CombinePath(Installer.RazorExePath))
                options = Resolution(RazorSettings);
            else if (exePath == Installer.CombinePath(Installer.SteamExePath))
                options = Resolution(SteamSettings);
            else
                return;

            var file = Path.Combine(Path.GetDirectoryName(exePath), "settings.json");
            // Keys already in the client's file are kept; only these options are overwritten. The
            // file must hold a JSON object.
            var json = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();

            foreach (var option in options)
                json[option.Key] = JsonSerializer.SerializeToNode(option.Value);

            File.WriteAllText(file, json.ToJsonString(_JsonOptions));
        }

        private static Dictionary<string, object> Resolution(ClientGroup group)
        {
            return new Dictionary<string, object>
            {
                [nameof(group.ResolutionEnabled)] = group.ResolutionEnabled,
                [nameof(group.ResolutionWidth)] = group.ResolutionWidth,
                [nameof(group.ResolutionHeight)] = group.ResolutionHeight
            };
        }

        /// <summary>
        /// The group and property an option control stands for, or nulls.
        /// </summary>
        private static (object, PropertyInfo) Find(string name)
        {
            foreach (var groupProperty in typeof(Groups).GetProperties())
            {
                // "ClassicUOSettings" gives "OptionClassicUO". The first group whose prefix
                // matches wins.
                var prefix = "Option" + groupProperty.Name.Replace("Settings", string.Empty);

                if (!name.StartsWith(prefix, StringComparison.Ordinal))
                    continue;

                var group = groupProperty.GetValue(_Settings);
                // GetProperty gives null when no property has that name, and Pull and Push then
                // skip the control.
                return (group, group.GetType().GetProperty(name.Substring(prefix.Length)));
            }

            return (null, null);
        }
    }
}
