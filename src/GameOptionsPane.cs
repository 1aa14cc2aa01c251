/*
 * Builds a WPF settings pane with a header, three section tabs and a scrolling list of rows, each
 * a check box or drop-down bound to one field of a shared GameOptions object. Each edit sets the
 * field through a delegate, then Store saves the whole object to the registry at once; a failed
 * save reloads the stored values and reports through the notify callback. Render rebuilds the
 * current section from scratch, and controls whose value changes what other rows show or allow
 * request that rebuild. Values are reloaded whenever the view becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalnoVan
{
    internal sealed class GameOptionsPane
    {
        private readonly GameInstallation game;
        private readonly Action<string> notify;
        /// <summary>
        /// Replaced by reloads and by a full reset; editor delegates read this field when they run,
        /// so they write into the current object.
        /// </summary>
        private GameOptions values;
        /// <summary>
        /// 0 is General, 1 Performance and any other value Diagnostic; Render and Reset(false)
        /// branch on it the same way.
        /// </summary>
        private int section;

        internal FrameworkElement View { get; private set; }

        private readonly StackPanel rows = new StackPanel();
        private readonly ScrollViewer scroller = new ScrollViewer();
        /// <summary>
        /// Filled by indexing with sections.Length, so both arrays must keep the same length.
        /// </summary>
        private readonly Button[] tabs = new Button[3];
        private readonly string[] sections = new string[] { "Общие", "Производительность", "Отладка" };

        private readonly SolidColorBrush muted = new SolidColorBrush(Color.FromRgb(0xAD, 0xAE, 0xA7));
        private readonly SolidColorBrush rule = new SolidColorBrush(Color.FromRgb(0x46, 0x47, 0x41));
        private readonly SolidColorBrush accent = new SolidColorBrush(Color.FromRgb(0xFF, 0x9A, 0x5D));

        internal GameOptionsPane(GameInstallation game, Action<string> notify)
        {
            this.game = game;
            this.notify = notify;
            values = GameOptions.Load();

            Grid view = new Grid();
            TextOptions.SetTextFormattingMode(view, TextFormattingMode.Display);
            view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            view.RowDefinitions.Add(new RowDefinition());
            View = view;

            DockPanel header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 14) };
            Button reset = Button("Сбросить всё", "LinkButton", delegate { Reset(true); });
            DockPanel.SetDock(reset, Dock.Right);
            header.Children.Add(reset);
            header.Children.Add(new TextBlock { Text = "Параметры игры", FontSize = 29, FontWeight = FontWeights.Bold });
            view.Children.Add(header);

            WrapPanel tabsPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            for (int index = 0; index < sections.Length; index++)
            {
                // A per-iteration copy; capturing index itself would leave every tab delegate
                // seeing the final loop value, 3.
                int selectedIndex = index;
                tabs[index] = Button(sections[index], "LinkButton", delegate { Switch(selectedIndex); });
                tabs[index].Margin = new Thickness(0, 0, 20, 0);
                tabs[index].Padding = new Thickness(0, 6, 0, 8);
                tabsPanel.Children.Add(tabs[index]);
            }
            Grid.SetRow(tabsPanel, 1);
            view.Children.Add(tabsPanel);

            // With the vertical bar always shown, rows keep one width whether or not a section
            // overflows, and disabling horizontal scrolling makes long labels wrap.
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.Focusable = false;
            scroller.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            rows.Margin = new Thickness(0, 0, 10, 6);
            scroller.Content = rows;
            Grid.SetRow(scroller, 2);
            view.Children.Add(scroller);

            // Needs the tabs built above; it styles them and renders section 0.
            Switch(0);
            // Fires on hiding too, so only showing reloads from the registry and redraws, dropping
            // any in-memory values.
            View.IsVisibleChanged += delegate
            {
                if (View.IsVisible)
                {
                    values = GameOptions.Load();
                    Render();
                }
            };
        }

        private Button Button(string caption, string style, Action onClick)
        {
            Button button = new Button { Content = caption, VerticalAlignment = VerticalAlignment.Center };
            // Resolved as a dynamic resource by key, so the style comes from resources around the
            // button once it is in the tree.
            button.SetResourceReference(FrameworkElement.StyleProperty, style);
            button.Click += delegate { onClick(); };
            return button;
        }

        /// <summary>
        /// Every tab keeps a 2-unit bottom border, transparent when inactive, so the selected tab's
        /// underline does not shift the layout; switching scrolls to the top before rebuilding the
        /// rows.
        /// </summary>
        private void Switch(int index)
        {
            section = index;
            for (int tab = 0; tab < tabs.Length; tab++)
            {
                tabs[tab].Foreground = tab == section ? accent : muted;
                tabs[tab].BorderBrush = tab == section ? accent : Brushes.Transparent;
                tabs[tab].BorderThickness = new Thickness(0, 0, 0, 2);
                tabs[tab].FontWeight = tab == section ? FontWeights.Bold : FontWeights.Normal;
            }
            scroller.ScrollToHome();
            Render();
        }

        /// <summary>
        /// render is false when the edited control already shows its new state and no other row
        /// depends on it. On any save failure the object is reloaded so rows show what is stored
        /// rather than the unsaved edit, and a redraw is forced.
        /// </summary>
        private void Store(bool render)
        {
            try
            {
                values.Save();
            }
            catch (Exception)
            {
                values = GameOptions.Load();
                notify("Не удалось сохранить параметры игры. Проверьте доступ к настройкам пользователя.");
                render = true;
            }
            if (render)
                Render();
        }

        /// <summary>
        /// A section reset copies defaults only into the fields that section shows, so these lists
        /// must follow any move of a setting between sections; either kind saves and redraws.
        /// </summary>
        private void Reset(bool all)
        {
            GameOptions defaults = new GameOptions();
            if (all)
            {
                values = defaults;
            }
            else if (section == 0)
            {
                values.MenuOnly = defaults.MenuOnly; values.Use32Bit = defaults.Use32Bit; values.NoBattleye = defaults.NoBattleye; values.SkipIntro = defaults.SkipIntro;
                values.NoSplash = defaults.NoSplash; values.Windowed = defaults.Windowed; values.NoPause = defaults.NoPause;
                values.BackgroundAudio = defaults.BackgroundAudio; values.EmptyWorld = defaults.EmptyWorld;
            }
            else if (section == 1)
            {
                values.CPU = defaults.CPU; values.Threads = defaults.Threads; values.RAM = defaults.RAM; values.VRAM = defaults.VRAM;
                values.Allocator = defaults.Allocator; values.EnableHT = defaults.EnableHT; values.HugePages = defaults.HugePages; values.NoCB = defaults.NoCB; values.NoSound = defaults.NoSound;
            }
            else
            {
                values.ScriptErrors = defaults.ScriptErrors; values.NoLogs = defaults.NoLogs;
                values.CheckSignatures = defaults.CheckSignatures; values.Debug = defaults.Debug; values.CrashDiagnostics = defaults.CrashDiagnostics;
            }
            Store(true);
        }

        private void Render()
        {
            // Rows are rebuilt rather than updated, so each control's checked, selected and
            // enabled state is computed afresh from values.
            rows.Children.Clear();
            if (section == 0)
                General();
            else if (section == 1)
                Performance();
            else
                Diagnostic();

            // Added last so it follows the section's rows.
            Button reset = Button("Сбросить настройки раздела", "LinkButton", delegate { Reset(false); });
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            reset.Padding = new Thickness(0, 6, 0, 6);
            reset.Margin = new Thickness(0, 10, 0, 0);
            rows.Children.Add(reset);
        }

        private void General()
        {
            // Redraws because the next two rows are enabled only while menu-only is on.
            Toggle("Запускать только главное меню", "При выключенном параметре игра подключается к серверу Synodex.",
                values.MenuOnly, delegate(bool v) { values.MenuOnly = v; }, true, true);
            // Shown checked only with MenuOnly, matching BuildArguments, while the stored flag is
            // kept when MenuOnly is turned off.
            Toggle("32-битная версия игры", "Для главного меню. Подключение к серверу использует 64-битную версию.",
                values.Use32Bit && values.MenuOnly, delegate(bool v) { values.Use32Bit = v; }, values.MenuOnly, false);
            Toggle("Запуск без BattlEye", "Для главного меню. Для игры на сервере нужен BattlEye.",
                values.NoBattleye && values.MenuOnly, delegate(bool v) { values.NoBattleye = v; }, values.MenuOnly, false);
            Toggle("Статический фон в меню игры", values.SkipIntro, delegate(bool v) { values.SkipIntro = v; });
            Toggle("Пропускать логотипы при запуске", values.NoSplash, delegate(bool v) { values.NoSplash = v; });
            Toggle("Оконный режим", values.Windowed, delegate(bool v) { values.Windowed = v; });
            // Background audio counts only while sound is on, the rule BuildArguments uses for
            // -noPause and -noPauseAudio; when it counts, the pause row is shown checked and
            // disabled because -noPause is added anyway.
            bool background = values.BackgroundAudio && !values.NoSound;
            Toggle("Продолжать игру в фоне", background ? "Включено для воспроизведения звука в фоне." : null,
                values.NoPause || background, delegate(bool v) { values.NoPause = v; }, !background, false);
            // Redraws so the pause row above follows; disabled while sound is off, with the reason
            // as its detail.
            Toggle("Воспроизводить звук в фоне", values.NoSound ? "Звук отключён на вкладке «Производительность»." : null,
                background, delegate(bool v) { values.BackgroundAudio = v; }, !values.NoSound, true);
            Toggle("Пустой мир в главном меню", values.EmptyWorld, delegate(bool v) { values.EmptyWorld = v; });
        }

        private void Performance()
        {
            List<int> cores = new List<int>();
            // Explicit counts run from 2 to the processor count; on a one-processor machine only
            // automatic and any stored count are offered.
            for (int count = 2; count <= Environment.ProcessorCount; count++) cores.Add(count);
            // Redraws because the Hyper-Threading row is enabled only while the count is
            // automatic.
            Number("Ядра процессора", values.CPU, cores,
                delegate(int v) { values.CPU = v; }, delegate(int n) { return n.ToString(); }, true);
            // These are the values BuildArguments passes through unchanged.
            Number("Дополнительные потоки", values.Threads, new int[] { 0, 1, 3, 5, 7 },
                delegate(int v) { values.Threads = v; }, delegate(int n) {
                    switch (n) { case 0: return "Отключены"; case 1: return "Файлы"; case 3: return "Файлы и текстуры"; case 5: return "Файлы и геометрия"; default: return "Файлы, текстуры и геометрия"; } }, false);
            bool menu32 = values.MenuOnly && values.Use32Bit;
            // Bitness follows the General tab: for a menu-only 32-bit launch the list ends at 3071
            // and RAM=8192 is shown as 3071, as BuildArguments caps it, while -1 stays automatic
            // because min(3071, -1) is -1. The stored RAM is not changed.
            Number("Лимит оперативной памяти", menu32 ? Math.Min(3071, values.RAM) : values.RAM,
                menu32 ? new int[] { 1024, 2048, 3071 } : new int[] { 1024, 2048, 3072, 4096, 6144, 8192, 12288, 16384, 24576, 32768 },
                delegate(int v) { values.RAM = v; }, delegate(int n) { return n + " МБ"; });
            Number("Лимит видеопамяти", values.VRAM, new int[] { 128, 256, 512, 1024, 2048, 3072, 4096, 6144, 8192, 12288, 16384, 24576, 32768 },
                delegate(int v) { values.VRAM = v; }, delegate(int n) { return n + " МБ"; });

            List<KeyValuePair<string, string>> allocators = new List<KeyValuePair<string, string>>();
            allocators.Add(new KeyValuePair<string, string>("", "Автоматически"));
            // Same bitness as the launch, so the offered names are ones BuildArguments will
            // accept; the empty key leaves out -malloc.
            foreach (string allocator in GameOptions.GetAllocators(game.GamePath, values.MenuOnly && values.Use32Bit))
                allocators.Add(new KeyValuePair<string, string>(allocator, allocator == "system" ? "Системный" : allocator));
            // A stored name missing from the list matches no entry, so the first entry is shown
            // while the stored name stays until the user picks one.
            Select("Менеджер памяти", allocators, values.Allocator ?? "", delegate(string v) { values.Allocator = v; });
            // Shown checked only with an automatic core count, matching when BuildArguments adds
            // -enableHT.
            Toggle("Использовать Hyper-Threading", values.CPU >= 2 ? "Доступно при автоматическом выборе числа ядер." : null,
                values.EnableHT && values.CPU < 2, delegate(bool v) { values.EnableHT = v; }, values.CPU < 2, false);
            Toggle("Использовать большие страницы памяти", values.HugePages, delegate(bool v) { values.HugePages = v; });
            Toggle("Отключить многопоточную отрисовку", values.NoCB, delegate(bool v) { values.NoCB = v; });
            // No redraw here, so the General tab's audio rows update when Switch next renders that
            // tab.
            Toggle("Запуск без звука", values.NoSound, delegate(bool v) { values.NoSound = v; });
        }

        private void Diagnostic()
        {
            Toggle("Показывать ошибки скриптов", values.ScriptErrors, delegate(bool v) { values.ScriptErrors = v; });
            // Either diagnostic mode keeps logs on, as BuildArguments omits -noLogs then, so this
            // row is shown unchecked and disabled.
            bool diagnostic = values.Debug || values.CrashDiagnostics;
            Toggle("Отключить запись логов", diagnostic ? "Запись нужна для выбранного режима диагностики." : null,
                values.NoLogs && !diagnostic, delegate(bool v) { values.NoLogs = v; }, !diagnostic, false);
            Toggle("Проверять подписи файлов", values.CheckSignatures, delegate(bool v) { values.CheckSignatures = v; });
            // Crash diagnostics forces this row checked and disabled; both rows redraw so
            // dependent rows follow.
            Toggle("Режим отладки", values.CrashDiagnostics ? "Включён для диагностики сбоев." : null,
                values.Debug || values.CrashDiagnostics, delegate(bool v) { values.Debug = v; }, !values.CrashDiagnostics, true);
            Toggle("Расширенная диагностика сбоев", "Записывает в журнал RPT отладочные сведения и вызовы игровых расширений.",
                values.CrashDiagnostics, delegate(bool v) { values.CrashDiagnostics = v; }, true, true);
        }

        /// <summary>
        /// -1 is always offered first as automatic. A current value not among the choices, such as
        /// RAM=5000 read from the registry, is appended as its own entry so the box can still
        /// select it.
        /// </summary>
        private void Number(string label, int current, IEnumerable<int> choices, Action<int> apply, Func<int, string> format, bool render = false)
        {
            List<KeyValuePair<int, string>> entries = new List<KeyValuePair<int, string>>();
            entries.Add(new KeyValuePair<int, string>(-1, "Автоматически"));
            bool listed = current == -1;
            foreach (int number in choices)
            {
                entries.Add(new KeyValuePair<int, string>(number, format(number)));
                listed |= current == number;
            }
            if (!listed)
                entries.Add(new KeyValuePair<int, string>(current, format(current)));
            Select(label, entries, current, apply, render);
        }

        /// <summary>
        /// SelectedValue is matched against each pair's Key, and the first entry is shown when
        /// nothing matches. The handler is attached after that initial selection, so building the
        /// box never saves.
        /// </summary>
        private void Select<T>(string label, List<KeyValuePair<T, string>> choices, T current, Action<T> apply, bool render = false)
        {
            ComboBox box = new ComboBox
            {
                DisplayMemberPath = "Value",
                SelectedValuePath = "Key",
                ItemsSource = choices,
                SelectedValue = current,
                MinHeight = 32,
                Padding = new Thickness(8, 3, 4, 3),
                FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MaxDropDownHeight = 250
            };
            if (box.SelectedIndex < 0)
                box.SelectedIndex = 0;
            AutomationProperties.SetName(box, label);
            box.SelectionChanged += delegate(object sender, SelectionChangedEventArgs change)
            {
                // A cleared selection leaves AddedItems empty.
                if (change.AddedItems.Count == 0)
                    return;
                apply(((KeyValuePair<T, string>)change.AddedItems[0]).Key);
                Store(render);
            };
            Row(label, null, box);
        }

        /// <summary>
        /// Plain toggles are enabled, have no detail and do not redraw.
        /// </summary>
        private void Toggle(string label, bool current, Action<bool> apply)
        {
            Toggle(label, null, current, apply, true, false);
        }

        private void Toggle(string label, string detail, bool current, Action<bool> apply, bool enabled, bool render)
        {
            CheckBox box = new CheckBox
            {
                IsChecked = current,
                IsEnabled = enabled,
                MinWidth = 32,
                MinHeight = 27,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = detail
            };
            AutomationProperties.SetName(box, label);
            // Click fires on user input, not for the initial IsChecked, so building the row saves
            // nothing; comparing with true turns an indeterminate null into false.
            box.Click += delegate { apply(box.IsChecked == true); Store(render); };
            Row(label, detail, box);
        }

        /// <summary>
        /// The editor takes the narrower right column, capped at 270, beside the title and optional
        /// description. The label is dimmed from editor.IsEnabled, so the editor must be configured
        /// before this call.
        /// </summary>
        private void Row(string title, string description, FrameworkElement editor)
        {
            Grid grid = new Grid { MinHeight = 32 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MaxWidth = 270 });
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);

            Label name = new Label { Target = editor, Content = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap }, Foreground = editor.IsEnabled ? Brushes.WhiteSmoke : muted, FontSize = 16, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) };
            StackPanel labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
            labels.Children.Add(name);
            if (!string.IsNullOrEmpty(description))
                labels.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = muted, Margin = new Thickness(0, 3, 0, 0) });
            grid.Children.Add(labels);

            Border divider = new Border { Child = grid, BorderBrush = rule, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 7, 0, 7) };
            rows.Children.Add(divider);
        }
    }
}
