/*
 * Builds and drives the launcher's settings page. The page is loaded from an embedded XAML
 * resource, and most buttons are wired through Bind, which shows an InvalidOperationException's
 * message through notify and logs any other failure. Checkbox toggles are stored as DWORD values
 * under a per-user registry key. Voice-client inspection runs off the UI thread in RefreshVoice
 * and is applied back on the dispatcher in FinishVoiceCheck, with the checkingVoice and
 * checkVoiceAgain flags merging overlapping requests. Beta activation, plugin installation and
 * tray hiding each check a busy flag and the closed flag, which the owner's Closed handler sets so
 * that late callbacks stop touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;
using Windows = System.Windows;

namespace JalnoVan
{
    internal sealed class LauncherSettings
    {
        /// <summary>
        /// Registry.GetValue and SetValue take the full key path, including the hive name. Each
        /// toggle's element id becomes the value name under this key.
        /// </summary>
        const string Preferences = @"HKEY_CURRENT_USER\Software\Synodex\Launcher";

        readonly Window owner;
        readonly GameInstallation game;
        readonly Action<string> notify;
        readonly Action onChanged;
        readonly BetaAccess beta;
        readonly Action onAccessChanged;
        readonly FrameworkElement sceneViewport;
        readonly Storyboard illustrationMotion;
        /// <summary>
        /// True once illustrationMotion has been begun as controllable on owner. Pause, Resume and
        /// Remove are only called while it is set.
        /// </summary>
        bool motionStarted;
        Forms.NotifyIcon trayIcon;
        /// <summary>
        /// When set, the Closing handler lets the window really close instead of hiding it to the
        /// tray.
        /// </summary>
        bool quitting;
        /// <summary>
        /// Set by the owner's Closed handler. Async continuations and dispatcher callbacks check it
        /// before they touch any control.
        /// </summary>
        bool closed;
        bool activating;
        /// <summary>
        /// Text shown in BetaStatus after a failed activation. It is reset to null at the start of
        /// each attempt.
        /// </summary>
        string activationError;
        bool pluginBusy;
        bool checkingVoice;
        /// <summary>
        /// Records that a check was requested while one was running, or that the client path
        /// changed during a check, so FinishVoiceCheck starts another.
        /// </summary>
        bool checkVoiceAgain;
        VoiceInstallation voice;
        readonly DispatcherTimer voiceTimer = new DispatcherTimer();
        static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Synodex\\Launcher\\Logs");
        internal VoiceInstallation Voice { get { return voice; } }
        internal bool VoiceChecked { get; private set; }
        internal event Action VoiceChanged;
        /// <summary>
        /// Set by the host. The CheckLauncherUpdate handler does nothing while it is null.
        /// </summary>
        internal Func<Task> RequestLauncherUpdate { private get; set; }
        internal FrameworkElement View { get; private set; }

        internal LauncherSettings(Window owner, GameInstallation game, Action<string> notify,
                                  Action onChanged, BetaAccess beta, Action onAccessChanged,
                                  Action openMods)
        {
            this.owner = owner;
            this.game = game;
            this.notify = notify;
            this.onChanged = onChanged;
            this.beta = beta;
            this.onAccessChanged = onAccessChanged;
            // The viewport and storyboard come from the owner window, not the settings view, so
            // RefreshBackground and ApplyAnimation control the main window's background scene.
            sceneViewport = (FrameworkElement)owner.FindName("SceneViewport");
            illustrationMotion = (Storyboard)owner.Resources["IllustrationMotion"];
            // Every later Find looks names up in this loaded tree, so all Bind and Find calls must
            // come after this line.
            using (Stream stream = typeof(LauncherSettings).Assembly.GetManifestResourceStream("Synodex.SettingsPage.xaml"))
                View = (FrameworkElement)XamlReader.Load(stream);
            Bind("GameBrowse", ChooseGameFolder);
            Bind("VoiceBrowse", ChooseVoice);
            Bind("ChooseCompatibleVoice", ChooseVoice);
            // onChanged runs after Detect so the host picks up the newly found paths before the
            // completion message appears.
            Bind("DetectButton", () => { game.Detect(); onChanged(); notify("Поиск установленных программ завершён."); });
            Bind("ConnectVoice", ConnectVoice);
            Bind("DownloadVoice", delegate
            {
                VoiceActions.DownloadClient();
                notify("После установки TeamSpeak нажмите «Проверить снова» или укажите путь к клиенту.");
            });
            Bind("OpenClientFolder", () => OpenFolder(Path.GetDirectoryName(game.VoicePath)));
            Bind("RecheckVoice", RecheckVoice);
            Bind("OpenPlugins", () => OpenFolder(voice.UserPluginFolder));
            Bind("OpenLocalPlugins", () => OpenFolder(voice.ClientPluginFolder));
            // The three plugin buttons attach async handlers directly instead of going through
            // Bind, because InstallRadio catches and reports its own exceptions. LocalPlugin
            // passes true so the user picks a package file; the other two fetch the official
            // package.
            Find<Button>("LocalPlugin").Click += async delegate
            {
                await InstallRadio(true);
            };
            Find<Button>("InstallPlugin").Click += async delegate
            {
                await InstallRadio(false);
            };
            Find<Button>("RepairPlugin").Click += async delegate
            {
                await InstallRadio(false);
            };
            Bind("ReviewRadio", () => Find<Expander>("VoiceDiagnostics").IsExpanded = true);
            Bind("ManageMod", openMods);
            Bind("LauncherLogs", delegate { Directory.CreateDirectory(LogFolder); OpenFolder(LogFolder); });
            Find<Button>("CheckLauncherUpdate").Click += async delegate
            {
                if (RequestLauncherUpdate != null) await RequestLauncherUpdate();
            };
            PasswordBox activationCode = Find<PasswordBox>("BetaCode");
            activationCode.PasswordChanged += delegate { UpdateActivationButton(); };
            // Enter in the code box submits the same way as the button. Marking the event handled
            // keeps the key from reaching other handlers.
            activationCode.KeyDown += async delegate (object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                await ActivateBeta();
            };
            Find<Button>("ActivateBeta").Click += async delegate { await ActivateBeta(); };
            // Each tab radio gets a handler that captures its own target. Checking one tab shows
            // that tab's pane and collapses the other two.
            foreach (string target in new[] { "General", "Voice", "Updates" })
                Find<RadioButton>("Tab" + target).Checked += delegate
                {
                    foreach (string tab in new[] { "General", "Voice", "Updates" })
                        Find<FrameworkElement>(tab + "Pane").Visibility = tab == target
                            ? Visibility.Visible : Visibility.Collapsed;
                    // The Voice and Updates tabs re-read game and voice state, so their data is
                    // current whenever they are shown.
                    if (target != "General") Refresh();
                };
            // Tray has no apply action because only the Closing handler reads it. When nothing is
            // stored in the registry, Tray and Animate default to on and PlainBackground defaults
            // to off.
            SetUpToggle("Tray", () => { }, true);
            SetUpToggle("PlainBackground", RefreshBackground);
            SetUpToggle("Animate", ApplyAnimation, true);
            // Visibility and window-state changes re-run ApplyAnimation, so the storyboard pauses
            // while the scene is hidden or minimized and resumes afterwards.
            sceneViewport.IsVisibleChanged += delegate { ApplyAnimation(); };
            owner.StateChanged += delegate { ApplyAnimation(); };
            // ToString(4) prints all four version parts, so an assembly version of 1.2 appears as
            // 1.2.0.0.
            Find<TextBlock>("LauncherBuild").Text = "JalnoVan "
                + typeof(LauncherSettings).Assembly.GetName().Version.ToString(4);
            if (Windows.Application.Current != null)
                Windows.Application.Current.SessionEnding += delegate { quitting = true; };
            // With the tray option on, the close is cancelled and the window is hidden instead. If
            // ShowTrayIcon throws, Cancel is never set, so the window closes and the failure is
            // logged.
            owner.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (!quitting && Find<CheckBox>("Tray").IsChecked == true)
                    try { ShowTrayIcon(); owner.Hide(); e.Cancel = true; }
                    catch (Exception) { Log("Не удалось создать значок в области уведомлений."); }
            };
            // Polls every six seconds, but skips a tick while a check is already running or the
            // window is hidden or minimized.
            voiceTimer.Interval = TimeSpan.FromSeconds(6);
            voiceTimer.Tick += delegate
            {
                if (!checkingVoice && owner.IsVisible && owner.WindowState != WindowState.Minimized)
                    RecheckVoice();
            };
            owner.Activated += delegate { RecheckVoice(); };
            // The timer runs only while the window is visible, so hiding to the tray stops polling
            // until Restore shows the window again.
            owner.IsVisibleChanged += delegate
            {
                if (owner.IsVisible) voiceTimer.Start();
                else voiceTimer.Stop();
            };
            owner.Closed += delegate
            {
                // closed is set first so that pending dispatcher callbacks and async continuations
                // return without touching the disposed UI.
                closed = true;
                voiceTimer.Stop();
                if (motionStarted) illustrationMotion.Remove(owner);
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    // The tray icon's menu and its cloned icon are created in ShowTrayIcon and are
                    // owned here, so they are disposed along with the NotifyIcon.
                    trayIcon.ContextMenuStrip.Dispose();
                    trayIcon.Icon.Dispose();
                    trayIcon.Dispose();
                }
            };
            Log("Лаунчер запущен.");
            Refresh();
        }

        internal void ShowBetaEntry()
        {
            Find<RadioButton>("TabUpdates").IsChecked = true;
            PasswordBox code = Find<PasswordBox>("BetaCode");
            // The box may be hidden once a code is activated, or disabled during an activation;
            // Focus is only attempted when the box can take input.
            if (code.IsVisible && code.IsEnabled) code.Focus();
        }

        internal void ShowVoiceSetup()
        {
            Find<RadioButton>("TabVoice").IsChecked = true;
        }

        void UpdateActivationButton()
        {
            // The SecureString is disposed once its length is read. The button stays disabled
            // while an activation runs or while the box is empty.
            using (SecureString code = Find<PasswordBox>("BetaCode").SecurePassword)
                Find<Button>("ActivateBeta").IsEnabled = !activating && code.Length > 0;
        }

        internal void RefreshBeta()
        {
            bool open = beta.IsOpen;
            PasswordBox code = Find<PasswordBox>("BetaCode");
            // Once access exists, any leftover text is cleared. This is skipped during an
            // activation because ActivateBeta clears the box itself.
            if (open || beta.HasActivation) { if (!activating) code.Clear(); }
            // The whole section hides when admission is paused or the server is open. The entry
            // row hides separately once a code has been activated.
            Find<FrameworkElement>("BetaSection").Visibility = Launcher.AdmissionPaused || open
                ? Visibility.Collapsed : Visibility.Visible;
            Find<FrameworkElement>("BetaEntry").Visibility = beta.HasActivation ? Visibility.Collapsed : Visibility.Visible;
            code.IsEnabled = !activating;
            UpdateActivationButton();
            // The status text follows a fixed priority: activated, then checking, then the last
            // error, then the default prompt.
            Find<TextBlock>("BetaStatus").Text = beta.HasActivation
                ? "Код активирован. Можно подключиться с главной страницы."
                : (activating ? "Проверяем код…"
                              : (activationError ?? "Введите код приглашения, чтобы подключиться к серверу до открытия."));
        }

        /// <summary>
        /// Returns at once on re-entry, after close, when access already exists, or when the button
        /// is disabled (for example, with an empty box). InvalidOperationException messages are
        /// shown as they are; any other failure gets a generic retry message. The finally block
        /// resets the flag and calls onAccessChanged so the host can refresh. Focus returns to the
        /// box after a failure only if the window is active.
        /// </summary>
        async Task ActivateBeta()
        {
            if (closed || activating || beta.IsOpen || beta.HasActivation
                || !Find<Button>("ActivateBeta").IsEnabled) return;
            PasswordBox code = Find<PasswordBox>("BetaCode");
            activating = true;
            activationError = null;
            try
            {
                // The password is read and handed to ActivateAsync before the box is cleared.
                // RefreshBeta then shows the checking state while the call is awaited.
                Task activation = beta.ActivateAsync(code.Password);
                code.Clear();
                RefreshBeta();
                await activation;
            }
            catch (InvalidOperationException exception)
            {
                activationError = exception.Message;
            }
            catch (Exception)
            {
                activationError = "Не удалось проверить код. Попробуйте ещё раз.";
            }
            finally
            {
                code.Clear();
                activating = false;
                if (!closed)
                {
                    onAccessChanged();
                    if (activationError != null && owner.IsActive && code.IsVisible) code.Focus();
                }
            }
        }

        internal void ShowUpdater() { Find<RadioButton>("TabUpdates").IsChecked = true; }

        /// <summary>
        /// A null percent hides the bar and resets it to 0. A value such as 40 shows the bar with
        /// Value 40. The check button is disabled while busy is true.
        /// </summary>
        internal void ShowLauncherUpdateStatus(string message, bool busy, int? percent = null)
        {
            Find<Button>("CheckLauncherUpdate").IsEnabled = !busy;
            Find<TextBlock>("UpdateStatus").Text = message;
            ProgressBar bar = Find<ProgressBar>("UpdateProgress");
            bar.Visibility = percent.HasValue ? Visibility.Visible : Visibility.Collapsed;
            bar.Value = percent ?? 0;
        }

        /// <summary>
        /// quitting is set before Close so the Closing handler does not divert the close to the
        /// tray.
        /// </summary>
        internal void CloseForLauncherUpdate() { quitting = true; owner.Close(); }

        /// <summary>
        /// Each line is prefixed with a local timestamp. Once the file exceeds 262144 bytes (256
        /// KiB), it is emptied before the next append. I/O, permission and security errors are
        /// swallowed, so logging never throws into its callers.
        /// </summary>
        static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(LogFolder);
                string path = Path.Combine(LogFolder, "launcher.log");
                if (File.Exists(path) && new FileInfo(path).Length > 262144) File.WriteAllText(path, "");
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                    + text + Environment.NewLine);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
        }

        /// <summary>
        /// Reads the stored DWORD; a missing or non-integer value keeps defaultEnabled. apply runs
        /// once at setup so the UI matches the loaded state. On each click, the value is written
        /// first and then applied. If either step throws, the checkbox is flipped back and the user
        /// is told.
        /// </summary>
        void SetUpToggle(string id, Action apply, bool defaultEnabled = false)
        {
            CheckBox box = Find<CheckBox>(id);
            bool enabled = defaultEnabled;
            try
            {
                // With a null default, a missing key or value comes back as null, and the is int
                // test keeps the default.
                object value = Registry.GetValue(Preferences, id, null);
                if (value is int) enabled = (int)value != 0;
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            box.IsChecked = enabled;
            apply();
            box.Click += delegate
            {
                try
                {
                    Registry.SetValue(Preferences, id, box.IsChecked == true ? 1 : 0,
                                      RegistryValueKind.DWord);
                    apply();
                }
                catch (Exception)
                {
                    box.IsChecked = box.IsChecked != true;
                    notify("Windows не разрешила сохранить настройку.");
                }
            };
        }

        /// <summary>
        /// The scene shows only on the home page with the plain background off. On any other page,
        /// or with plain background on, it collapses. Animate is disabled while the plain
        /// background is on.
        /// </summary>
        internal void RefreshBackground()
        {
            bool enabled = Find<CheckBox>("PlainBackground").IsChecked == true;
            bool home = ((RadioButton)owner.FindName("NavHome")).IsChecked == true;
            sceneViewport.Visibility = home && !enabled ? Visibility.Visible : Visibility.Collapsed;
            Find<CheckBox>("Animate").IsEnabled = !enabled;
            ApplyAnimation();
        }

        /// <summary>
        /// Handles four cases. If animation is off or the viewport is not set Visible, the
        /// storyboard is removed and the flag cleared, so it starts fresh when re-enabled. If the
        /// viewport is set Visible but not actually shown (IsVisible false), or the window is
        /// minimized, it is paused. Otherwise it is begun once or resumed.
        /// </summary>
        void ApplyAnimation()
        {
            if (closed) return;
            if (Find<CheckBox>("Animate").IsChecked != true
                || sceneViewport.Visibility != Visibility.Visible)
            {
                if (motionStarted) illustrationMotion.Remove(owner);
                motionStarted = false;
            }
            else if (!sceneViewport.IsVisible || owner.WindowState == WindowState.Minimized)
            {
                if (motionStarted) illustrationMotion.Pause(owner);
            }
            else if (!motionStarted)
            {
                // Begin with isControllable true is what lets the later Pause, Resume and Remove
                // calls on owner take effect.
                illustrationMotion.Begin(owner, true);
                motionStarted = true;
            }
            else illustrationMotion.Resume(owner);
        }

        void ShowTrayIcon()
        {
            // The icon and its menu are created once and reused; later calls only make the icon
            // visible again.
            if (trayIcon == null)
            {
                Forms.ContextMenuStrip menu = new Forms.ContextMenuStrip();
                menu.Items.Add("Открыть JalnoVan", null, delegate { Restore(); });
                // Exit sets quitting so the Closing handler lets the window close instead of
                // hiding it again.
                menu.Items.Add("Выход", null, delegate { quitting = true; owner.Close(); });
                // The icon is loaded at 32×32 from the embedded resource. A clone is stored so the
                // using blocks can dispose the original and the stream; the clone is disposed in
                // the Closed handler.
                using (Stream stream = typeof(LauncherSettings).Assembly.GetManifestResourceStream("Synodex.launcher.ico"))
                    using (Drawing.Icon icon = new Drawing.Icon(stream, 32, 32))
                        trayIcon = new Forms.NotifyIcon
                        {
                            Icon = (Drawing.Icon)icon.Clone(),
                            Text = "JalnoVan",
                            ContextMenuStrip = menu
                        };
                trayIcon.DoubleClick += delegate { Restore(); };
            }
            trayIcon.Visible = true;
        }

        /// <summary>
        /// Showing, un-minimizing and activating the window raises Activated, which triggers a
        /// voice recheck. The tray icon is hidden until the next close to tray.
        /// </summary>
        internal void Restore()
        {
            owner.Show();
            if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal;
            owner.Activate();
            if (trayIcon != null) trayIcon.Visible = false;
        }

        /// <summary>
        /// FindName returns null for an unknown name, so a missing element only fails where the
        /// result is used. An element of a different type fails the cast.
        /// </summary>
        T Find<T>(string id) where T : FrameworkElement { return (T)View.FindName(id); }

        /// <summary>
        /// InvalidOperationException carries user-facing text throughout this class, so its message
        /// is shown directly. Any other exception gets a generic message, and the element id is
        /// logged.
        /// </summary>
        void Bind(string id, Action action)
        {
            Find<Button>(id).Click += delegate
            {
                try { action(); }
                catch (InvalidOperationException exception) { Log("Действие отклонено: " + id); notify(exception.Message); }
                catch (Exception) { Log("Ошибка настройки: " + id); notify("Не удалось применить настройку. Проверьте доступ к файлам и повторите."); }
            };
        }

        internal void Refresh()
        {
            // The stored path is shown only when the game is reported ready; otherwise a prompt
            // asks the user to choose the folder.
            Find<TextBlock>("GamePathText").Text = game.GameReady
                ? game.GamePath : "Укажите папку установленной игры";
            RefreshVoice();
            Find<TextBlock>("ModBuild").Text = game.ModStatus;
        }

        internal void SetGameSelectionEnabled(bool enabled)
        {
            Find<Button>("GameBrowse").IsEnabled = enabled;
            Find<Button>("DetectButton").IsEnabled = enabled;
        }

        /// <summary>
        /// Switches to the General tab first, so its pane is the one behind the folder dialog.
        /// </summary>
        internal void RequestGameFolder()
        {
            Find<RadioButton>("TabGeneral").IsChecked = true;
            ChooseGameFolder();
        }

        /// <summary>
        /// DetectVoice may update game.VoicePath, so it must run before RefreshVoice captures the
        /// path to inspect.
        /// </summary>
        void RecheckVoice()
        {
            game.DetectVoice();
            RefreshVoice();
        }

        /// <summary>
        /// Only one inspection runs at a time; a request made meanwhile just sets checkVoiceAgain.
        /// The client path is captured on the UI thread and inspected on the thread pool. An
        /// exception leaves the result null, which DisplayVoice shows as a failed check.
        /// </summary>
        internal void RefreshVoice()
        {
            if (closed) return;
            if (checkingVoice) { checkVoiceAgain = true; return; }
            checkingVoice = true;
            checkVoiceAgain = false;
            string client = game.VoicePath;
            // The dispatcher is captured here because the worker thread cannot access owner's
            // controls directly.
            Dispatcher dispatcher = owner.Dispatcher;
            Task.Run(delegate
            {
                VoiceInstallation result = null;
                try { result = VoiceInstallation.Inspect(client); }
                catch (Exception exception)
                {
                    Log("Ошибка проверки голосовой связи: " + exception.GetType().Name);
                }
                dispatcher.BeginInvoke(new Action(delegate { FinishVoiceCheck(client, result); }));
            });
        }

        /// <summary>
        /// checkingVoice is cleared before the closed check, so the flag never stays stuck. The
        /// result is kept only if the path still matches (ignoring case, so C:\A\x.exe equals
        /// c:\a\X.EXE); otherwise another check is queued. VoiceChanged is raised after the display
        /// is updated.
        /// </summary>
        void FinishVoiceCheck(string client, VoiceInstallation result)
        {
            checkingVoice = false;
            if (closed) return;
            if (string.Equals(client, game.VoicePath, StringComparison.OrdinalIgnoreCase))
            {
                voice = result;
                VoiceChecked = true;
                DisplayVoice();
                if (VoiceChanged != null) VoiceChanged();
            }
            else checkVoiceAgain = true;
            if (checkVoiceAgain) RefreshVoice();
        }

        void DisplayVoice()
        {
            // A null voice means the last inspection failed. The result panel and diagnostics are
            // then hidden and only a retry prompt is shown.
            Find<FrameworkElement>("VoiceResult").Visibility = voice == null
                ? Visibility.Collapsed : Visibility.Visible;
            Find<Expander>("VoiceDiagnostics").Visibility = voice == null
                ? Visibility.Collapsed : Visibility.Visible;
            if (voice == null)
            {
                Find<TextBlock>("VoiceHeading").Text = "Не удалось проверить TeamSpeak. Повторите проверку.";
                return;
            }
            bool clientExists = voice.ClientPluginFolder != null;
            // Ready takes precedence. Otherwise the heading names the first unmet step in this
            // order: compatible client, file repair, settings review, verified plugin installed,
            // client running. If every step passes without Ready, it asks the user to check the
            // radio.
            Find<TextBlock>("VoiceHeading").Text = voice.Ready ? "TeamSpeak загрузил TFAR"
                : (!voice.ClientCompatible ? "Для рации нужен TeamSpeak 3.6.2 x64"
                : (voice.NeedsRepair ? "Восстановите файлы TFAR"
                : (voice.ReviewRequired ? "Проверьте настройки TFAR"
                : (!voice.VerifiedPluginInstalled ? "Установите TFAR 1.0.341"
                : (!voice.ClientRunning ? "Запустите TeamSpeak"
                                        : "Проверьте рацию в TeamSpeak")))));
            Find<TextBlock>("VoiceState").Text = voice.ClientSummary;
            Find<TextBlock>("VoicePathText").Text = clientExists
                ? game.VoicePath : "Клиент не найден";
            Find<TextBlock>("RadioState").Text = voice.PluginSummary;
            Find<TextBlock>("RadioRuntime").Text = voice.RuntimeSummary;
            Find<TextBlock>("RadioFiles").Text = voice.Details;
            Find<TextBlock>("RadioHelp").Text = "В TeamSpeak откройте «Инструменты → Параметры → Дополнения», чтобы посмотреть или включить Task Force Radio.";
            // The download and choose-compatible buttons always share visibility and appear only
            // while the client is incompatible.
            Find<Button>("DownloadVoice").Visibility = voice.ClientCompatible
                ? Visibility.Collapsed : Visibility.Visible;
            Find<Button>("ChooseCompatibleVoice").Visibility = Find<Button>("DownloadVoice").Visibility;
            Find<Button>("ReviewRadio").Visibility = voice.ClientCompatible
                && voice.ReviewRequired && !voice.NeedsRepair ? Visibility.Visible : Visibility.Collapsed;
            Button connect = Find<Button>("ConnectVoice");
            // The style is bound by resource key, so the button uses the prominent Action style
            // only when both the plugin and the client are compatible.
            connect.SetResourceReference(FrameworkElement.StyleProperty,
                voice.PluginCompatible && voice.ClientCompatible ? "Action" : "LinkButton");
            connect.Content = "Подключиться к TeamSpeak";
            connect.Visibility = clientExists ? Visibility.Visible : Visibility.Collapsed;
            connect.IsEnabled = clientExists;
            UpdatePluginButtons();
            Find<Button>("OpenClientFolder").IsEnabled = game.VoicePath != null;
            Find<Button>("OpenPlugins").IsEnabled = Directory.Exists(voice.UserPluginFolder);
            Find<Button>("OpenLocalPlugins").IsEnabled = Directory.Exists(voice.ClientPluginFolder);
        }

        /// <summary>
        /// Install shows when repair is needed, or when no verified plugin exists and no review is
        /// pending. Otherwise, on a compatible client, reinstall shows. Example: compatible client,
        /// verified plugin, no repair → install hidden, reinstall shown. All three buttons share
        /// one enabled state, which is off during installation or on an incompatible client.
        /// </summary>
        void UpdatePluginButtons()
        {
            Button install = Find<Button>("InstallPlugin");
            install.IsEnabled = !pluginBusy && voice.ClientCompatible;
            install.Visibility = voice.ClientCompatible && (voice.NeedsRepair
                || (!voice.VerifiedPluginInstalled && !voice.ReviewRequired))
                ? Visibility.Visible : Visibility.Collapsed;
            install.Content = pluginBusy ? "Установка TFAR…"
                : (voice.NeedsRepair ? "Восстановить TFAR 1.0.341" : "Установить TFAR 1.0.341");

            Button repair = Find<Button>("RepairPlugin");
            repair.Visibility = voice.ClientCompatible && install.Visibility == Visibility.Collapsed
                ? Visibility.Visible : Visibility.Collapsed;
            repair.IsEnabled = install.IsEnabled;
            repair.Content = pluginBusy ? "Установка TFAR…" : "Переустановить TFAR 1.0.341";

            Find<Button>("LocalPlugin").IsEnabled = install.IsEnabled;
        }

        /// <summary>
        /// If the client file is gone, detection reruns and the host is notified; otherwise the
        /// current client is re-inspected.
        /// </summary>
        internal void ConnectVoice()
        {
            if (!File.Exists(game.VoicePath))
            {
                game.Detect();
                onChanged();
            }
            else RefreshVoice();
            // An InvalidOperationException from Connect switches to the Settings page and Voice
            // tab and is then rethrown, so a Bind caller shows its message.
            try { VoiceActions.Connect(game.VoicePath); }
            catch (InvalidOperationException)
            {
                ((RadioButton)owner.FindName("NavSettings")).IsChecked = true;
                Find<RadioButton>("TabVoice").IsChecked = true;
                throw;
            }
            notify("Запрос на подключение отправлен в TeamSpeak. Лаунчер автоматически проверит загрузку TFAR.");
        }

        static bool RadioName(string value)
        {
            // Case-insensitive match for the plugin's short name at a word start, or for its long
            // name with space, underscore or hyphen separators and an optional middle word.
            return !string.IsNullOrEmpty(value)
                && Regex.IsMatch(value, @"(?:\bTFAR|task[\s_-]*force[\s_-]*(?:arrowhead[\s_-]*)?radio)",
                                 RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Searches the mod root first, then the fixed subfolders in the order listed. An empty
        /// subpath makes Path.Combine return modPath itself. Within each folder, names are sorted
        /// case-insensitively, so the alphabetically first matching package wins. Unreadable
        /// folders are skipped.
        /// </summary>
        static string FindRadioPackage(string modPath)
        {
            if (string.IsNullOrEmpty(modPath)) return null;
            foreach (string subpath in new[] { "", "teamspeak", "plugins", "plugin", "teamspeak/plugins" })
            {
                string folder = Path.Combine(modPath, subpath);
                if (!Directory.Exists(folder)) continue;
                try
                {
                    string[] files = Directory.GetFiles(folder, "*.ts3_plugin");
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (string file in files)
                        if (RadioName(Path.GetFileName(file))) return file;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        static void Start(string target, bool shell)
        {
            // Disposing the Process object only releases the launcher's handle; the started
            // program or folder window keeps running.
            using (Process process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = shell }))
            { }
        }

        static void OpenFolder(string path)
        {
            // A null path also fails Directory.Exists, so a missing client path reaches the user
            // as this message through Bind.
            if (!Directory.Exists(path)) throw new InvalidOperationException("Папка не найдена.");
            Start(path, true);
        }

        /// <summary>
        /// Ignored after close, during another install, before the first inspection, or on an
        /// incompatible client. The client path and plugin folder are captured before any await, so
        /// a client change during the download is caught afterwards. pluginBusy disables the
        /// buttons, and finally always re-enables them, even when the dialog is cancelled.
        /// </summary>
        async Task InstallRadio(bool choosePackage)
        {
            if (closed || pluginBusy || voice == null || !voice.ClientCompatible) return;
            string client = game.VoicePath, folder = voice.UserPluginFolder;
            pluginBusy = true;
            UpdatePluginButtons();
            try
            {
                string selected = choosePackage ? ChoosePluginPackage()
                    : await VoiceActions.GetOfficialPluginAsync();
                if (closed || selected == null) return;
                // For example, if the user picks another client executable while the official
                // package downloads, the captured path no longer matches and the install is
                // refused.
                if (!string.Equals(client, game.VoicePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Выбран другой клиент TeamSpeak. Нажмите кнопку установки ещё раз.");
                notify("Подтвердите установку TFAR в окне TeamSpeak.");
                await VoiceActions.InstallPluginAsync(client, selected, folder);
                if (!closed)
                {
                    // Re-inspects after the installer closes so the plugin state on the page
                    // updates.
                    RecheckVoice();
                    notify("Установщик закрыт. Запустите TeamSpeak, чтобы проверить загрузку TFAR.");
                }
            }
            catch (Exception exception)
            {
                // Nothing is reported once the window has closed; finally still clears pluginBusy.
                if (closed) return;
                Log("Ошибка установки TFAR: " + exception.GetType().Name);
                notify(exception is InvalidOperationException ? exception.Message
                    : "Не удалось открыть установщик TFAR. Проверьте путь к TeamSpeak и повторите установку.");
            }
            finally
            {
                pluginBusy = false;
                // voice can be null by now if a recheck failed, and UpdatePluginButtons reads
                // voice, so the refresh is skipped in that case.
                if (!closed && voice != null) UpdatePluginButtons();
            }
        }

        string ChoosePluginPackage()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите пакет TFAR 1.0.341 для TeamSpeak 3",
                Filter = "Плагин TeamSpeak 3 (*.ts3_plugin)|*.ts3_plugin",
                CheckFileExists = true
            };
            // Starts in the mod folder when it is ready. A package found by FindRadioPackage
            // overrides that with its own folder and preselects the file.
            if (game.ModReady) dialog.InitialDirectory = game.ModPath;
            string packaged = FindRadioPackage(game.ModPath);
            if (packaged != null)
            {
                dialog.InitialDirectory = Path.GetDirectoryName(packaged);
                dialog.FileName = Path.GetFileName(packaged);
            }
            // Returns null on cancel, which InstallRadio treats as doing nothing.
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        /// <summary>
        /// The WinForms dialog takes an IWin32Window owner, so FolderOwner wraps the WPF window's
        /// handle to keep the dialog modal to the launcher. onChanged runs only after the user
        /// confirms a folder.
        /// </summary>
        void ChooseGameFolder()
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку Arma 3";
                dialog.ShowNewFolderButton = false;
                dialog.SelectedPath = game.GamePath;
                if (dialog.ShowDialog(new FolderOwner(owner)) != Forms.DialogResult.OK) return;
                game.SetGamePath(dialog.SelectedPath);
                onChanged();
            }
        }

        /// <summary>
        /// The handle is read once at construction, so it is valid only if the window already has a
        /// native handle.
        /// </summary>
        sealed class FolderOwner : Forms.IWin32Window
        {
            public IntPtr Handle { get; private set; }
            internal FolderOwner(Window owner) { Handle = new WindowInteropHelper(owner).Handle; }
        }

        /// <summary>
        /// The filter accepts only the two client executable names. The dialog starts in the
        /// current client's folder when one is set, and onChanged runs only after a confirmed
        /// choice.
        /// </summary>
        void ChooseVoice()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите клиент TeamSpeak 3",
                Filter = "TeamSpeak 3|ts3client_win64.exe;ts3client_win32.exe",
                CheckFileExists = true
            };
            if (game.VoicePath != null)
                dialog.InitialDirectory = Path.GetDirectoryName(game.VoicePath);
            if (dialog.ShowDialog(owner) != true) return;
            game.SetVoicePath(dialog.FileName);
            onChanged();
        }
    }
}
