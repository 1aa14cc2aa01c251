/*
 * Runs the launcher's main window. It loads the window from embedded XAML and wires its buttons to
 * navigation, mod install and checks, voice setup, beta access and game launch. Long operations
 * are tracked in shared fields: a mod transfer or check, a game launch, and a launcher self-update
 * that blocks play. The Update methods read those fields to enable, relabel or hide controls after
 * each change. An update check runs after the first render and every five minutes; a newer release
 * pauses mod work, stages the new build and restarts the launcher. Closing sets closed, stops the
 * timers and cancels pending work, and the async paths re-check that flag after their awaits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JalnoVan
{
    /// <summary>
    /// Owns the main window and every piece of launcher state. Members run on the WPF dispatcher
    /// thread: event handlers, timers and the continuations after await in these async handlers.
    /// </summary>
    internal sealed class Launcher
    {
        /// <summary>
        /// Created from MainWindow.xaml in the constructor, so all named controls looked up through
        /// Control&lt;T&gt; belong to this instance.
        /// </summary>
        internal Window Window { get; private set; }

        internal const string OpeningSoon = "Открытие скоро";
        /// <summary>
        /// When true, the play buttons stay disabled and the join area shows OpeningSoon instead of
        /// the access flow.
        /// </summary>
        internal static readonly bool AdmissionPaused = false;
        internal const string GameHost = "play.synodex.example";
        private readonly GameInstallation game;
        /// <summary>
        /// Holds the server's open or closed state and any activation for early access; it is
        /// refreshed over the network by RefreshBetaStatus.
        /// </summary>
        private readonly BetaAccess beta = new BetaAccess();
        private readonly LauncherSettings settings;
        private readonly DispatcherTimer refresh = new DispatcherTimer();
        private readonly DispatcherTimer opening = new DispatcherTimer();
        private readonly DispatcherTimer notice = new DispatcherTimer();
        /// <summary>
        /// Receives a phase string ("idle", "checking" or a progress activity) while mod work runs;
        /// it is started after the first render and stopped on close.
        /// </summary>
        private readonly LauncherPresence presence = new LauncherPresence();
        /// <summary>
        /// refreshing guards against overlapping access refreshes, launching spans one Play call,
        /// and closed is set once the window has closed so late continuations leave the UI alone.
        /// </summary>
        private bool refreshing, launching, closed;
        /// <summary>
        /// True only after a successful access refresh or password fetch; a failed refresh resets
        /// it, and the refresh timer keeps polling while it is false.
        /// </summary>
        private bool accessStatusKnown;
        /// <summary>
        /// Last status line of a mod transfer, kept so UpdateModControls can show it again after
        /// the transfer ends; it is cleared when the game folder changes.
        /// </summary>
        private string modProgress = "";
        /// <summary>
        /// Non-null while an install or verification (modTransfer) or a version or speed check
        /// (modCheck) runs; the owning method sets it and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource modTransfer, modCheck;
        /// <summary>
        /// Game folder the mod panel was last shown for, compared case-insensitively so that
        /// choosing another folder resets paused state and old results.
        /// </summary>
        private string displayedGamePath;
        /// <summary>
        /// modPaused is set when a transfer was cancelled, and pausedVerification records whether
        /// that run was a full verification, so "Continue" resumes the same kind of run.
        /// </summary>
        private bool modPaused;
        private bool pausedVerification;
        private readonly DispatcherTimer launcherUpdateTimer = new DispatcherTimer();
        /// <summary>
        /// Cancelled only when the window closes; its token is passed to every launcher update
        /// check so closing aborts a download in progress.
        /// </summary>
        private readonly CancellationTokenSource launcherLifetime = new CancellationTokenSource();
        /// <summary>
        /// startupUpdateCheck is created once and shared by first render and NotifyUpdated;
        /// activeUpdateCheck is the check currently running, reused by any caller while it is
        /// incomplete.
        /// </summary>
        private Task startupUpdateCheck;
        private Task activeUpdateCheck;
        /// <summary>
        /// While true, play, install, verify, checks and game-folder selection are disabled. It is
        /// set before the first check and afterwards follows launcherUpdateRequired.
        /// </summary>
        private bool LauncherUpdateBlocksPlay { get; set; }
        /// <summary>
        /// True when the last completed check found a newer release that still needs installing; a
        /// failure leaves it as it was, and it is cleared for a release whose earlier install was
        /// not confirmed.
        /// </summary>
        private bool launcherUpdateRequired;
        /// <summary>
        /// Restores the window through the settings pane, unless the window has already closed.
        /// </summary>
        internal void RestoreWindow()
        {
            if (!closed) settings.Restore();
        }
        /// <summary>
        /// resumeInstall is set when an update interrupted a running transfer; resumeVerify then
        /// picks between the "verify" and "install" restart modes.
        /// </summary>
        private bool resumeInstall, resumeVerify;
        private bool updateNoticeShown;
        /// <summary>
        /// Either kind of mod work makes the launcher busy, so only one transfer or check can run
        /// at a time and launches wait for it.
        /// </summary>
        private bool ModBusy { get { return modTransfer != null || modCheck != null; } }

        /// <summary>
        /// Builds the window, wires the handlers and timers, and fills the panels once before first
        /// render. Network work starts only in ContentRendered, so the window appears first.
        /// </summary>
        internal Launcher()
        {
            Window = LoadWindow("MainWindow.xaml");
            Rect workingArea = SystemParameters.WorkArea;
            // Clamping before fixing Min and Max keeps the whole window on small screens: for
            // example, a 1280-wide design on a 1024-wide work area becomes fixed at 1024.
            Window.Width = Math.Min(Window.Width, workingArea.Width);
            Window.Height = Math.Min(Window.Height, workingArea.Height);
            // Lock the window to its designed size, clamped to the work area.
            // The window can still be moved through the title bar.
            Window.MinWidth = Window.MaxWidth = Window.Width;
            Window.MinHeight = Window.MaxHeight = Window.Height;
            // Also block the system resize and maximize commands.
            Window.SourceInitialized += delegate(object unused, EventArgs args)
            {
                // The native handle exists only after SourceInitialized, so the message hook can
                // be added no earlier than this.
                HwndSource source = (HwndSource)PresentationSource.FromVisual(Window);
                source.AddHook(BlockResizeCommands);
            };
            Window.Icon = Bitmap("launcher.ico");
            Control<Image>("BrandImage").Source = Bitmap("mark.png");
            Control<Image>("SceneImage").Source = Bitmap("altis.jpg");

            game = new GameInstallation();
            // Settings receives callbacks into this class (notifications, installation and beta
            // refreshes, and navigation to the mod page), so changes made there update the main
            // panels too.
            settings = new LauncherSettings(Window, game, Notify, UpdateInstallation, beta, UpdateBeta, delegate { Navigate("Mods"); });
            settings.VoiceChanged += UpdateVoiceControls;
            Control<Grid>("SettingsPage").Children.Add(settings.View);
            Control<Grid>("OptionsPage").Children.Add(new GameOptionsPane(game, Notify).View);
            // Runs before the buttons are wired so that labels, paths and button states already
            // reflect the detected installation when the window first shows.
            UpdateInstallation();
            UpdateBeta();

            foreach (string page in new[] { "Home", "Mods", "Guide", "Options", "Settings" })
            {
                // Each handler captures its own copy of the page name, which matches the Nav
                // button it is attached to.
                string name = page;
                Control<RadioButton>("Nav" + name).Checked += delegate { Navigate(name); };
            }
            On("HomeGuideButton", delegate { Navigate("Guide"); });
            On("HomeVoiceButton", OpenVoice);
            On("HomeBetaCode", delegate
            {
                Navigate("Settings");
                settings.ShowBetaEntry();
            });
            On("HomeModsButton", delegate { Navigate("Mods"); });
            // If the last transfer was paused during a full verification, Continue resumes it as a
            // verification rather than a plain install.
            Control<Button>("ModInstall").Click += async delegate { if (!launching) await EnsureMod(modPaused && pausedVerification); };
            Control<Button>("ModVerify").Click += async delegate { if (!launching) await EnsureMod(verifyAll: true); };
            Control<Button>("ModCheckVersion").Click += async delegate { await CheckMod(false); };
            Control<Button>("ModCheckSpeed").Click += async delegate { await CheckMod(true); };
            // Pause only cancels the token; EnsureMod's cancellation handler then marks the
            // transfer paused. The button is disabled so a second click cannot happen before that.
            On("ModPause", delegate
            {
                if (modTransfer == null) return;
                modTransfer.Cancel();
                Control<Button>("ModPause").IsEnabled = false;
            });
            Control<Button>("PlayButton").Click += async delegate { await Play(); };
            Control<Button>("ModPlay").Click += async delegate { await Play(); };
            Control<TextBlock>("GameAddressText").Text = GameHost;
            On("CopyAddress", delegate
            {
                Clipboard.SetDataObject(GameHost, true);
                Notify("Адрес play.synodex.example скопирован.");
            });
            On("GuideFindGame", delegate
            {
                if (LocateGame()) Navigate("Guide");
            });
            Control<Button>("GuideModsButton").Click += async delegate
            {
                // The button only opens the mod page when work is running, a launch is under way,
                // or the mod is installed and not paused; otherwise it starts or resumes the
                // download.
                if (ModBusy || launching || game.ModReady && !modPaused) { Navigate("Mods"); return; }
                await EnsureMod(modPaused && pausedVerification);
            };
            On("GuideVoiceButton", OpenVoice);
            On("GuideAccessCode", delegate
            {
                Navigate("Settings");
                settings.ShowBetaEntry();
            });
            Control<Button>("GuideJoinButton").Click += async delegate
            {
                // With closed access, the button asks for a code once the status is known, and
                // otherwise retries the status check. With open access or an activation, menu-only
                // mode goes to the options page and any other mode launches.
                if (!beta.IsOpen && !beta.HasActivation)
                {
                    if (accessStatusKnown) { Navigate("Settings"); settings.ShowBetaEntry(); }
                    else await RefreshBetaStatus();
                }
                else if (GameOptions.Load().MenuOnly) Navigate("Options");
                else await Play();
            };
            On("WebsiteButton", delegate { Open("https://synodex.example/"); });
            On("ForumButton", delegate { Open("https://synodex.example/forum/"); });
            On("OnlineGuideButton", delegate { Open("https://synodex.example/launcher-guide.html"); });
            On("OpenPlayerGuide", OpenPlayerGuide);
            On("MinButton", delegate { SystemCommands.MinimizeWindow(Window); });
            On("CloseButton", delegate { Window.Close(); });
            Control<Border>("TitleBar").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
            {
                // Only a fresh left press starts a drag.
                if (args.ChangedButton != MouseButton.Left || args.ButtonState != MouseButtonState.Pressed) return;
                // Walks up from the clicked element to the title bar; a press that lands inside
                // any button is left to the button, so minimize and close still work.
                for (DependencyObject source = args.OriginalSource as DependencyObject;
                    source is Visual && source != sender;
                    source = VisualTreeHelper.GetParent(source))
                    if (source is System.Windows.Controls.Primitives.ButtonBase) return;
                // Move the window from the button-down event of a single click.
                if (args.ClickCount == 1) Window.DragMove();
            };
            // Notify restarts this timer, so each new message gets its full 7 s before it is
            // cleared.
            notice.Interval = TimeSpan.FromSeconds(7);
            notice.Tick += delegate
            {
                notice.Stop();
                Control<TextBlock>("FeedbackText").Text = "";
            };
            // Skipped while minimized, and once the status is known a tick does nothing.
            refresh.Interval = TimeSpan.FromSeconds(45);
            refresh.Tick += async delegate
            {
                if (!accessStatusKnown && Window.WindowState != WindowState.Minimized)
                    await RefreshBetaStatus();
            };
            opening.Interval = TimeSpan.FromSeconds(1);
            // Once the server reports open, UpdateBeta relabels the buttons and stops this timer.
            opening.Tick += delegate { if (beta.IsOpen) UpdateBeta(); };
            // The startup update check is awaited first. If it closes the window or blocks play,
            // the access timers and refresh never start.
            Window.ContentRendered += async delegate
            {
                presence.Start();
                await StartUpUpdateCheckAsync();
                if (closed || LauncherUpdateBlocksPlay) return;
                refresh.Start();
                if (!beta.IsOpen) opening.Start();
                await RefreshBetaStatus();
            };
            // Cancelling the tokens makes pending transfers and checks end through their own catch
            // and finally blocks, which skip UI work because closed is already set.
            Window.Closed += delegate
            {
                closed = true;
                presence.Stop();
                StopAutomaticUpdates();
                if (modTransfer != null) modTransfer.Cancel();
                if (modCheck != null) modCheck.Cancel();
                refresh.Stop();
                opening.Stop();
                notice.Stop();
            };
            // Blocks play before the window is shown, so no launch or transfer can start until the
            // first update check finishes.
            StartAutomaticUpdates();
        }

        // Swallow the system size and maximize commands so the window stays fixed.
        private static IntPtr BlockResizeCommands(IntPtr hwnd, int message,
            IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Handles only system-menu commands; every other message passes through unchanged.
            if (message == 0x0112 /* WM_SYSCOMMAND */)
            {
                // The low four bits of wParam are used by the system, so they are masked off
                // before comparing with the command codes.
                long command = wParam.ToInt64() & 0xFFF0;
                if (command == 0xF000 /* SC_SIZE */ ||
                    command == 0xF030 /* SC_MAXIMIZE */)
                    handled = true;
            }
            // The return value is ignored once handled is set; any other message continues to
            // default processing.
            return IntPtr.Zero;
        }
        private static Stream Resource(string key)
        {
            // Embedded resources are looked up by the assembly's manifest name prefix plus the
            // file name; a missing one throws at once rather than returning null.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Synodex." + key);
            if (stream == null) throw new InvalidDataException("В сборке отсутствует " + key);
            return stream;
        }
        private static Window LoadWindow(string name)
        {
            using (Stream stream = Resource(name))
            {
                Window window = (Window)XamlReader.Load(stream);
                // The bundled font is applied as a resource, as the system message font and on the
                // window, so dialogs loaded the same way use it too.
                var typeface = new FontFamily(new Uri("pack://application:,,,/"), "/JalnoVan;component/fonts/#Futura PT");
                window.Resources["InterfaceTypeface"] = typeface;
                window.Resources[SystemFonts.MessageFontFamilyKey] = typeface;
                window.FontFamily = typeface;
                return window;
            }
        }
        private static BitmapSource Bitmap(string name)
        {
            using (Stream stream = Resource(name))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Multi-frame images such as icons decode into several frames; the last frame is
                // used.
                BitmapFrame image = decoder.Frames[decoder.Frames.Count - 1];
                // OnLoad caching plus Freeze lets the stream be disposed right after this and the
                // image be shared safely.
                image.Freeze();
                return image;
            }
        }
        /// <summary>
        /// A name that is missing yields null and a wrong type throws InvalidCastException, so each
        /// name used here must exist in the XAML with a matching type.
        /// </summary>
        private T Control<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        /// <summary>
        /// Wraps a synchronous button action so its failure is shown in the feedback line:
        /// InvalidOperationException and IOException show their own message, and any other
        /// exception shows a generic retry message.
        /// </summary>
        private void On(string id, Action handle)
        {
            Control<Button>(id).Click += delegate
            {
                try { handle(); }
                catch (InvalidOperationException error) { Notify(error.Message); }
                catch (IOException error) { Notify(error.Message); }
                catch (Exception) { Notify("Не удалось выполнить действие. Попробуйте ещё раз."); }
            };
        }
        /// <summary>
        /// Selecting a tab is two passes. If the tab is not yet checked, checking it raises
        /// Checked, which calls Navigate again; on that second pass the pages are switched.
        /// Switching a page also clears the feedback line.
        /// </summary>
        private void Navigate(string page)
        {
            RadioButton tab = Control<RadioButton>("Nav" + page);
            if (tab.IsChecked != true) { tab.IsChecked = true; return; }
            foreach (string name in new[] { "Home", "Guide", "Mods", "Options", "Settings" })
                Control<FrameworkElement>(name + "Page").Visibility = page == name ? Visibility.Visible : Visibility.Collapsed;
            settings.RefreshBackground();
            if (page == "Guide")
            {
                // The guide page re-detects the voice client each time it is opened, so its hints
                // reflect changes made outside the launcher.
                game.DetectVoice();
                settings.RefreshVoice();
                UpdateFirstJoin();
            }
            notice.Stop();
            Control<TextBlock>("FeedbackText").Text = "";
        }

        /// <summary>
        /// Connecting is offered only with a compatible client and plugin, and only when the plugin
        /// is loaded or the client is not running yet.
        /// </summary>
        private bool CanConnectVoice()
        {
            VoiceInstallation voice = settings.Voice;
            return voice != null && voice.ClientCompatible && voice.PluginCompatible
                && (voice.Ready || !voice.ClientRunning);
        }
        private void OpenVoice()
        {
            if (CanConnectVoice()) settings.ConnectVoice();
            else { Navigate("Settings"); settings.ShowVoiceSetup(); }
        }
        private void UpdateVoiceControls()
        {
            VoiceInstallation voice = settings.Voice;
            string content = CanConnectVoice() ? "Подключиться к TS" : "Настроить связь";
            // The checks go from the most basic problem to the most specific, so the first missing
            // requirement is reported. With no voice data, the text depends on whether a check has
            // already finished.
            string state = voice == null ? settings.VoiceChecked
                ? "Не удалось проверить связь" : "Проверяем голосовую связь…"
                : voice.Ready ? "TFAR загружен"
                : !voice.ClientCompatible ? "Нужен TeamSpeak 3.6.2 x64"
                : voice.ReviewRequired ? "Проверьте настройки TFAR"
                : !voice.VerifiedPluginInstalled ? "Нужен TFAR 1.0.341"
                : !voice.ClientRunning ? "TeamSpeak закрыт"
                : "Загрузка TFAR не подтверждена";
            Control<Button>("HomeVoiceButton").Content = content;
            Control<Button>("HomeVoiceButton").ToolTip = state;
            Control<TextBlock>("HomeVoiceState").Text = state;
            Control<Button>("GuideVoiceButton").Content = content;
            Control<TextBlock>("GuideVoiceHint").Text = voice == null ? state
                : !voice.ClientCompatible ? voice.ClientSummary + " Для сервера нужен TeamSpeak 3.6.2 x64."
                : voice.PluginSummary + " " + voice.RuntimeSummary;
        }
        /// <summary>
        /// Ignored after close. Otherwise it replaces any current message and restarts the 7 s
        /// clear timer.
        /// </summary>
        private void Notify(string message)
        {
            if (closed) return;
            notice.Stop();
            Control<TextBlock>("FeedbackText").Text = message;
            notice.Start();
        }
        private static void Open(string uri)
        {
            // The process handle is disposed at once; the shell opens the target in its default
            // handler, and Process.Start may return null, which using accepts.
            using (Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })) { }
        }
        /// <summary>
        /// Copies the embedded guide to the user's local application data folder, replacing any
        /// earlier copy, so a browser can open it as a file.
        /// </summary>
        private static void OpenPlayerGuide()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synodex", "Launcher", "Help");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "PLAYER_GUIDE.ru.html");
            using (Stream source = Resource("PLAYER_GUIDE.ru.html"))
            using (FileStream target = File.Create(path)) source.CopyTo(target);
            Open(path);
        }

        private void UpdateInstallation()
        {
            // A different game folder makes paused state, progress text and the last version
            // result meaningless, so they are reset.
            if (!string.Equals(displayedGamePath, game.GamePath, StringComparison.OrdinalIgnoreCase))
            {
                displayedGamePath = game.GamePath;
                modPaused = false;
                modProgress = "";
                Control<TextBlock>("ModPercent").Text = "";
                Control<TextBlock>("ModVersionResult").Text = "";
            }
            bool ready = game.GameReady, mod = game.ModReady;
            Control<TextBlock>("HomeGameState").Text = ready ? "Установлена" : "Не найдена";
            Control<TextBlock>("HomeModState").Text = mod ? "Установлен" : "Не найден";
            // Hide the guide button once the game and the mod are both installed.
            Control<Button>("HomeGuideButton").Visibility = ready && mod
                ? Visibility.Collapsed : Visibility.Visible;
            Control<TextBlock>("HomeGameState").ToolTip = ready ? game.GamePath : null;
            Control<TextBlock>("HomeModState").ToolTip = mod ? game.ModPath : null;
            Control<TextBlock>("ModsPathText").Text = ready
                ? Path.Combine(game.GamePath, LocalMod.FolderName)
                : "В папке Arma 3 · " + LocalMod.FolderName;
            settings.Refresh();
            UpdateModControls();
        }

        private void UpdateModControls()
        {
            // Shows the panel in one of four states: transferring, paused, installed, or not
            // installed.
            bool transferring = modTransfer != null;
            bool mod = game.ModReady;
            Control<TextBlock>("ModSpaceHint").Visibility = !mod && !transferring && !modPaused ? Visibility.Visible : Visibility.Collapsed;
            Control<TextBlock>("ModsStatusText").Text = transferring ? modProgress
                : modPaused ? "Приостановлено"
                : mod ? game.ModStatus
                : game.GameReady ? "Готов к установке" : "Нужно найти Arma 3";
            TextBlock progress = Control<TextBlock>("ModProgressText");
            progress.Text = transferring ? "" : modProgress;
            progress.Visibility = string.IsNullOrEmpty(progress.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            Button install = Control<Button>("ModInstall");
            install.Content = modPaused ? "Продолжить" : "Установить";
            install.Visibility = !transferring && (modPaused || !mod) ? Visibility.Visible : Visibility.Collapsed;
            Control<Button>("ModPlay").Visibility = mod && !transferring && !modPaused ? Visibility.Visible : Visibility.Collapsed;
            Control<ProgressBar>("ModProgressBar").Visibility = transferring || modPaused ? Visibility.Visible : Visibility.Collapsed;
            if (!transferring && !modPaused) Control<TextBlock>("ModTransferSummary").Visibility = Visibility.Collapsed;
            Button verify = Control<Button>("ModVerify");
            verify.Visibility = mod && !transferring ? Visibility.Visible : Visibility.Collapsed;
            Button pause = Control<Button>("ModPause");
            pause.Visibility = transferring ? Visibility.Visible : Visibility.Collapsed;
            // Stays disabled after Pause until the cancelled transfer finishes.
            pause.IsEnabled = transferring && !modTransfer.IsCancellationRequested;
            UpdateModActions();
        }

        private void UpdateModActions()
        {
            // A launch, any mod work or an update block disables every action button, and the game
            // folder cannot change under a running job.
            bool ready = !LauncherUpdateBlocksPlay && !launching && !ModBusy;
            foreach (string id in new[] { "ModInstall", "ModVerify", "ModCheckVersion", "ModCheckSpeed", "PlayButton", "ModPlay" })
                Control<Button>(id).IsEnabled = ready && (!AdmissionPaused || (id != "ModPlay" && id != "PlayButton"));
            settings.SetGameSelectionEnabled(ready);
            UpdateFirstJoin();
        }

        private void UpdateFirstJoin()
        {
            // Updates the guide only while it is visible; Navigate calls this again when the guide
            // opens.
            if (Control<FrameworkElement>("GuidePage").Visibility != Visibility.Visible) return;
            bool ready = game.GameReady, mod = game.ModReady;
            bool idle = !launching && !LauncherUpdateBlocksPlay;
            Control<TextBlock>("GuideGameHint").Text = ready ? "Игра найдена."
                : "Установите Arma 3 в Steam, затем нажмите «Найти игру». Если поиск не поможет, выберите папку игры.";
            Button find = Control<Button>("GuideFindGame");
            find.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            find.IsEnabled = idle && !ModBusy;
            Button modButton = Control<Button>("GuideModsButton");
            // The mod button opens the mod page while work runs or once the mod is installed and
            // not paused; otherwise it downloads or continues.
            bool modBusy = ModBusy || mod && !modPaused;
            modButton.Content = modBusy ? "Открыть мод" : modPaused ? "Продолжить загрузку" : "Скачать мод";
            modButton.IsEnabled = ready && (modBusy || idle);
            string text = "Освободите около 29 ГБ на диске с игрой. Лаунчер сам установит мод в папку Arma 3.";
            if (!ready) text = "Скачивание станет доступно, когда лаунчер найдёт Arma 3. Для мода нужно около 29 ГБ.";
            else if (modTransfer != null) text = "Идёт установка. Скорость и прогресс видны на вкладке «Мод».";
            else if (modCheck != null) text = "Идёт проверка на вкладке «Мод».";
            else if (modPaused) text = "Установка приостановлена. Уже скачанные файлы сохранены.";
            else if (mod) text = "Файлы найдены. Перед запуском лаунчер проверит обновления мода.";
            Control<TextBlock>("GuideModHint").Text = text;
            UpdateVoiceControls();
            Button joinButton = Control<Button>("GuideJoinButton");
            Button codeButton = Control<Button>("GuideAccessCode");
            TextBlock joinGuide = Control<TextBlock>("JoinGuide");
            if (AdmissionPaused)
            {
                joinButton.Content = OpeningSoon;
                joinButton.IsEnabled = false;
                codeButton.Visibility = Visibility.Collapsed;
                joinGuide.Text = "Пока можно скачать мод и настроить TeamSpeak.";
                return;
            }
            // Without open access or an activation, the join button either asks for a code or
            // rechecks access. The separate code button shows only while the status is still
            // unknown.
            bool closedAccess = !beta.IsOpen && !beta.HasActivation;
            codeButton.Visibility = closedAccess && !accessStatusKnown ? Visibility.Visible : Visibility.Collapsed;
            if (closedAccess)
            {
                joinButton.Content = accessStatusKnown ? "Ввести код" : "Проверить доступ";
                joinButton.IsEnabled = accessStatusKnown || !refreshing;
                joinGuide.Text = accessStatusKnown
                    ? "Доступ к серверу откроется 29 ноября в 16:00 МСК. Уже есть приглашение? Введите код для раннего входа."
                    : refreshing ? "Проверяем, открыт ли вход на сервер…"
                    : "Проверьте доступ к серверу. Если у вас есть приглашение, можно сразу ввести код.";
                return;
            }
            // Menu-only mode needs no installed mod or access check, so the button just opens the
            // options page.
            bool menuOnly = GameOptions.Load().MenuOnly;
            joinButton.Content = menuOnly ? "Параметры игры" : "Играть";
            // In the normal mode, joining needs the game and mod installed, nothing running, and
            // no paused transfer.
            joinButton.IsEnabled = menuOnly || (ready && mod && idle && !ModBusy && !modPaused);
            if (menuOnly)
            {
                joinGuide.Text = "Выбран запуск в главное меню Arma 3. В параметрах игры выберите подключение к серверу.";
                return;
            }
            if (LauncherUpdateBlocksPlay)
                joinGuide.Text = "Дождитесь окончания проверки обновления лаунчера.";
            else if (ModBusy)
                joinGuide.Text = "Пока лаунчер работает с файлами мода, можно настроить голосовую связь.";
            else if (!ready || !mod || modPaused)
                joinGuide.Text = "Доступ открыт. Подготовьте игру и мод, затем нажмите «Играть».";
            else joinGuide.Text = "Откройте Steam и нажмите «Играть», чтобы подключиться к " + GameHost + ".";
        }

        /// <summary>
        /// Runs one version or speed check. Setting modCheck makes ModBusy true, which blocks other
        /// mod work until the finally block clears it.
        /// </summary>
        private async Task CheckMod(bool measureSpeed)
        {
            if (closed || launching || ModBusy || LauncherUpdateBlocksPlay) return;
            TextBlock result = Control<TextBlock>(measureSpeed ? "ModSpeedResult" : "ModVersionResult");
            var transfer = new CancellationTokenSource();
            modCheck = transfer;
            presence.Phase = measureSpeed ? "idle" : "checking";
            UpdateModActions();
            result.Text = measureSpeed ? "Измеряем скорость загрузки…" : "Проверяем версию мода…";
            try
            {
                string text = measureSpeed
                    ? (await LocalMod.MeasureSpeedAsync(transfer.Token)).ToString("0.0", CultureInfo.CurrentCulture) + " Мбит/с"
                    : await LocalMod.CheckVersionAsync(game.GamePath, transfer.Token);
                // The result is written only if the window is still open; the control lookup does
                // not depend on it.
                if (!closed) result.Text = text;
            }
            catch (Exception error)
            {
                if (!closed)
                {
                    string action = measureSpeed ? "Не удалось измерить скорость." : "Не удалось проверить обновление мода.";
                    string help = "Проверьте подключение и попробуйте ещё раз.";
                    // Data errors carry their own message; an access error reports the game folder
                    // only for the version check, which reads it.
                    if (error is InvalidDataException) help = error.Message;
                    else if (!measureSpeed && error is UnauthorizedAccessException)
                        help = "Проверьте доступ к папке игры " + game.GamePath;
                    result.Text = action + " " + help;
                }
            }
            finally
            {
                // Clears modCheck before refreshing the buttons, so they become enabled again.
                modCheck = null;
                presence.Phase = "idle";
                if (!closed) UpdateModActions();
                transfer.Dispose();
            }
        }

        /// <summary>
        /// Installs, updates or verifies the mod and returns true only when the files are confirmed
        /// in the current game folder. A cancel leaves the transfer paused, and other failures go
        /// into the progress text.
        /// </summary>
        private async Task<bool> EnsureMod(bool verifyAll)
        {
            // LocateGame may show the folder picker, so it runs last, after the cheaper checks.
            if (closed || ModBusy || LauncherUpdateBlocksPlay || !LocateGame()) return false;
            Navigate("Mods");
            var transfer = new CancellationTokenSource();
            // Pause, close and a launcher update all cancel this token source.
            modTransfer = transfer;
            presence.Phase = "checking";
            Control<TextBlock>("ModVersionResult").Text = "";
            modPaused = false;
            modProgress = "Получение списка файлов…";
            var bar = Control<ProgressBar>("ModProgressBar");
            var percent = Control<TextBlock>("ModPercent");
            bar.Value = 0;
            bar.IsIndeterminate = true;
            percent.Text = "";
            var summary = Control<TextBlock>("ModTransferSummary");
            summary.Visibility = Visibility.Collapsed;
            UpdateModControls();
            var progress = new Progress<ModProgress>(delegate(ModProgress snapshot)
            {
                // Progress reports reach the UI thread asynchronously, so one from an earlier or
                // cancelled transfer could arrive late; the identity check drops it.
                if (closed || modTransfer != transfer) return;
                presence.Phase = snapshot.Activity ?? "checking";
                bar.IsIndeterminate = snapshot.Indeterminate;
                bar.Value = snapshot.Percent;
                // Precision keeps small progress visible: 0.456% floors to 0.45%, while 37.68%
                // floors to 37.6%.
                double precision = snapshot.Percent < 1.0 ? 100.0 : 10.0;
                percent.Text = snapshot.Indeterminate ? "" : (Math.Floor(snapshot.Percent * precision) / precision).ToString("0.##") + "%";
                summary.Visibility = snapshot.TotalBytes > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Byte counts are shown in GiB, dividing by 1024³; for example 3221225472 bytes
                // shows as 3.00.
                summary.Text = string.Format("Готово {0:0.00} из {1:0.00} ГиБ",
                    snapshot.ReadyBytes / (double)(1024L * 1024L * 1024L),
                    snapshot.TotalBytes / (double)(1024L * 1024L * 1024L));
                Control<TextBlock>("ModsStatusText").Text = modProgress = snapshot.Status;
                Control<TextBlock>("HomeModState").Text = snapshot.Status + (snapshot.Indeterminate ? "" : " · " + percent.Text);
            });
            try
            {
                string modFolder = await LocalMod.EnsureAsync(game.GamePath, verifyAll, progress, transfer.Token);
                // A close or update block during the await counts as not ready, even if the
                // transfer finished.
                if (closed || LauncherUpdateBlocksPlay) return false;
                // The folder returned must match the game's current mod path, so a game folder
                // changed during the transfer is not reported as ready.
                if (!game.ModReady || !string.Equals(modFolder, game.ModPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Не удалось подтвердить установку. Повторите проверку файлов.");
                modProgress = "Файлы готовы к запуску.";
                percent.Text = "100%";
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Pause, close or a launcher update, and in each case the
                // run is recorded as paused with its mode.
                modProgress = "Загрузку можно продолжить с сохранённых файлов.";
                bar.IsIndeterminate = false;
                modPaused = true;
                pausedVerification = verifyAll;
                return false;
            }
            catch (Exception error)
            {
                percent.Text = "";
                // Access, operation, IO and data errors show a specific message; any other error
                // shows a generic network hint.
                modProgress = error is UnauthorizedAccessException
                    ? "Для установки разрешите запись в папку игры: " + game.GamePath
                    : error is InvalidOperationException || error is IOException || error is InvalidDataException
                    ? error.Message : "Не удалось обновить мод. Проверьте подключение и повторите.";
                return false;
            }
            finally
            {
                // Clearing modTransfer before UpdateInstallation lets the refreshed panel leave
                // the transferring state.
                modTransfer = null;
                presence.Phase = "idle";
                if (!closed) UpdateInstallation();
                transfer.Dispose();
            }
        }
        /// <summary>
        /// Does nothing while a refresh is running or after close. Success marks the status known;
        /// any failure marks it unknown, so the timer retries.
        /// </summary>
        private async Task RefreshBetaStatus()
        {
            if (refreshing || closed) return;
            refreshing = true;
            UpdateFirstJoin();
            try { await beta.RefreshAsync(); accessStatusKnown = true; }
            catch (Exception) { accessStatusKnown = false; }
            finally { refreshing = false; }
            // Runs after refreshing is cleared, so the guide buttons no longer show the checking
            // state.
            if (!closed) UpdateBeta();
        }

        /// <summary>
        /// Relabels the play buttons, including the accessible name of the icon play button, and
        /// shows the beta notice only while access is closed.
        /// </summary>
        private void UpdateBeta()
        {
            bool open = beta.IsOpen;
            if (open) opening.Stop();
            bool closedAccess = !open && !beta.HasActivation;
            string play = AdmissionPaused ? OpeningSoon
                : closedAccess ? "Играть (бета-тест)" : "Играть";
            Control<TextBlock>("PlayLabel").Text = play;
            Control<Button>("ModPlay").Content = play;
            AutomationProperties.SetName(Control<Button>("PlayButton"), play);
            Control<FrameworkElement>("BetaNotice").Visibility = !AdmissionPaused && closedAccess ? Visibility.Visible : Visibility.Collapsed;
            Control<TextBlock>("BetaOpeningText").Text = "Доступ к серверу откроется 29 ноября в 16:00 МСК.";
            settings.RefreshBeta();
            UpdateFirstJoin();
        }

        /// <summary>
        /// Shows the password dialog modally. It returns false on cancel, or true with the entered
        /// text, which may be empty when no password is required.
        /// </summary>
        private bool AskPassword(bool required, out string password)
        {
            Window dialog = LoadWindow("ConnectWindow.xaml");
            dialog.Owner = Window;
            dialog.Icon = Window.Icon;
            PasswordBox input = (PasswordBox)dialog.FindName("ServerPassword");
            Button join = (Button)dialog.FindName("Join");
            join.Style = (Style)Window.Resources["Action"];
            Button cancel = (Button)dialog.FindName("Cancel");
            cancel.Style = (Style)Window.Resources["BaseButton"];
            ((TextBlock)dialog.FindName("PasswordHint")).Text = required
                ? "Для входа на " + GameHost + " введите пароль сервера."
                : "Если для входа на " + GameHost + " нужен пароль, введите его. Иначе оставьте поле пустым.";
            // When a password is required, Join stays disabled until the box has at least one
            // character.
            join.IsEnabled = !required;
            input.PasswordChanged += delegate
            {
                // SecurePassword returns a copy that is disposed here; only its length is read.
                using (SecureString value = input.SecurePassword)
                    join.IsEnabled = !required || value.Length > 0;
            };
            join.Click += delegate { dialog.DialogResult = true; };
            dialog.ContentRendered += delegate { input.Focus(); };
            bool submitted = dialog.ShowDialog() == true;
            // The password box is cleared after reading so the dialog keeps no copy.
            password = submitted ? input.Password : null;
            input.Clear();
            return submitted;
        }
        /// <summary>
        /// Tries automatic detection first and then the folder picker. It returns true only with a
        /// usable game folder, the window still open and no update block.
        /// </summary>
        private bool LocateGame()
        {
            if (game.GameReady) return true;
            game.Detect();
            UpdateInstallation();
            if (game.GameReady) return true;
            Navigate("Settings");
            try { settings.RequestGameFolder(); }
            catch (InvalidOperationException error) { Notify(error.Message); return false; }
            catch (IOException error) { Notify(error.Message); return false; }
            catch (UnauthorizedAccessException) { Notify("Не удалось сохранить выбранную папку Arma 3."); return false; }
            if (!game.GameReady) Notify("Arma 3 не найдена. Выберите папку установленной игры.");
            return game.GameReady && !closed && !LauncherUpdateBlocksPlay;
        }

        /// <summary>
        /// Launches the game after making sure the game folder, the mod and access are in place.
        /// launching stays true for the whole call, disabling every action.
        /// </summary>
        private async Task Play()
        {
            if (AdmissionPaused || launching || closed || ModBusy || LauncherUpdateBlocksPlay) return;
            launching = true;
            UpdateModControls();
            try
            {
                if (!LocateGame()) return;
                if (closed || LauncherUpdateBlocksPlay) return;
                GameOptions options = GameOptions.Load();
                // Without the mod, a normal launch turns into an install and stops; the user
                // presses Play again afterwards.
                if (!options.MenuOnly && !game.ModReady)
                {
                    Navigate("Mods");
                    await EnsureMod(modPaused && pausedVerification);
                    return;
                }
                // This first call only confirms access: a failure is caught below and stops the
                // launch, and the password is fetched again after the mod check.
                await beta.GetPasswordAsync();
                if (closed || LauncherUpdateBlocksPlay) return;
                accessStatusKnown = true;
                string password = null;
                // With the mod present, an update or repair runs before each launch, and a failed
                // or paused run stops the launch.
                if (game.ModReady)
                {
                    Navigate("Mods");
                    if (!await EnsureMod(modPaused && pausedVerification)) return;
                    if (closed || LauncherUpdateBlocksPlay) return;
                    Navigate("Home");
                }
                if (!options.MenuOnly)
                {
                    password = await beta.GetPasswordAsync();
                    if (closed || LauncherUpdateBlocksPlay) return;
                    // With no stored password, the server status decides. A password is requested
                    // when the server requires one or its status cannot be confirmed online, and
                    // cancelling the dialog stops the launch.
                    if (password == null)
                    {
                        ServerStatus status = await ServerStatus.QueryAsync();
                        if (closed || LauncherUpdateBlocksPlay) return;
                        if ((!status.IsOnline || status.PasswordRequired)
                            && !AskPassword(status.PasswordRequired, out password)) return;
                    }
                }
                if (closed || LauncherUpdateBlocksPlay) return;
                game.Launch(password, options);
                // The local is cleared after use; Launch has already taken the value.
                password = null;
                Notify("Команда запуска Arma 3 отправлена.");
                // Keeps launching true for 3.5 s after the command so repeated clicks cannot start
                // the game twice.
                await Task.Delay(3500);
            }
            catch (Exception error)
            {
                Notify(error is InvalidOperationException ? error.Message : "Не удалось запустить игру. Проверьте, что Steam открыт.");
            }
            finally
            {
                launching = false;
                if (!closed) { UpdateBeta(); UpdateModControls(); }
            }
        }

        /// <summary>
        /// Blocks play until the first check ends, lets the settings pane start a manual check, and
        /// schedules a check every five minutes.
        /// </summary>
        private void StartAutomaticUpdates()
        {
            LauncherUpdateBlocksPlay = true;
            UpdateModActions();
            // A manual check shares the running update check instead of starting another.
            settings.RequestLauncherUpdate = delegate
            {
                return CheckForLauncherUpdate(true);
            };
            launcherUpdateTimer.Interval = TimeSpan.FromMinutes(5);
            launcherUpdateTimer.Tick += async delegate
            {
                await CheckForLauncherUpdate(false);
            };
            launcherUpdateTimer.Start();
        }
        private void StopAutomaticUpdates()
        {
            launcherUpdateTimer.Stop();
            // Closing aborts a running launcher update.
            launcherLifetime.Cancel();
        }
        /// <summary>
        /// Only one startup check is created, so first render and a post-update restart wait on the
        /// same task.
        /// </summary>
        private Task StartUpUpdateCheckAsync()
        {
            if (startupUpdateCheck == null)
                startupUpdateCheck = CheckForLauncherUpdate(false);
            return startupUpdateCheck;
        }

        /// <summary>
        /// Reuses a running check instead of starting another. After close, it returns a completed
        /// task without checking.
        /// </summary>
        private Task CheckForLauncherUpdate(bool manual = false)
        {
            if (closed) return Task.FromResult(0);
            if (activeUpdateCheck == null || activeUpdateCheck.IsCompleted)
                activeUpdateCheck = ApplyLatestLauncherAsync(manual, launcherLifetime.Token);
            return activeUpdateCheck;
        }

        /// <summary>
        /// Checks for a newer launcher and, if one is found, blocks play, stops mod work, downloads
        /// the release, waits for mod work to end, and starts the installer before closing.
        /// </summary>
        private async Task ApplyLatestLauncherAsync(bool manual, CancellationToken token)
        {
            settings.ShowLauncherUpdateStatus("Проверяем версию лаунчера…", true);
            try
            {
                UpdateRelease release = await LauncherUpdate.CheckWithCancellationAsync(token);
                token.ThrowIfCancellationRequested();
                // Recorded before any early return so the finally block knows whether play should
                // stay blocked.
                launcherUpdateRequired = release.IsNewer;
                if (!release.IsNewer)
                {
                    settings.ShowLauncherUpdateStatus("Установлена актуальная версия лаунчера.", false);
                    return;
                }
                // Automatic checks skip a release whose earlier install never confirmed, which
                // prevents a restart loop. A manual check still installs it.
                if (!manual && LauncherUpdate.HasUnconfirmedInstall(release))
                {
                    // An unconfirmed install of this release is not retried automatically.
                    launcherUpdateRequired = false;
                    settings.ShowLauncherUpdateStatus("Предыдущая установка версии " + release.Version + " не подтвердилась. Чтобы повторить вручную, нажмите «Проверить обновления».", false);
                    return;
                }
                LauncherUpdateBlocksPlay = true;
                UpdateModActions();
                // A running mod transfer is paused and resumed after the restart.
                if (modTransfer != null && !modTransfer.IsCancellationRequested)
                {
                    resumeInstall = true;
                    modTransfer.Cancel();
                }
                if (modCheck != null)
                    modCheck.Cancel();
                Navigate("Settings");
                settings.ShowUpdater();

                // Progress reports can arrive after the download ends; this flag, cleared in
                // finally, keeps them from overwriting later status text.
                bool receiving = true;
                var progress = new Progress<int>(delegate(int percent)
                {
                    if (!closed && receiving && !token.IsCancellationRequested)
                        settings.ShowLauncherUpdateStatus(
                            "Обновляем лаунчер до " + release.Version + " · " + percent + "%",
                            true, percent);
                });
                string stagedFile;
                settings.ShowLauncherUpdateStatus("Загружаем лаунчер " + release.Version + "…", true, 0);
                try
                {
                    stagedFile = await LauncherUpdate.PrepareAsync(release, progress, token);
                }
                finally { receiving = false; }
                // Waits in 75 ms steps for the cancelled transfer or check to run its finally
                // block; closing cancels the token and ends the wait.
                while (ModBusy)
                {
                    await Task.Delay(75, token);
                }
                // The paused flag is set only by the transfer's cancel handler, so the
                // verification mode is read after it has run.
                if (resumeInstall && modPaused)
                    resumeVerify = pausedVerification;
                token.ThrowIfCancellationRequested();
                settings.ShowLauncherUpdateStatus("Перезапускаем обновлённый лаунчер…", true, 100);
                // The mode argument tells the restarted launcher to resume a verification, resume
                // an install, or do nothing (empty).
                LauncherUpdate.StartInstall(release, stagedFile,
                    resumeInstall ? resumeVerify ? "verify" : "install" : "");
                settings.CloseForLauncherUpdate();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation from the launcher lifetime token is swallowed. Any other
                // cancellation is shown as an error below, since the callers are event handlers.
            }
            catch (Exception error)
            {
                // After close, errors are not shown.
                if (closed) return;
                string message = LauncherUpdate.ErrorText(error);
                settings.ShowLauncherUpdateStatus(message, false);
                // The error also appears in the feedback line when an update is still needed,
                // because play stays blocked.
                if (launcherUpdateRequired) Notify(message);
            }
            finally
            {
                if (!closed)
                {
                    // Play stays blocked only while a known newer release is still uninstalled,
                    // for example after a failed download.
                    LauncherUpdateBlocksPlay = launcherUpdateRequired;
                    UpdateModActions();
                }
            }
        }

        /// <summary>
        /// Called with the start arguments after a self-update. It shows the new version at most
        /// once per window and, for an install or verify mode, resumes the interrupted mod
        /// transfer.
        /// </summary>
        internal async void NotifyUpdated(string[] args)
        {
            string mode;
            if (updateNoticeShown || !LauncherUpdate.NotifyStarted(args, out mode)) return;
            updateNoticeShown = true;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            MessageBox.Show(Window, "Лаунчер обновлён до версии " + version + ".",
                "JalnoVan", MessageBoxButton.OK, MessageBoxImage.Information);
            if (mode == "install" || mode == "verify")
            {
                // Waits for the startup update check, then resumes only if the window is open,
                // play is not blocked, no mod work runs and the game is found.
                await StartUpUpdateCheckAsync();
                if (closed || LauncherUpdateBlocksPlay || ModBusy || !game.GameReady) return;
                Navigate("Mods");
                await EnsureMod(mode == "verify");
            }
        }
    }
}
