/*
 * Runs the patcher's main window: it builds the controls, turns mouse presses on its buttons into
 * actions, and passes those actions on to PatchClient, Installer, PatchProcessor and UserSettings.
 * Work that comes from other threads reaches the controls through the window's Dispatcher. Some
 * calls, such as SetModal and SetPathText, use Invoke and wait for the change. Others, such as
 * UpdateStatus, UpdateButtons and the progress updates, use BeginInvoke and queue it. A click is
 * split across two handlers: BeginClickObject stores the pressed element in _ClickObject, and
 * EndClickObject acts only when the button is released over that same element. The constructor has
 * to copy the application resources and call InitializeComponent before anything touches a named
 * control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Client
{
    public partial class UI
    {
        /// <summary>
        /// Compile-time feature switches. The constructor and Running read them to set the
        /// visibility of the tool strip, the icon and the launch buttons.
        /// </summary>
        private const bool _AppIconEnabled = true;
        private const bool _AppToolsEnabled = true;
        private const bool _LaunchEnabled = true;
        /// <summary>
        /// When this switch is off, LaunchClient is Collapsed rather than Hidden, so it takes no
        /// space. UpdateButton also hides LaunchClient whatever this value is.
        /// </summary>
        private const bool _LaunchClientEnabled = false;
        private const bool _LaunchClassicUOEnabled = true;
        private const bool _LaunchSteamEnabled = true;
        private const bool _LaunchRazorEnabled = true;

        #region URLs
        /// <summary>
        /// OnWebsiteClick opens this address through PatchClient.Launch; OnDiscordClick does the
        /// same with _Discord.
        /// </summary>
        private const string _Website   = "https://www.shard-home.example/";
        private const string _Discord   = "https://discord.gg/DISCORD_INVITE_CODE";
        #endregion

        #region Helper Methods
        /// <summary>
        /// Because FindChildren yields lazily, the search stops at the first match in depth-first
        /// order. The result is null when nothing matches.
        /// </summary>
        public static T FindFirstChild<T>(DependencyObject parent, string search) where T : DependencyObject
        {
            return FindChildren<T>(parent, search).FirstOrDefault();
        }

        /// <summary>
        /// LastOrDefault has to enumerate the whole subtree before it can return the final match.
        /// </summary>
        public static T FindLastChild<T>(DependencyObject parent, string search) where T : DependencyObject
        {
            return FindChildren<T>(parent, search).LastOrDefault();
        }

        /// <summary>
        /// Walks the visual tree depth-first in pre-order and yields matches as it finds them. A
        /// blank search yields every descendant of type T. Otherwise only FrameworkElements whose
        /// Name matches the regex are yielded. The match is unanchored, so "Option" finds every
        /// name that contains it, and ".*" matches any name, even an empty one. Only realized
        /// visual children are visited, so controls that have not been built yet are never found.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(DependencyObject parent, string search) where T : DependencyObject
        {
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; ++i)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (string.IsNullOrWhiteSpace(search))
                {
                    if (child is T t)
                        yield return t;
                }
                else if (child is T t && t is FrameworkElement element && Regex.IsMatch(element.Name, search, RegexOptions.Singleline))
                {
                    yield return t;
                }

                // The walk goes into every child, whether it matched or not, so nested matches are
                // yielded after their parent.
                foreach (var found in FindChildren<T>(child, search))
                {
                    yield return found;
                }
            }
        }
        #endregion

        #region Static Variables
        /// <summary>
        /// OnViewLogsClick sets this and OnLogInterfaceClosed clears it, so this field holds at
        /// most one log window at a time.
        /// </summary>
        public LogUI LogInterface { get; private set; } = null;

        /// <summary>
        /// UpdateStatus adds each logged line to this shared queue, and OnViewLogsClick reads its
        /// tail when it opens the log window.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<string> StatusLog => PatchClient.Logs;

        public bool IsWindows10 => PatchClient.IsWindows10;

        /// <summary>
        /// This is true while any of the three kinds of background work is running. Launching,
        /// Cancel, and the Verify and Relocate buttons all check it.
        /// </summary>
        public bool IsWorking => PatchClient.IsWorking || FileHash.Processing || Installer.Processing;

        public string PathSummary
        {
            // The getter reads the label directly on the caller's thread, while the setter goes
            // through the Dispatcher in SetPathSummary.
            get => PathMessage.Content.ToString();
            set => SetPathSummary(value);
        }

        public string PathText
        {
            // The getter normalizes the text through Installer and the setter validates it in
            // SetPathText, so the value read back can differ from the value assigned.
            get => Installer.NormalizePath(PathFolder.Text);
            set => SetPathText(value);
        }

        /// <summary>
        /// InitOptions fills this once, before UserSettings.Initialize receives the window.
        /// </summary>
        public FrameworkElement[] OptionsElements { get; private set; }
        #endregion

        #region Local Variables
        /// <summary>
        /// Holds the element that got the last left press. EndClickObject acts only if the release
        /// happens on the same element, so pressing one button and releasing on another does
        /// nothing. It is reset to null after every release.
        /// </summary>
        FrameworkElement _ClickObject = null;
        /// <summary>
        /// Nesting counter for the ToolModal overlay. The overlay stays visible until every push
        /// has been matched by a pop.
        /// </summary>
        int _ToolModal = 0;
        #endregion

        #region Resources
        /// <summary>
        /// Wraps this window's HWND so it can own the Windows Forms folder dialog in
        /// OnPathBrowseClick.
        /// </summary>
        public Forms.NativeWindow Handle { get; }
        #endregion

        #region Constructor
        public UI()
        {
            Handle = new Forms.NativeWindow();
            // This native wrapper is the owner passed to the Windows Forms folder dialog. EnsureHandle
            // creates the window's HWND now, before the window is shown.
            Handle.AssignHandle(new WindowInteropHelper(this).EnsureHandle());

            // Application resources are copied into the window's own dictionary before
            // InitializeComponent. That way the XAML, GetResource and the direct "GlobalFont"
            // lookup in OnLoaded all find them in this dictionary.
            foreach (DictionaryEntry entry in Application.Current.Resources)
            {
                this.Resources[entry.Key] = entry.Value;
            }

            InitializeComponent();

            // The font check waits until Loaded, when the window is in the visual tree and its DPI
            // can be read.
            this.Loaded += OnLoaded;

            try
            {
                // The embedded video is copied to a file in the temp folder and the media element
                // is pointed at that file. Each start overwrites any file of that name. If the
                // resource is missing or an exception is thrown, the message goes to the status
                // line and the window carries on without a background video.
                StreamResourceInfo videoResource = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Themes/Core/Background.mp4", UriKind.Absolute));
                if (videoResource != null)
                {
                    string tempVideoPath = Path.Combine(Path.GetTempPath(), "Background.mp4");
                    using (Stream resourceStream = videoResource.Stream)
                    using (var fileStream = new FileStream(tempVideoPath, FileMode.Create, FileAccess.Write))
                    {
                        resourceStream.CopyTo(fileStream);
                    }
                    BackgroundVideo.Source = new Uri(tempVideoPath);
                }
                else
                {
                    UpdateStatus("Error: Background video resource could not be loaded.");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Exception loading video: " + ex.Message);
            }

            Closing += OnClosing;
            Closed += OnClosed;

            // This needs the named option controls that InitializeComponent creates, and the
            // constructor calls it before the window is shown.
            InitOptions();

            // Root
            Visibility = Visibility.Collapsed;

            // Version
            VersionText.Content = PatchClient.Description + " " + PatchClient.AppVersion;

            // Tweaks
            AppSettings.IsEnabled = false;
            // Settings, Verify and Relocate stay disabled with a wait cursor until the first
            // UpdateButtons call enables them. Cancel starts out disabled.
            AppSettings.Cursor = Cursors.Wait;

            Verify.IsEnabled = false;
            Verify.Cursor = Cursors.Wait;

            Relocate.IsEnabled = false;
            Relocate.Cursor = Cursors.Wait;

            Cancel.IsEnabled = false;
            Cancel.Cursor = Cursors.Arrow;

            // Sections
            Selection.Visibility = Visibility.Hidden;
            // The progress panel shows first. SetPathMode swaps it with the Selection panel when a
            // path has to be chosen.
            Progress.Visibility = Visibility.Visible;

            // Hidden by Default
            OptionsView.Visibility = Visibility.Hidden;
            PatchView.Visibility = Visibility.Hidden;
            Modal.Visibility = Visibility.Hidden;

            // Control ToolTips
            InitButton(Website);
            InitButton(Discord);
            InitButton(ViewLogs);
            InitButton(Verify);
            InitButton(Relocate);
            InitButton(PatchCancel);
            InitButton(PatchStart);
            InitButton(AppIcon);
            InitButton(AppSettings);
            InitButton(AppMinimize);
            InitButton(AppClose);
            InitButton(LaunchClient);
            InitButton(LaunchClassicUO);
            InitButton(LaunchSteam);
            InitButton(LaunchRazor);
            InitButton(PathOK);
            InitButton(PathBrowse);
            InitButton(Cancel);

            //
            // Toggle Features
            //
            Tools.Visibility = _AppToolsEnabled ? Visibility.Visible : Visibility.Hidden;
            AppIcon.Visibility = _AppIconEnabled ? Visibility.Visible : Visibility.Hidden;
            Launch.Visibility = _LaunchEnabled ? Visibility.Visible : Visibility.Hidden;
            LaunchClient.Visibility = _LaunchClientEnabled ? Visibility.Visible : Visibility.Collapsed;
            LaunchClassicUO.Visibility = _LaunchClassicUOEnabled ? Visibility.Visible : Visibility.Hidden;
            LaunchSteam.Visibility = _LaunchSteamEnabled ? Visibility.Visible : Visibility.Hidden;
            LaunchRazor.Visibility = _LaunchRazorEnabled ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Checks whether the "GlobalFont" resource really loaded by measuring the same string at
        /// size 12 in that font and in Tahoma. If the two widths differ by less than 0.001, it
        /// treats the custom font as missing and shows a warning.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            try
            {
                // We need to get the FontFamily directly from the application's resources.
                var uoFont = (FontFamily)this.Resources["GlobalFont"];

                // Fallback font for comparison. A standard font like Arial or Tahoma is a good choice.
                var fallbackFont = new FontFamily("Tahoma");

                // Use very distinct characters to make the width difference noticeable.
                string verificationString = "Il1O0";

                // The window's DPI is passed in so both measurements use the same pixel scale as
                // the window.
                var dpi = VisualTreeHelper.GetDpi(this);

                var uoFontTypeface = new Typeface(uoFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                var uoFormattedText = new FormattedText(verificationString, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, uoFontTypeface, 12, Brushes.Black, dpi.PixelsPerDip);

                var fallbackFontTypeface = new Typeface(fallbackFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                var fallbackFormattedText = new FormattedText(verificationString, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, fallbackFontTypeface, 12, Brushes.Black, dpi.PixelsPerDip);


                // If the widths are virtually identical, it means WPF failed to load the custom font and is using the fallback.
                if (Math.Abs(uoFormattedText.Width - fallbackFormattedText.Width) < 0.001)
                {
                    // These two names are used only in the warning text.
                    string fontFacename = "UO Classic (rough)";
                    string fontFilename = "UOClassic.ttf";
                    MessageBox.Show(this,
                        $"The custom font '{fontFacename}' could not be loaded from the embedded resource ('{fontFilename}').\n\nThe application will use the default system font instead.\n\nThis is usually caused by the font file's 'Build Action' property not being set to 'Resource' in the project file. Please verify the project settings and rebuild.",
                        "Font Loading Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // This will catch any errors during font loading or measurement.
                MessageBox.Show(this,
                    $"An error occurred while verifying font resources:\n\n{ex.Message}",
                    "Font Check Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        #endregion

        #region Init Options
        /// <summary>
        /// Collects the option elements, hands the window to UserSettings.Initialize, and then
        /// keeps the dependent resolution and delay fields enabled only while their checkbox is
        /// checked. Each initial SetEnabled call runs after Initialize, so it reflects whatever
        /// state the checkboxes hold then.
        /// </summary>
        private void InitOptions()
        {
            OptionsElements = FindChildren<FrameworkElement>(Options, "Option").ToArray();

            UserSettings.Initialize(this);

            // Checked and Unchecked fire only on later changes, so the current state is applied
            // once here. A null IsChecked counts as disabled.
            SetEnabled(OptionRazorResolutionWidth, OptionRazorResolutionEnabled.IsChecked);
            SetEnabled(OptionRazorResolutionHeight, OptionRazorResolutionEnabled.IsChecked);

            OptionRazorResolutionEnabled.Checked += (s, o) =>
            {
                SetEnabled(OptionRazorResolutionWidth, true);
                SetEnabled(OptionRazorResolutionHeight, true);
            };

            OptionRazorResolutionEnabled.Unchecked += (s, o) =>
            {
                SetEnabled(OptionRazorResolutionWidth, false);
                SetEnabled(OptionRazorResolutionHeight, false);
            };

            SetEnabled(OptionSteamResolutionWidth, OptionSteamResolutionEnabled.IsChecked);
            SetEnabled(OptionSteamResolutionHeight, OptionSteamResolutionEnabled.IsChecked);

            OptionSteamResolutionEnabled.Checked += (s, o) =>
            {
                SetEnabled(OptionSteamResolutionWidth, true);
                SetEnabled(OptionSteamResolutionHeight, true);
            };

            OptionSteamResolutionEnabled.Unchecked += (s, o) =>
            {
                SetEnabled(OptionSteamResolutionWidth, false);
                SetEnabled(OptionSteamResolutionHeight, false);
            };

            SetEnabled(OptionClassicUOReconnectDelay, OptionClassicUOReconnect.IsChecked);

            OptionClassicUOReconnect.Checked += (s, o) =>
            {
                SetEnabled(OptionClassicUOReconnectDelay, true);
            };

            OptionClassicUOReconnect.Unchecked += (s, o) =>
            {
                SetEnabled(OptionClassicUOReconnectDelay, false);
            };
        }

        /// <summary>
        /// Runs the change synchronously on the UI thread; if the caller is already on that thread,
        /// it runs at once. Because of the comparison with true, both null and false disable the
        /// element. Nothing happens if there is no Dispatcher.
        /// </summary>
        private void SetEnabled(FrameworkElement element, bool? enabled)
        {
            var dispatcher = Dispatcher;

            if (dispatcher == null)
                return;

            Action<FrameworkElement, bool> action = (e, v) => { e.IsEnabled = v; };

            dispatcher.Invoke(action, element, enabled == true);
        }
        #endregion

        #region Init Buttons
        /// <summary>
        /// Every button set up here sends its click through BeginClickObject and EndClickObject.
        /// </summary>
        private void InitButton(FrameworkElement element)
        {
            element.Cursor = Cursors.Hand;
            element.MouseLeftButtonDown += BeginClickObject;
            element.MouseLeftButtonUp += EndClickObject;
        }
        #endregion

        #region Process Methods
        /// <summary>
        /// Shows the window, then waits on the UI thread while it makes the window visible and
        /// reapplies the launch button visibility from the switches. This reset does not check
        /// whether the files exist; UpdateButtons does that later.
        /// </summary>
        public void Running()
        {
            Show();

            Dispatcher?.Invoke(() =>
            {
                if (Visibility != Visibility.Visible)
                    Visibility = Visibility.Visible;

                Launch.Visibility = Visibility.Visible;
                LaunchClient.Visibility = _LaunchClientEnabled ? Visibility.Visible : Visibility.Collapsed;
                LaunchClassicUO.Visibility = _LaunchClassicUOEnabled ? Visibility.Visible : Visibility.Hidden;
                LaunchSteam.Visibility = _LaunchSteamEnabled ? Visibility.Visible : Visibility.Hidden;
                LaunchRazor.Visibility = _LaunchRazorEnabled ? Visibility.Visible : Visibility.Hidden;
            });
        }

        /// <summary>
        /// When state is true, the path box is first filled with Installer.InstallPath through
        /// SetPathText, which waits for the change. Then the swap to the Selection panel is queued
        /// without waiting. When state is false, the Progress panel comes back.
        /// </summary>
        public void SetPathMode(bool state)
        {
            if (state)
                PathText = Installer.InstallPath;

            Dispatcher?.BeginInvoke(new Action<bool>(v =>
                {
                    if (v)
                    {
                        Progress.Visibility = Visibility.Hidden;
                        Selection.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Selection.Visibility = Visibility.Hidden;
                        Progress.Visibility = Visibility.Visible;
                    }
                }),
                state);
        }

        public void SetPathSummary(string summary)
        {
            Dispatcher?.Invoke(new Action<string>(p => { PathMessage.Content = p; }), summary);
        }

        public void SetPathText(string path)
        {
            // ValidateInstallPath takes the path by ref and may change it before it is written to
            // the text box.
            Installer.ValidateInstallPath(ref path);
            Dispatcher?.Invoke(new Action<string>(p => { PathFolder.Text = p; }), path);
        }

        public void OnPathOKClick()
        {
            // Hands the normalized path from PathText to PatchClient.
            PatchClient.Instance.PathSelect(PathText);
        }

        /// <summary>
        /// The Modal overlay covers the window while the folder dialog is open. The dialog is owned
        /// by Handle, starts at the current path and shows PathSummary as its description. The path
        /// text is replaced only when the user presses OK.
        /// </summary>
        public void OnPathBrowseClick()
        {
            SetModal(true);

            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.RootFolder = Environment.SpecialFolder.Desktop;
                dialog.SelectedPath = PathText;
                dialog.ShowNewFolderButton = true;
                dialog.Description = PathSummary;

                if (dialog.ShowDialog(Handle) == System.Windows.Forms.DialogResult.OK)
                    PathText = dialog.SelectedPath;
            }

            SetModal(false);
        }

        /// <summary>
        /// Switches the tool strip between Hidden and Visible; the target state is worked out from
        /// the current value before the dispatch.
        /// </summary>
        private void OnAppIconClick()
        {
            Dispatcher?.Invoke(new Action<Visibility>(v => { Tools.Visibility = v; }),
                Tools.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden);
        }

        /// <summary>
        /// Opening the options runs UserSettings.Pull before the view appears and pushes a
        /// ToolModal level. Closing does the opposite in reverse order: it hides the view, pops the
        /// level and then calls UserSettings.Push.
        /// </summary>
        private void OnAppSettingsClick()
        {
            Dispatcher?.Invoke(new Action<Visibility>(v =>
                {
                    if (v == Visibility.Visible)
                    {
                        UserSettings.Pull();
                        PushToolModal();
                        OptionsView.Visibility = v;
                    }
                    else
                    {
                        OptionsView.Visibility = v;
                        PopToolModal();
                        UserSettings.Push();
                    }
                }),
                OptionsView.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden);
        }

        private void PushToolModal()
        {
            _ToolModal++;
            ToolModal.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The hide check uses "&lt;= 0", so extra pops leave the overlay hidden. Any later push
        /// shows it again.
        /// </summary>
        private void PopToolModal()
        {
            if (--_ToolModal <= 0)
            {
                ToolModal.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Refreshes the selection summary first, then binds the grid to the live
        /// PatchProcessor.Queue and shows the view.
        /// </summary>
        public void OpenPatchView()
        {
            Dispatcher?.Invoke(() =>
            {
                UpdatePatchStatus();
                PatchQueue.DataContext = PatchProcessor.Queue;
                PatchView.Visibility = Visibility.Visible;
            });
        }

        public void ClosePatchView()
        {
            Dispatcher?.Invoke(() =>
            {
                // Binding an empty sequence clears the grid rows when the view closes.
                PatchQueue.DataContext = Enumerable.Empty<FileDifference>();
                PatchView.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// The view closes first, then the processor is told to drop the queued files.
        /// OnPatchStartClick follows the same order but tells the processor to process them.
        /// </summary>
        private void OnPatchCancelClick()
        {
            ClosePatchView();
            PatchProcessor.NotifyClearQueue();
        }

        private void OnPatchStartClick()
        {
            ClosePatchView();
            PatchProcessor.NotifyProcessQueue();
        }

        /// <summary>
        /// Marking the press as handled stops OnMouseLeftButtonDown and HandleDrag from starting a
        /// window drag when a button is pressed.
        /// </summary>
        private void BeginClickObject(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _ClickObject = e.Source as FrameworkElement;
        }

        private void EndClickObject(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            EndClickObject(e.Source as FrameworkElement);
        }

        /// <summary>
        /// Acts only when the release Source is the element that was pressed. The finally block
        /// clears _ClickObject and calls UITheme.Update on every path, including early returns and
        /// exceptions.
        /// </summary>
        private void EndClickObject(FrameworkElement element)
        {
            try
            {
                if (element == null || _ClickObject == null || _ClickObject != element)
                    return;

                if (_ClickObject == AppIcon)
                    OnAppIconClick();
                else if (_ClickObject == AppSettings)
                    OnAppSettingsClick();
                else if (_ClickObject == AppMinimize)
                    WindowState = WindowState.Minimized;
                else if (_ClickObject == AppClose)
                    PatchClient.ForceExit(false);
                else if (_ClickObject == LaunchClient)
                {
                    // Launch clicks are ignored while IsWorking is true. The LaunchClose setting
                    // is passed along with its negation, and the working directory is the folder
                    // that holds the executable.
                    if (!IsWorking)
                    {
                        var shouldClose = UserSettings.PatchSettings.LaunchClose;
                        var exePath = Installer.CombinePath(Installer.UOExePath);
                        var dirPath = Path.GetDirectoryName(exePath);

                        PatchClient.Launch(exePath, string.Empty, dirPath, true, shouldClose, !shouldClose);
                    }
                }
                else if (_ClickObject == LaunchClassicUO)
                {
                    if (!IsWorking)
                    {
                        var shouldClose = UserSettings.PatchSettings.LaunchClose;
                        var exePath = Installer.CombinePath(Installer.ClassicUOExePath);
                        var dirPath = Path.GetDirectoryName(exePath);

                        PatchClient.Launch(exePath, string.Empty, dirPath, true, shouldClose, !shouldClose);
                    }
                }
                else if (_ClickObject == LaunchSteam)
                {
                    if (!IsWorking)
                    {
                        var shouldClose = UserSettings.PatchSettings.LaunchClose;
                        var exePath = Installer.CombinePath(Installer.SteamExePath);
                        var dirPath = Path.GetDirectoryName(exePath);

                        PatchClient.Launch(exePath, string.Empty, dirPath, true, shouldClose, !shouldClose);
                    }
                }
                else if (_ClickObject == LaunchRazor)
                {
                    if (!IsWorking)
                    {
                        var shouldClose = UserSettings.PatchSettings.LaunchClose;
                        var exePath = Installer.CombinePath(Installer.RazorExePath);
                        var dirPath = Path.GetDirectoryName(exePath);

                        // Razor is the only launch target that receives extra arguments, namely
                        // Installer.RazorArgs.
                        PatchClient.Launch(exePath, Installer.RazorArgs, dirPath, true, shouldClose, !shouldClose);
                    }
                }
                else if (_ClickObject == PathOK)
                    OnPathOKClick();
                else if (_ClickObject == PathBrowse)
                    OnPathBrowseClick();
                else if (_ClickObject == Cancel)
                {
                    // Cancel passes the request on only while work is running.
                    if (IsWorking)
                        PatchClient.CancelProcess();
                }
                else if (_ClickObject == Website)
                    OnWebsiteClick();
                else if (_ClickObject == Discord)
                    OnDiscordClick();
                else if (_ClickObject == ViewLogs)
                    OnViewLogsClick();
                else if (_ClickObject == Verify)
                    OnVerifyClick();
                else if (_ClickObject == Relocate)
                    OnRelocateClick();
                else if (_ClickObject == PatchStart)
                    OnPatchStartClick();
                else if (_ClickObject == PatchCancel)
                    OnPatchCancelClick();
            }
            finally
            {
                _ClickObject = null;

                UITheme.Update(this);
            }
        }

        /// <summary>
        /// Looks the key up through UITheme in this window's dictionary, which holds the copied
        /// application resources.
        /// </summary>
        public T GetResource<T>(string key)
        {
            return UITheme.GetResource<T>(Resources, key);
        }

        private static void OnWebsiteClick()
        {
            // Uses the Launch overload that takes a single target and three flags, not the
            // executable form used for the launch buttons.
            PatchClient.Launch(_Website, false, false, false);
        }

        private static void OnDiscordClick()
        {
            PatchClient.Launch(_Discord, false, false, false);
        }

        /// <summary>
        /// Reuses the existing log window, bringing it to the front, only when its Interface is
        /// this window. Otherwise it creates a new one and fills it with at most the last 1024
        /// status lines. For example, 1500 queued lines skip 476 and show the final 1024, with a
        /// newline before and after the block.
        /// </summary>
        private void OnViewLogsClick()
        {
            if (LogInterface != null && LogInterface.Interface == this)
            {
                LogInterface.Focus();
                return;
            }

            LogInterface = new LogUI(this);
            LogInterface.Closed += OnLogInterfaceClosed;

            var count = StatusLog.Count;
            var lines = StatusLog.AsEnumerable();

            if (count > 1024)
                lines = lines.Skip(count - 1024);

            var text = Environment.NewLine + string.Join(Environment.NewLine, lines) + Environment.NewLine;

            LogInterface.Replace(text);
            LogInterface.Show();
        }

        private static void OnVerifyClick()
        {
            // The logs are cleared before verification, so the log shows only this run. The
            // null-conditional call does nothing when there is no client instance.
            PatchClient.ClearLogs();
            PatchClient.Instance?.Verify();
        }

        private static void OnRelocateClick()
        {
            PatchClient.Instance?.Relocate();
        }
        #endregion

        #region IO Methods
        /// <summary>
        /// Drags only on an unhandled left press, so presses the button handlers have already
        /// handled never move the window. DragMove needs the left button to be down, which the
        /// checks make sure of.
        /// </summary>
        private void HandleDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left)
                return;

            DragMove();
        }

        private void OnClosing(object sender, EventArgs e)
        {
            // Settings are saved before the log window closes. Any exception from closing the log
            // window is ignored, so it cannot stop this window from closing.
            UserSettings.Push();

            try
            {
                if (LogInterface != null)
                    LogInterface.Close();
            }
            catch
            {
            }
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            try
            {
                // Closing the main window exits the client, and any exception during the exit is
                // ignored.
                PatchClient.ForceExit(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unsubscribes and clears the reference, so the next View Logs click creates a new log
        /// window.
        /// </summary>
        private void OnLogInterfaceClosed(object sender, EventArgs e)
        {
            if (LogInterface == null)
                return;

            LogInterface.Closed -= OnLogInterfaceClosed;
            LogInterface = null;
        }
        #endregion

        #region UI Methods
        public void SetModal(bool state)
        {
            // Invoke waits, so the overlay is shown before a blocking dialog opens and is hidden
            // before the caller continues.
            Dispatcher?.Invoke(new Action<bool>(v => { Modal.Visibility = v ? Visibility.Visible : Visibility.Hidden; }),
                state);
        }

        /// <summary>
        /// IsWorking is read on the calling thread at call time and passed in as w. While work
        /// runs, Verify and Relocate are disabled, Cancel is enabled, and the launch panel is
        /// hidden. Settings become available only once Installer reports an installation.
        /// </summary>
        public void UpdateButtons()
        {
            Dispatcher?.BeginInvoke(new Action<bool>(w =>
                {
                    AppSettings.IsEnabled = Installer.IsInstalled;
                    AppSettings.Cursor = Cursors.Hand;

                    Verify.IsEnabled = !w;
                    Verify.Cursor = w ? Cursors.Wait : Cursors.Hand;

                    Relocate.IsEnabled = !w;
                    Relocate.Cursor = w ? Cursors.Wait : Cursors.Hand;

                    Cancel.IsEnabled = w;
                    Cancel.Cursor = !w ? Cursors.Arrow : Cursors.Hand;

                    Launch.Visibility = !w ? Visibility.Visible : Visibility.Hidden;

                    UpdateButton(w, Installer.UOExePath, LaunchClient);
                    UpdateButton(w, Installer.ClassicUOExePath, LaunchClassicUO);
                    UpdateButton(w, Installer.SteamExePath, LaunchSteam);
                    UpdateButton(w, Installer.RazorExePath, LaunchRazor);
                }),
                IsWorking);
        }

        /// <summary>
        /// Hides a launch button while work runs, when the button is LaunchClient, or when its
        /// executable is missing under the install path. Otherwise it shows the button. The scale
        /// transform squashes a hidden button to zero width as well as collapsing it.
        /// </summary>
        void UpdateButton(bool w, string exePath, Image button)
        {
            var state = w || button == LaunchClient;
            if (state || !File.Exists(Installer.CombinePath(exePath)))
            {
                button.Visibility = Visibility.Collapsed;
                button.RenderTransform = new ScaleTransform(0.0, 1.0);
            }
            else
            {
                button.Visibility = Visibility.Visible;
                button.RenderTransform = new ScaleTransform(1.0, 1.0);
            }
        }

        public void ClearStatus()
        {
            UpdateStatus(null);
        }

        /// <summary>
        /// Trims and formats the message, clears the label if the result is blank, and then removes
        /// every bracket tag made of C, P or "|" characters followed by a space. For example,
        /// "[Patch] Done" becomes "Done". Messages that mention ThreadAbortException or
        /// ObjectDisposedException are dropped completely. Everything else goes into StatusLog and
        /// the open log window.
        /// </summary>
        public void UpdateStatus(string value, params object[] args)
        {
            value = value ?? string.Empty;
            value = value.Trim();
            // The args are applied before the empty check, so a format that expands to whitespace
            // only clears the label and is not logged. A message without args is shown as it is,
            // braces included.
            if (args.Length > 0)
                value = string.Format(value, args);

            if (string.IsNullOrWhiteSpace(value))
            {
                Dispatcher.BeginInvoke(new Action<string>(v => { Status.Content = v; }), string.Empty);
                return;
            }

            value = Regex.Replace(value, @"\[[C|P]+[^\]]*\] ", string.Empty);

            if (value.Contains("ThreadAbortException") || value.Contains("ObjectDisposedException"))
                return;

            StatusLog.Enqueue(value);
            LogInterface?.Log(value);

            // Messages that start with "Exception Thrown:" are logged but never shown on the
            // status label.
            if (value.StartsWith("Exception Thrown:", StringComparison.OrdinalIgnoreCase))
                return;

            // The label is cut just after "Failed:", which is 7 characters long. For example,
            // "Download Failed: timeout" finds the word at 9, and the label shows "Download
            // Failed:". The full text stays in the log.
            int failedIndex = value.IndexOf("Failed:", StringComparison.OrdinalIgnoreCase);

            if (failedIndex > -1)
                value = value.Substring(0, failedIndex + 7);

            Dispatcher?.BeginInvoke(new Action<string>(v => { Status.Content = v; }), value);
        }

        /// <summary>
        /// Unlike UpdateStatus, this always runs string.Format, even with no args, so any braces in
        /// the value are read as format items. Null is shown as an empty label.
        /// </summary>
        public void UpdateSpeed(string value, params object[] args)
        {
            value = value ?? string.Empty;
            value = value.Trim();
            value = string.Format(value, args);

            Dispatcher?.BeginInvoke(new Action<string>(v => { Speed.Content = v; }), value);
        }

        /// <summary>
        /// The formatted byte count goes through the string overload, which puts it on the Speed
        /// label.
        /// </summary>
        public void UpdateSpeed(long bytes)
        {
            UpdateSpeed(Factory.FormatSize(bytes, false, true));
        }

        public void ClearSpeed()
        {
            UpdateSpeed(string.Empty);
        }

        public void FillProgress1()
        {
            FillProgress1(1.0);
        }

        /// <summary>
        /// With value equal to max, any positive value fills the bar completely. A value of zero or
        /// less leaves it empty, because OnUpdateProgress1 treats a max of zero or less as empty.
        /// </summary>
        public void FillProgress1(double value)
        {
            UpdateProgress1(value, value);
        }

        public void ResetProgress1()
        {
            UpdateProgress1(0.0, 0.0);
        }

        /// <summary>
        /// The redraw is queued on the Dispatcher, so several quick updates are drawn in order,
        /// each with its own values.
        /// </summary>
        public void UpdateProgress1(double value, double maxValue)
        {
            Dispatcher.BeginInvoke(new Action<double, double>(OnUpdateProgress1), value, maxValue);
        }

        /// <summary>
        /// Draws the bar by clipping Progress1 to a rectangle whose width is the completed fraction
        /// of its ActualWidth. For example, a width of 300 with v 25 and m 100 gives 75. The width
        /// is clamped to the range 0 to ActualWidth, so v above m shows a full bar. The clip
        /// geometry is created once and reused after that. The width is read when the queued call
        /// runs, and the clip is not recalculated when the bar is resized.
        /// </summary>
        private void OnUpdateProgress1(double v, double m)
        {
            double x = 0, y = 0;
            double w = Progress1.ActualWidth, h = Progress1.ActualHeight;

            w = m <= 0 ? 0 : Math.Max(0, Math.Min(w, w * (v / m)));

            var rect = new Rect(x, y, w, h);

            if (!(Progress1.Clip is RectangleGeometry progress))
                Progress1.Clip = (progress = new RectangleGeometry(rect));

            progress.Rect = rect;
        }

        public void FillProgress2()
        {
            FillProgress2(1.0);
        }

        public void FillProgress2(double value)
        {
            UpdateProgress2(value, value);
        }

        public void ResetProgress2()
        {
            UpdateProgress2(0.0, 0.0);
        }

        public void UpdateProgress2(double value, double maxValue)
        {
            Dispatcher.BeginInvoke(new Action<double, double>(OnUpdateProgress2), value, maxValue);
        }

        /// <summary>
        /// Same clipping as OnUpdateProgress1, applied to the second bar, Progress2.
        /// </summary>
        private void OnUpdateProgress2(double v, double m)
        {
            double x = 0, y = 0;
            double w = Progress2.ActualWidth, h = Progress2.ActualHeight;

            w = m <= 0 ? 0 : Math.Max(0, Math.Min(w, w * (v / m)));

            var rect = new Rect(x, y, w, h);

            if (!(Progress2.Clip is RectangleGeometry progress))
                Progress2.Clip = (progress = new RectangleGeometry(rect));

            progress.Rect = rect;
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Starts a window drag only when the press lands on the window itself and no button
        /// handler has already handled it.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            if (e.Source != this || e.Handled)
                return;

            e.Handled = true;
            DragMove();
        }
        #endregion

        #region Patch Queue Handling
        /// <summary>
        /// A null IsChecked counts as true. The new state is first written to Apply on every queued
        /// FileDifference. Then only the rows that are currently realized get their single-item
        /// boxes, tooltips and Action cells updated. The row walk stops at the first row whose Item
        /// is not a FileDifference.
        /// </summary>
        private void OnPatchQueueToggleAll(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb))
                return;

            e.Handled = true;

            var state = cb.IsChecked.GetValueOrDefault(true);

            foreach (var diff in PatchProcessor.Queue)
            {
                diff.Apply = state;
            }

            cb.ToolTip = "Select " + (state ? "None" : "All");

            foreach (var box in FindChildren<CheckBox>(PatchQueue, "ToggleApplySingle"))
            {
                box.IsChecked = state;
                box.ToolTip = state ? "Included" : "Excluded";
            }

            foreach (var row in FindChildren<DataGridRow>(PatchQueue, ".*"))
            {
                if (!(row.Item is FileDifference diff))
                    break;

                foreach (var cell in FindChildren<DataGridCell>(row, ".*"))
                {
                    // The Action column is found by its header text, so renaming that header would
                    // stop these cells from refreshing.
                    if (!string.Equals(Convert.ToString(cell.Column.Header), "Action"))
                        continue;

                    cell.Content = diff.Action;
                    break;
                }
            }

            UpdatePatchStatus();
        }

        /// <summary>
        /// The header checkbox ends up checked only when this box is checked and no other realized
        /// single box is unchecked. Then only the row that holds this checkbox gets its Action cell
        /// refreshed. The found flag breaks out of all three nested loops once that cell is
        /// written.
        /// </summary>
        private void OnPatchQueueToggleApply(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb))
                return;

            e.Handled = true;

            var state = cb.IsChecked.GetValueOrDefault(true);

            cb.ToolTip = state ? "Included" : "Excluded";

            var all = state;

            if (state)
            {
                foreach (var box in FindChildren<CheckBox>(PatchQueue, "ToggleApplySingle"))
                {
                    if (box != cb && box.IsChecked.GetValueOrDefault(true) == false)
                    {
                        all = false;
                        break;
                    }
                }
            }

            foreach (var box in FindChildren<CheckBox>(PatchQueue, "ToggleApplyAll"))
            {
                box.IsChecked = all;
                box.ToolTip = "Select " + (all ? "None" : "All");
            }

            foreach (var row in FindChildren<DataGridRow>(PatchQueue, ".*"))
            {
                if (!(row.Item is FileDifference diff))
                    break;

                var found = false;

                foreach (var box in FindChildren<CheckBox>(row, "ToggleApplySingle"))
                {
                    if (box != cb)
                        continue;

                    foreach (var cell in FindChildren<DataGridCell>(row, ".*"))
                    {
                        if (string.Equals(Convert.ToString(cell.Column.Header), "Action"))
                        {
                            cell.Content = diff.Action;
                            found = true;
                            break;
                        }
                    }

                    if (found)
                        break;
                }

                if (found)
                    break;
            }

            UpdatePatchStatus();
        }

        /// <summary>
        /// Counts every queued difference, counts the ones with Apply set, and adds up their
        /// RemoteSize. For example, 3 applied out of 1200 gives "3 / 1,200 Selected (…)", grouped
        /// by the current culture. When every item is selected, including when the queue is empty,
        /// the header box is checked. It is never unchecked here.
        /// </summary>
        public void UpdatePatchStatus()
        {
            var total = 0;
            var count = 0;
            var size = 0L;

            foreach (var diff in PatchProcessor.Queue)
            {
                ++total;

                if (!diff.Apply)
                    continue;

                ++count;
                size += diff.RemoteSize;
            }

            var sizeString = Factory.FormatSize(size, false, false);

            PatchStatus.Content = string.Format("{0:#,0} / {1:#,0} Selected ({2})", count, total, sizeString);

            if (count < total)
                return;

            foreach (var box in FindChildren<CheckBox>(PatchQueue, "ToggleApplyAll"))
            {
                box.IsChecked = true;
                box.ToolTip = "Select None";
            }
        }
        #endregion



        /// <summary>
        /// Loops the background video by rewinding to the start and playing again each time it
        /// ends.
        /// </summary>
        private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MediaElement me)
            {
                me.Position = TimeSpan.Zero;
                me.Play();
            }
        }
    }
}
