/*
 * Hosts a small NinjaTrader window where the user picks or types an instrument name, then starts
 * or stops an InstrumentEventRouter feed for it. The instrument list is filled by scanning open
 * chart windows through reflection. Window load, the drop-down opening, stopping the feed and a
 * one-second DispatcherTimer all call RefreshChartFeedInputs. That method asks ChartFeedDiscovery
 * for names and rebuilds the combo only when the discovered set differs from chartFeeds. Discovery
 * takes its windows from Nt8ChartFeedRegistry.Snapshot and runs each scan on that window's own
 * Dispatcher. While the feed is attached, refreshing pauses and the inputs are disabled; closing
 * the window unhooks the handlers and disposes the feed once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    public sealed class NTDepthMapWindow : NTWindow
    {
        /// <summary>
        /// Shared static brushes used by the window and by the instrument combo, its items and its
        /// inner editable text box.
        /// </summary>
        private static readonly SolidColorBrush ShellBackground = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE));
        private static readonly SolidColorBrush ShellText = new SolidColorBrush(Color.FromRgb(0x19, 0x19, 0x19));
        private static readonly SolidColorBrush MutedText = new SolidColorBrush(Color.FromRgb(0x5F, 0x5F, 0x5F));
        private static readonly SolidColorBrush ComboBackground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
        private static readonly SolidColorBrush ComboText = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
        private static readonly SolidColorBrush ComboBorder = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));

        /// <summary>
        /// Editable combo: the user may pick a discovered chart instrument or type any name;
        /// SelectedInstrumentText reads whichever applies.
        /// </summary>
        private readonly ComboBox instrumentBox;
        private readonly Button startButton;
        private readonly Button stopButton;
        private readonly TextBlock chartFeedStatus;
        /// <summary>
        /// Polls chart discovery once per second, but only while the feed is detached (see
        /// ChartFeedTimerTick).
        /// </summary>
        private readonly DispatcherTimer chartFeedTimer;
        /// <summary>
        /// Set by Shutdown so the teardown runs once even though both Closing and Closed call it.
        /// </summary>
        private bool shutdown;
        /// <summary>
        /// The feed being controlled; its IsAttached value drives which controls are enabled and
        /// whether discovery runs.
        /// </summary>
        private readonly InstrumentEventRouter feed = new InstrumentEventRouter();
        /// <summary>
        /// Case-insensitive mirror of the names last loaded into instrumentBox, used only to detect
        /// whether a new discovery result differs.
        /// </summary>
        private readonly HashSet<string> chartFeeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the whole layout in code: a title, the instrument/start/stop row, a status line
        /// and help text in a five-row grid whose last row takes the remaining height.
        /// </summary>
        public NTDepthMapWindow()
        {
            Caption = "NTDepthMap Bridge";
            Width = 500;
            Height = 285;
            MinWidth = 455;
            MinHeight = 250;
            Background = ShellBackground;
            Foreground = ShellText;

            var grid = new Grid { Margin = new Thickness(14), Background = ShellBackground };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var title = new TextBlock
            {
                Text = "NTDepthMap data bridge only",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = ShellText,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(title, 0);
            grid.Children.Add(title);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock
            {
                Text = "Chart feed",
                Foreground = ShellText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            // Starts with the text "MNQ" and a single "MNQ" item, so the start path has a name
            // even before any chart is discovered.
            instrumentBox = new ComboBox
            {
                Width = 190,
                Height = 26,
                IsEditable = true,
                IsTextSearchEnabled = true,
                Text = "MNQ",
                Foreground = ComboText,
                Background = ComboBackground,
                BorderBrush = ComboBorder,
                ItemContainerStyle = CreateReadableComboBoxItemStyle(),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Resource overrides and the item style change the popup and item colours, but the
            // editable text box inside the template is only reachable after load, so the three
            // handlers below reapply its colours.
            ApplyReadableComboResources(instrumentBox);
            instrumentBox.Items.Add("MNQ");
            instrumentBox.Loaded += InstrumentBoxLoaded;
            instrumentBox.DropDownOpened += InstrumentBoxDropDownOpened;
            instrumentBox.SelectionChanged += InstrumentBoxSelectionChanged;
            row.Children.Add(instrumentBox);

            startButton = new Button { Content = "Start Bridge", Height = 26, MinWidth = 95, Margin = new Thickness(0, 0, 6, 0) };
            startButton.Click += StartClick;
            row.Children.Add(startButton);

            // Stop starts disabled; UpdateStatus keeps Start and Stop mutually exclusive according
            // to feed.IsAttached.
            stopButton = new Button { Content = "Stop", Height = 26, MinWidth = 70, IsEnabled = false };
            stopButton.Click += StopClick;
            row.Children.Add(stopButton);

            Grid.SetRow(row, 1);
            grid.Children.Add(row);

            chartFeedStatus = new TextBlock
            {
                Foreground = MutedText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                Text = "Open a chart to populate this list from active NT8 chart instruments. You can still type an instrument manually."
            };
            Grid.SetRow(chartFeedStatus, 2);
            grid.Children.Add(chartFeedStatus);

            var help = new TextBlock
            {
                Foreground = MutedText,
                TextWrapping = TextWrapping.Wrap,
                Text = "This lightweight AddOn subscribes to the selected NT8 chart feed and publishes normalized RawEventRecord messages over the local named pipe. It does not render charts, build tiles, or write archive files."
            };
            Grid.SetRow(help, 4);
            grid.Children.Add(help);

            // The timer is only created here; WindowLoaded starts it after the first refresh, and
            // Shutdown stops it and removes its handler.
            chartFeedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            chartFeedTimer.Tick += ChartFeedTimerTick;

            Content = grid;
            Loaded += WindowLoaded;
            Closing += OnClosing;
            Closed += WindowClosed;
        }

        /// <summary>
        /// Resets the discovery log, runs the first scan, then starts polling, so the list is
        /// already filled before the first tick a second later.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Nt8BridgeDiscoveryLog.Reset();
            Nt8BridgeDiscoveryLog.WriteLine("Bridge window loaded. Open charts should be listed below if NT8 exposes them to the AddOn.");
            RefreshChartFeedInputs("WindowLoaded");
            chartFeedTimer.Start();
            UpdateStatus();
            ApplyReadableEditableTextBox();
        }
        private void WindowClosed(object sender, EventArgs e) { Shutdown("closed"); }

        private void InstrumentBoxLoaded(object sender, RoutedEventArgs e)
        {
            ApplyReadableEditableTextBox();
        }

        /// <summary>
        /// Refreshes on opening so the user sees current charts without waiting for the timer;
        /// skipped while attached because the combo is disabled then.
        /// </summary>
        private void InstrumentBoxDropDownOpened(object sender, EventArgs e)
        {
            ApplyReadableEditableTextBox();
            if (!feed.IsAttached)
            {
                RefreshChartFeedInputs("DropDownOpened");
            }
        }

        private void InstrumentBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyReadableEditableTextBox();
        }

        private void StartClick(object sender, RoutedEventArgs e) { StartBridge(); }
        private void StopClick(object sender, RoutedEventArgs e) { StopBridge("manual"); }

        /// <summary>
        /// No discovery while the feed is attached; StopBridge runs a refresh right after stopping
        /// to catch up.
        /// </summary>
        private void ChartFeedTimerTick(object sender, EventArgs e)
        {
            if (!feed.IsAttached)
            {
                RefreshChartFeedInputs("Timer");
            }
        }

        /// <summary>
        /// Picks the instrument name in three steps: the current selection or text; if that is
        /// blank, a fresh discovery and a second read; if still blank, the literal "MNQ".
        /// </summary>
        private void StartBridge()
        {
            string instrumentName = SelectedInstrumentText();
            if (string.IsNullOrWhiteSpace(instrumentName))
            {
                RefreshChartFeedInputs("StartBridge-empty");
                instrumentName = SelectedInstrumentText();
            }
            if (string.IsNullOrWhiteSpace(instrumentName))
                instrumentName = "MNQ";

            // feed.Start reports success as a bool; on false a warning box names the instrument,
            // and UpdateStatus still runs so the controls match IsAttached either way.
            bool ok = feed.Start(instrumentName);
            if (!ok)
            {
                MessageBox.Show("Unable to attach to instrument: " + instrumentName, "NTDepthMap Bridge", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            UpdateStatus();
        }

        /// <summary>
        /// Prefers a selected list item over the typed text, because after a selection the Text
        /// property may not yet reflect it. Returns a trimmed string and never null; null Text
        /// becomes an empty string.
        /// </summary>
        private string SelectedInstrumentText()
        {
            string selected = instrumentBox.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(selected))
                return selected.Trim();
            return (instrumentBox.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Stops the feed first, then refreshes. UpdateChartFeedStatus leaves the status text alone
        /// while IsAttached is true, so only after the feed reports detached does the "publishing"
        /// text get replaced. UpdateStatus then re-enables the inputs.
        /// </summary>
        private void StopBridge(string reason)
        {
            feed.Stop();
            RefreshChartFeedInputs("StopBridge:" + reason);
            UpdateStatus();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Shutdown("closing");
        }

        /// <summary>
        /// Idempotent teardown: stops the timer, detaches every handler wired in the constructor
        /// and disposes the feed. A second call, for example Closed after Closing, returns at once.
        /// </summary>
        private void Shutdown(string reason)
        {
            if (shutdown)
                return;

            shutdown = true;
            if (chartFeedTimer != null)
            {
                chartFeedTimer.Stop();
                chartFeedTimer.Tick -= ChartFeedTimerTick;
            }
            instrumentBox.Loaded -= InstrumentBoxLoaded;
            instrumentBox.DropDownOpened -= InstrumentBoxDropDownOpened;
            instrumentBox.SelectionChanged -= InstrumentBoxSelectionChanged;
            startButton.Click -= StartClick;
            stopButton.Click -= StopClick;
            feed.Dispose();
        }

        /// <summary>
        /// Locks the combo and Start while attached, and unlocks them while detached. The status
        /// text is only written here when attached; while detached it is owned by
        /// UpdateChartFeedStatus.
        /// </summary>
        private void UpdateStatus()
        {
            bool attached = feed.IsAttached;
            startButton.IsEnabled = !attached;
            stopButton.IsEnabled = attached;
            instrumentBox.IsEnabled = !attached;
            if (attached)
                chartFeedStatus.Text = "Bridge is publishing: " + feed.InstrumentName;
            ApplyReadableEditableTextBox();
        }

        private void RefreshChartFeedInputs()
        {
            RefreshChartFeedInputs("unspecified");
        }

        /// <summary>
        /// Runs one discovery pass and updates the combo only if the result is a different set. The
        /// Nt8BridgeDiscoveryLog decides from the reason whether this pass logs the detailed scan.
        /// </summary>
        private void RefreshChartFeedInputs(string reason)
        {
            bool detailed = Nt8BridgeDiscoveryLog.ShouldWriteDetailedScan(reason);
            Nt8BridgeDiscoveryLog.WriteLine("RefreshChartFeedInputs reason=" + reason + " detailed=" + detailed.ToString(CultureInfo.InvariantCulture));

            List<string> found = ChartFeedDiscovery.DiscoverOpenChartInstrumentNames(reason, detailed);
            Nt8BridgeDiscoveryLog.WriteLine("Discovered instruments: " + (found.Count == 0 ? "<none>" : string.Join(", ", found.ToArray())));

            // found holds no case-insensitive duplicates, because it comes from a case-insensitive
            // set, so an equal count plus every name already contained means the two sets are
            // equal.
            bool changed = found.Count != chartFeeds.Count;
            if (!changed)
            {
                for (int i = 0; i < found.Count; i++)
                {
                    if (!chartFeeds.Contains(found[i]))
                    {
                        changed = true;
                        break;
                    }
                }
            }

            // Unchanged result: leave the items alone so the user's selection or half-typed text
            // is not wiped by Items.Clear; only the status text and colours are refreshed.
            if (!changed)
            {
                UpdateChartFeedStatus(found.Count);
                ApplyReadableEditableTextBox();
                return;
            }

            // Captures the user's current choice before clearing, since clearing the items drops
            // the selection.
            string current = SelectedInstrumentText();
            chartFeeds.Clear();
            instrumentBox.Items.Clear();

            for (int i = 0; i < found.Count; i++)
            {
                string name = found[i];
                // Skips blank names and case-insensitive repeats, so chartFeeds and the combo
                // items stay in step one-for-one.
                if (string.IsNullOrWhiteSpace(name) || chartFeeds.Contains(name))
                    continue;
                chartFeeds.Add(name);
                instrumentBox.Items.Add(name);
            }

            // Nothing discovered: put back the "MNQ" placeholder item but keep whatever the user
            // had typed, falling back to "MNQ" only when that was blank.
            if (instrumentBox.Items.Count == 0)
            {
                instrumentBox.Items.Add("MNQ");
                instrumentBox.Text = string.IsNullOrWhiteSpace(current) ? "MNQ" : current;
            }
            else
            {
                // Tries to reselect the previous choice, comparing case-insensitively. Example:
                // found ["ES 12-34", "MNQ 12-34"] and current "MNQ" gives no exact match. Because
                // "MNQ" is the default, index 0 is chosen and "ES 12-34" is shown.
                int keepIndex = -1;
                if (!string.IsNullOrWhiteSpace(current))
                {
                    for (int i = 0; i < instrumentBox.Items.Count; i++)
                    {
                        string value = instrumentBox.Items[i] as string;
                        if (string.Equals(value, current, StringComparison.OrdinalIgnoreCase))
                        {
                            keepIndex = i;
                            break;
                        }
                    }
                }

                // A match is reselected. A blank or default entry switches to the first discovered
                // name. Any other manual entry is kept as free text.
                if (keepIndex >= 0) instrumentBox.SelectedIndex = keepIndex;
                else if (string.IsNullOrWhiteSpace(current) || string.Equals(current, "MNQ", StringComparison.OrdinalIgnoreCase)) instrumentBox.SelectedIndex = 0;
                else instrumentBox.Text = current;
            }

            UpdateChartFeedStatus(found.Count);
            ApplyReadableEditableTextBox();
        }

        /// <summary>
        /// Writes the detached-state hint with the discovery count as 0, 1 or many; returns at once
        /// while attached so the "publishing" text from UpdateStatus stays.
        /// </summary>
        private void UpdateChartFeedStatus(int count)
        {
            if (feed.IsAttached)
                return;

            if (count <= 0)
                chartFeedStatus.Text = "No open chart instruments detected yet. Open an NT8 chart, or type an instrument manually. Debug log: Desktop\\NTDepthMap_Bridge_Discovery_Debug.txt";
            else if (count == 1)
                chartFeedStatus.Text = "Detected 1 open chart feed. The list refreshes while the bridge is stopped. Debug log: Desktop\\NTDepthMap_Bridge_Discovery_Debug.txt";
            else
                chartFeedStatus.Text = "Detected " + count.ToString(CultureInfo.InvariantCulture) + " open chart feeds. The list refreshes while the bridge is stopped. Debug log: Desktop\\NTDepthMap_Bridge_Discovery_Debug.txt";
        }

        /// <summary>
        /// Recolours the TextBox named PART_EditableTextBox inside the combo's template, which
        /// exists only once the template is applied on a loaded control. Any failure, such as a
        /// template without that part, is swallowed so the UI keeps working with default colours.
        /// </summary>
        private void ApplyReadableEditableTextBox()
        {
            if (instrumentBox == null)
                return;

            try
            {
                if (!instrumentBox.IsLoaded)
                    return;

                instrumentBox.ApplyTemplate();
                TextBox editable = instrumentBox.Template.FindName("PART_EditableTextBox", instrumentBox) as TextBox;
                if (editable == null)
                    return;

                editable.Foreground = ComboText;
                editable.Background = ComboBackground;
                editable.BorderBrush = Brushes.Transparent;
                editable.CaretBrush = ComboText;
                editable.SelectionBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF));
                editable.SelectionTextBrush = Brushes.White;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overrides the SystemColors brush keys in the combo's own resource dictionary. Template
        /// elements inside this combo that look up these keys then resolve to these brushes,
        /// including the highlight used for selected items.
        /// </summary>
        private static void ApplyReadableComboResources(ComboBox box)
        {
            SolidColorBrush highlight = new SolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF));
            box.Resources[SystemColors.WindowBrushKey] = ComboBackground;
            box.Resources[SystemColors.ControlBrushKey] = ComboBackground;
            box.Resources[SystemColors.ControlTextBrushKey] = ComboText;
            box.Resources[SystemColors.WindowTextBrushKey] = ComboText;
            box.Resources[SystemColors.HighlightBrushKey] = highlight;
            box.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            box.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = highlight;
            box.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
        }

        /// <summary>
        /// Item container style giving each drop-down item the combo's text and background brushes
        /// plus padding, so entries read the same as the edit box.
        /// </summary>
        private static Style CreateReadableComboBoxItemStyle()
        {
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(ComboBoxItem.ForegroundProperty, ComboText));
            style.Setters.Add(new Setter(ComboBoxItem.BackgroundProperty, ComboBackground));
            style.Setters.Add(new Setter(ComboBoxItem.PaddingProperty, new Thickness(6, 3, 6, 3)));
            return style;
        }


        /// <summary>
        /// Reflection-based search of open chart windows for instrument names. It walks each
        /// window's object graph and collects text that parses as a contract with an expiry or as a
        /// short root symbol.
        /// </summary>
        private static class ChartFeedDiscovery
        {
            /// <summary>
            /// Property names read by reflection on every visited object; properties a type lacks
            /// simply yield null in ReadProperty. Values found are passed to VisitChild, and the
            /// three instrument-named ones are also offered directly to AddInstrumentObject.
            /// </summary>
            private static readonly string[] ProbeProperties = new[]
            {
                "Instrument",
                "Instruments",
                "SelectedInstrument",
                "MasterInstrument",
                "ActiveChartControl",
                "ChartControl",
                "ChartControls",
                "ChartBars",
                "ChartBarsArray",
                "Bars",
                "BarsArray",
                "BarsSeries",
                "PrimaryBars",
                "BarsRequest",
                "DataSeries",
                "Series",
                "Input",
                "ChartTab",
                "SelectedChartTab",
                "ChartTabs",
                "Tabs",
                "TabControl",
                "SelectedItem",
                "SelectedContent",
                "Items",
                "Content",
                "DataContext",
                "Title",
                "Header"
            };

            /// <summary>
            /// Properties read from an instrument-like object to collect name candidates. Order
            /// matters only for ties, because BestInstrumentName keeps the earlier candidate when
            /// scores are equal.
            /// </summary>
            private static readonly string[] InstrumentNameProperties = new[]
            {
                "FullName",
                "DisplayName",
                "InstrumentName",
                "Name"
            };

            /// <summary>
            /// The walk stops past depth 12, counted from the window or its content at 0. Each
            /// enumerable or logical-children list is cut after 128 items, keeping a scan bounded
            /// on large trees.
            /// </summary>
            private const int MaxDepth = 12;
            private const int MaxEnumerableItems = 128;
            /// <summary>
            /// NonPublic lets ReadProperty reach private and internal properties as well as public
            /// ones.
            /// </summary>
            private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            /// <summary>
            /// Returns the sorted, de-duplicated names from all tracked windows. An exception
            /// outside the per-window scans is logged, and whatever was collected so far is still
            /// returned.
            /// </summary>
            internal static List<string> DiscoverOpenChartInstrumentNames(string reason, bool detailed)
            {
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (detailed)
                    Nt8BridgeDiscoveryLog.WriteLine("--- Begin discovery scan: " + reason + " ---");

                try
                {
                    List<Window> windows = Nt8ChartFeedRegistry.Snapshot();
                    if (detailed)
                        Nt8BridgeDiscoveryLog.WriteLine("Tracked NT8 windows: " + windows.Count.ToString(CultureInfo.InvariantCulture));

                    if (detailed) Nt8BridgeDiscoveryLog.WriteLine("Discovery now marshals each NT8 window scan onto that window's owning Dispatcher.");
                    for (int i = 0; i < windows.Count; i++)
                    {
                        Window window = windows[i];
                        string label = "tracked[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                        DiscoverFromWindow(window, label, names, detailed);
                    }
                }
                catch (Exception ex)
                {
                    Nt8BridgeDiscoveryLog.WriteLine("Discovery outer exception: " + ex.GetType().FullName + ": " + ex.Message);
                }

                List<string> list = RemoveRootOnlyDuplicates(names);
                list.Sort(StringComparer.OrdinalIgnoreCase);

                if (detailed)
                    Nt8BridgeDiscoveryLog.WriteLine("--- End discovery scan. Raw candidates=" + names.Count.ToString(CultureInfo.InvariantCulture) + " final=" + list.Count.ToString(CultureInfo.InvariantCulture) + " ---");

                return list;
            }

            /// <summary>
            /// WPF objects may only be touched on the thread that owns them, so the scan runs
            /// directly when this thread already has access or no dispatcher could be read.
            /// Otherwise it is marshalled onto the window's dispatcher.
            /// </summary>
            private static void DiscoverFromWindow(Window window, string label, HashSet<string> names, bool detailed)
            {
                if (window == null)
                {
                    if (detailed)
                        Nt8BridgeDiscoveryLog.WriteLine(label + " window=<null>");
                    return;
                }

                Dispatcher windowDispatcher = null;
                try
                {
                    windowDispatcher = window.Dispatcher;
                }
                catch (Exception ex)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(label + " dispatcher read exception: " + ex.GetType().FullName + ": " + ex.Message);
                }

                if (windowDispatcher == null || windowDispatcher.CheckAccess())
                {
                    DiscoverFromWindowOnOwnerThread(window, label, names, detailed);
                    return;
                }

                try
                {
                    // Invoke is synchronous, so this thread waits while the window's thread writes
                    // into names; the shared, non-thread-safe set is never written by two threads
                    // at once. A failed invoke is logged, and that window contributes nothing.
                    windowDispatcher.Invoke(new Action(() => DiscoverFromWindowOnOwnerThread(window, label, names, detailed)), DispatcherPriority.Send);
                }
                catch (Exception ex)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(label + " dispatcher invoke exception: " + ex.GetType().FullName + ": " + ex.Message);
                }
            }

            /// <summary>
            /// Each stage (logging, the chart check, the scan) has its own try/catch, so a failure
            /// in one window is logged and the loop goes on to the next window.
            /// </summary>
            private static void DiscoverFromWindowOnOwnerThread(Window window, string label, HashSet<string> names, bool detailed)
            {
                try
                {
                    if (detailed)
                        LogWindow(label, window);
                }
                catch (Exception ex)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(label + " log exception: " + ex.GetType().FullName + ": " + ex.Message);
                }

                bool scanWindow = false;
                try
                {
                    scanWindow = ShouldScanWindow(window);
                }
                catch (Exception ex)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(label + " ShouldScanWindow exception: " + ex.GetType().FullName + ": " + ex.Message);
                    scanWindow = false;
                }

                if (!scanWindow)
                {
                    if (detailed)
                        Nt8BridgeDiscoveryLog.WriteLine(label + " skip non-chart window");
                    return;
                }

                try
                {
                    if (detailed)
                        Nt8BridgeDiscoveryLog.WriteLine(label + " scanning chart window on dispatcher=" + Nt8BridgeDiscoveryLog.SafeText(window.Dispatcher));
                    // The visited set uses reference identity so that objects with value-style
                    // Equals are not merged, and so the walk never runs their overrides. It is
                    // fresh per window, so a shared object can be seen again from another window.
                    HashSet<object> visited = new HashSet<object>(ReferenceComparer.Instance);
                    ScanChartWindow(window, names, visited, detailed);
                }
                catch (Exception ex)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(label + " scan exception: " + ex.GetType().FullName + ": " + ex.Message);
                }
            }

            /// <summary>
            /// Offers the window title as text first, then walks the window and its Content.
            /// Content is usually already reached through the "Content" probe, in which case the
            /// visited set makes the second call return at once.
            /// </summary>
            private static void ScanChartWindow(Window window, HashSet<string> names, HashSet<object> visited, bool detailed)
            {
                if (window == null)
                    return;

                AddInstrumentTextCandidate(SafeWindowTitle(window), names, detailed);

                object content = null;
                try { content = window.Content; }
                catch { }

                VisitObject(window, names, visited, 0, detailed);
                if (content != null)
                    VisitObject(content, names, visited, 0, detailed);
            }

            /// <summary>
            /// A window is scanned when its type name, title or content type name contains "Chart"
            /// in any case. A title read that throws counts as an empty string.
            /// </summary>
            private static bool ShouldScanWindow(Window window)
            {
                if (window == null)
                    return false;

                string windowType = Nt8BridgeDiscoveryLog.SafeType(window);
                string title = SafeWindowTitle(window);
                string content = "";
                try { content = Nt8BridgeDiscoveryLog.SafeType(window.Content); } catch { }

                return IsChartTypeOrTitle(windowType) || IsChartTypeOrTitle(title) || IsChartTypeOrTitle(content);
            }

            private static bool IsChartTypeOrTitle(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return false;
                return text.IndexOf("NinjaTrader.Gui.Chart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       text.IndexOf("Chart", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            private static string SafeWindowTitle(Window window)
            {
                if (window == null)
                    return string.Empty;
                try { return window.Title ?? string.Empty; }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Diagnostic line only; it is used in detailed scans and changes nothing in the
            /// result.
            /// </summary>
            private static void LogWindow(string prefix, Window window)
            {
                if (window == null)
                {
                    Nt8BridgeDiscoveryLog.WriteLine(prefix + " window=<null>");
                    return;
                }

                string title = string.Empty;
                try { title = window.Title ?? string.Empty; } catch { title = "<title failed>"; }

                string content = "<null>";
                try { content = Nt8BridgeDiscoveryLog.SafeType(window.Content); } catch { }

                Nt8BridgeDiscoveryLog.WriteLine(prefix +
                    " type=" + Nt8BridgeDiscoveryLog.SafeType(window) +
                    " title=\"" + title + "\"" +
                    " contentType=" + content +
                    " loaded=" + window.IsLoaded.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Core of the walk. The order is: instrument check on the object itself, probe
            /// properties, visual then logical children, and finally, for chart-like objects only,
            /// their own items. Strings are not walked, since their text is handled by VisitChild.
            /// </summary>
            private static void VisitObject(object value, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
            {
                if (value == null || depth > MaxDepth)
                    return;

                if (value is string)
                    return;

                // Marked before any recursion, so cycles through Parent, Content or DataContext
                // style references stop here.
                if (visited.Contains(value))
                    return;
                visited.Add(value);

                AddInstrumentObject(value, names, detailed);

                bool chartLike = LooksLikeChartObject(value);
                if (detailed && chartLike)
                    Nt8BridgeDiscoveryLog.WriteLine("Chart-like object depth=" + depth.ToString(CultureInfo.InvariantCulture) + " type=" + Nt8BridgeDiscoveryLog.SafeType(value));

                for (int i = 0; i < ProbeProperties.Length; i++)
                {
                    object child = ReadProperty(value, ProbeProperties[i]);
                    if (child == null)
                        continue;

                    // These three properties may hold an instrument object or its name directly,
                    // so they are checked for a name even if the child walk below would skip them.
                    if (string.Equals(ProbeProperties[i], "Instrument", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ProbeProperties[i], "SelectedInstrument", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ProbeProperties[i], "MasterInstrument", StringComparison.OrdinalIgnoreCase))
                    {
                        AddInstrumentObject(child, names, detailed);
                    }

                    VisitChild(child, names, visited, depth + 1, chartLike, detailed);
                }

                // Visual and logical trees often differ, so both are walked; objects shared by the
                // two are visited once thanks to the visited set.
                DependencyObject dependency = value as DependencyObject;
                if (dependency != null)
                {
                    VisitVisualChildren(dependency, names, visited, depth + 1, detailed);
                    VisitLogicalChildren(dependency, names, visited, depth + 1, detailed);
                }

                if (chartLike)
                    VisitEnumerable(value, names, visited, depth + 1, detailed);
            }

            /// <summary>
            /// Gatekeeper for values read from probe properties. Text and collections are only
            /// trusted under a chart-like parent, while objects are followed only when chart-,
            /// bars- or instrument-like or a DependencyObject.
            /// </summary>
            private static void VisitChild(object value, HashSet<string> names, HashSet<object> visited, int depth, bool parentChartLike, bool detailed)
            {
                if (value == null || depth > MaxDepth)
                    return;

                string text = value as string;
                if (text != null)
                {
                    // Loose strings under chart objects, such as a Title or Header, may contain an
                    // instrument, for example "MNQ 12-34".
                    if (parentChartLike)
                        AddInstrumentTextCandidate(text, names, detailed);
                    return;
                }

                if (parentChartLike && value is System.Collections.IEnumerable)
                {
                    VisitEnumerable(value, names, visited, depth, detailed);
                    return;
                }

                // Avoid walking the whole NT8 object graph. Property roots and visual/logical children are enough,
                // and this keeps the scan cheap while still letting us parse instrument text.
                if (parentChartLike || LooksLikeChartObject(value) || LooksLikeBarsObject(value) || LooksLikeInstrumentObject(value))
                {
                    VisitObject(value, names, visited, depth, detailed);
                    return;
                }

                DependencyObject dependency = value as DependencyObject;
                if (dependency != null)
                {
                    VisitObject(value, names, visited, depth, detailed);
                }
            }

            /// <summary>
            /// Reads each visual child by index. A failing count ends this level, and a failing
            /// child is skipped.
            /// </summary>
            private static void VisitVisualChildren(DependencyObject parent, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
            {
                if (depth > MaxDepth)
                    return;

                int count = 0;
                try { count = VisualTreeHelper.GetChildrenCount(parent); }
                catch { return; }

                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = null;
                    try { child = VisualTreeHelper.GetChild(parent, i); }
                    catch { child = null; }

                    if (child != null)
                        VisitObject(child, names, visited, depth, detailed);
                }
            }

            /// <summary>
            /// LogicalTreeHelper.GetChildren failing yields no children. An exception thrown while
            /// iterating is not caught here; it reaches the scan catch in
            /// DiscoverFromWindowOnOwnerThread and ends that window's scan.
            /// </summary>
            private static void VisitLogicalChildren(DependencyObject parent, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
            {
                if (depth > MaxDepth)
                    return;

                System.Collections.IEnumerable children = null;
                try { children = LogicalTreeHelper.GetChildren(parent); }
                catch { children = null; }

                if (children == null)
                    return;

                int i = 0;
                foreach (object child in children)
                {
                    if (++i > MaxEnumerableItems)
                        break;
                    VisitObject(child, names, visited, depth, detailed);
                }
            }

            /// <summary>
            /// Strings are excluded because they enumerate as characters. Any exception during
            /// enumeration, such as a collection changing, ends this loop quietly and keeps what
            /// was already visited.
            /// </summary>
            private static void VisitEnumerable(object value, HashSet<string> names, HashSet<object> visited, int depth, bool detailed)
            {
                if (value == null || depth > MaxDepth || value is string)
                    return;

                System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
                if (enumerable == null)
                    return;

                int i = 0;
                try
                {
                    foreach (object item in enumerable)
                    {
                        if (++i > MaxEnumerableItems)
                            break;
                        VisitObject(item, names, visited, depth, detailed);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// For instrument-like objects, gathers the name properties plus ToString as candidates
            /// and keeps the single best one. Other non-string objects are ignored here.
            /// </summary>
            private static void AddInstrumentObject(object value, HashSet<string> names, bool detailed)
            {
                if (value == null)
                    return;

                string text = value as string;
                if (text != null)
                {
                    AddInstrumentTextCandidate(text, names, detailed);
                    return;
                }

                if (!LooksLikeInstrumentObject(value))
                    return;

                List<string> candidates = new List<string>();
                for (int i = 0; i < InstrumentNameProperties.Length; i++)
                {
                    object child = ReadProperty(value, InstrumentNameProperties[i]);
                    string childText = child as string;
                    if (!string.IsNullOrWhiteSpace(childText))
                        candidates.Add(childText.Trim());
                }

                try
                {
                    string toText = value.ToString();
                    if (!string.IsNullOrWhiteSpace(toText))
                        candidates.Add(toText.Trim());
                }
                catch { }

                // BestInstrumentName returns null when no candidate is usable; AddInstrumentName
                // then rejects it and logs the candidate list when detailed.
                string best = BestInstrumentName(candidates);
                AddInstrumentName(best, names, detailed, "instrument-object:" + Nt8BridgeDiscoveryLog.SafeType(value) + " candidates=" + string.Join(" | ", candidates.ToArray()));
            }

            /// <summary>
            /// Scores each usable candidate: +100 for an expiry, +10 for a space, +8 for a dash,
            /// plus its length capped at 20. Example: "MNQ 12-34" scores 100+10+8+9 = 127 and beats
            /// "MNQ" at 3. A later candidate wins only with a strictly higher score.
            /// </summary>
            private static string BestInstrumentName(List<string> candidates)
            {
                string best = null;
                int bestScore = -1;
                for (int i = 0; i < candidates.Count; i++)
                {
                    string clean = CleanInstrumentName(candidates[i]);
                    if (!IsUsableInstrumentName(clean))
                        continue;

                    int score = 0;
                    if (HasContractExpiry(clean)) score += 100;
                    if (clean.IndexOf(' ') >= 0) score += 10;
                    if (clean.IndexOf('-') >= 0) score += 8;
                    score += Math.Min(clean.Length, 20);

                    if (score > bestScore)
                    {
                        best = clean;
                        bestScore = score;
                    }
                }
                return best;
            }

            /// <summary>
            /// Free text is accepted in two ways. Text containing an expiry is narrowed to the
            /// contract part, so "Chart - MNQ 12-34" gives "MNQ 12-34". Otherwise the whole text
            /// must look like a short root symbol.
            /// </summary>
            private static void AddInstrumentTextCandidate(string text, HashSet<string> names, bool detailed)
            {
                string clean = CleanInstrumentName(text);
                if (string.IsNullOrWhiteSpace(clean))
                    return;

                if (HasContractExpiry(clean))
                {
                    AddInstrumentName(ExtractContractName(clean), names, detailed, "text-expiry:" + clean);
                    return;
                }

                if (IsLikelyRootInstrument(clean))
                {
                    AddInstrumentName(clean, names, detailed, "text-root:" + clean);
                }
            }

            /// <summary>
            /// Tries three formats in order and rebuilds each match in a fixed form. "MNQ 12 34"
            /// becomes "MNQ 12-34", "mnq mar 34" becomes "mnq MAR34" (the root keeps its case), and
            /// "NQH5" becomes "NQ H5". With no match the cleaned text is returned unchanged.
            /// </summary>
            private static string ExtractContractName(string text)
            {
                string cleaned = CleanInstrumentName(text);
                System.Text.RegularExpressions.Match m;

                m = System.Text.RegularExpressions.Regex.Match(cleaned, @"\b([A-Z0-9]{1,8})\s+(\d{1,2}[-/ ]\d{2,4})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                    return CleanInstrumentName(m.Groups[1].Value + " " + m.Groups[2].Value.Replace(' ', '-'));

                m = System.Text.RegularExpressions.Regex.Match(cleaned, @"\b([A-Z0-9]{1,8})\s+(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|SEPT|OCT|NOV|DEC)\s*(\d{2,4})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                    return CleanInstrumentName(m.Groups[1].Value + " " + m.Groups[2].Value.ToUpperInvariant() + m.Groups[3].Value);

                m = System.Text.RegularExpressions.Regex.Match(cleaned, @"\b([A-Z0-9]{1,8})\s*([FGHJKMNQUVXZ])\s*(\d{1,4})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                    return CleanInstrumentName(m.Groups[1].Value + " " + m.Groups[2].Value.ToUpperInvariant() + m.Groups[3].Value);

                return cleaned;
            }

            /// <summary>
            /// Drops a bare root when a dated contract for it was also found. Example: {"MNQ", "MNQ
            /// 12-34", "ES"} gives "ES" and "MNQ 12-34". The returned order is not sorted; the
            /// caller sorts.
            /// </summary>
            private static List<string> RemoveRootOnlyDuplicates(HashSet<string> names)
            {
                List<string> withDate = new List<string>();
                List<string> rootOnly = new List<string>();
                foreach (string name in names)
                {
                    if (HasContractExpiry(name)) withDate.Add(name);
                    else rootOnly.Add(name);
                }

                for (int i = rootOnly.Count - 1; i >= 0; i--)
                {
                    string root = rootOnly[i];
                    for (int j = 0; j < withDate.Count; j++)
                    {
                        if (SameRoot(root, withDate[j]))
                        {
                            rootOnly.RemoveAt(i);
                            break;
                        }
                    }
                }

                rootOnly.AddRange(withDate);
                return rootOnly;
            }

            /// <summary>
            /// Case-insensitive prefix test that requires a space right after the root. "MNQ"
            /// matches "MNQ 12-34", but a contract written without a space, such as "MNQH5", does
            /// not remove the root.
            /// </summary>
            private static bool SameRoot(string root, string contract)
            {
                root = CleanInstrumentName(root).ToUpperInvariant();
                contract = CleanInstrumentName(contract).ToUpperInvariant();
                return !string.IsNullOrWhiteSpace(root) && contract.StartsWith(root + " ", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Up to 12 characters, each a letter, digit, dash or underscore. Any word that short
            /// with no spaces passes, not only real symbols.
            /// </summary>
            private static bool IsLikelyRootInstrument(string text)
            {
                if (string.IsNullOrWhiteSpace(text) || text.Length > 12)
                    return false;

                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_')
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Single gate into the result set: cleans the text, rejects unusable names, and in
            /// detailed mode logs whether the name was new or a case-insensitive duplicate.
            /// </summary>
            private static void AddInstrumentName(string text, HashSet<string> names, bool detailed, string source)
            {
                string clean = CleanInstrumentName(text);
                if (!IsUsableInstrumentName(clean))
                {
                    if (detailed && !string.IsNullOrWhiteSpace(text))
                        Nt8BridgeDiscoveryLog.WriteLine("Rejected candidate from " + source + ": " + text);
                    return;
                }

                bool added = names.Add(clean);
                if (detailed)
                    Nt8BridgeDiscoveryLog.WriteLine((added ? "Accepted" : "Duplicate") + " candidate from " + source + ": " + clean);
            }

            /// <summary>
            /// Trims and collapses runs of spaces into one, repeating until no double space
            /// remains; null becomes an empty string. Tabs and other whitespace inside the text are
            /// left as they are.
            /// </summary>
            private static string CleanInstrumentName(string text)
            {
                text = (text ?? string.Empty).Trim();
                while (text.IndexOf("  ", StringComparison.Ordinal) >= 0)
                    text = text.Replace("  ", " ");
                return text;
            }

            /// <summary>
            /// Rejects blank text, text over 64 characters, dotted text with no space (for example
            /// "NinjaTrader.Cbi.Instrument", which is what ToString returns when not overridden),
            /// and text with control characters. At least one letter or digit is required.
            /// </summary>
            private static bool IsUsableInstrumentName(string text)
            {
                if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
                    return false;
                if (text.IndexOf('.') >= 0 && text.IndexOf(' ') < 0)
                    return false;

                bool hasLetterDigit = false;
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (char.IsLetterOrDigit(ch)) hasLetterDigit = true;
                    if (char.IsControl(ch)) return false;
                }
                return hasLetterDigit;
            }

            /// <summary>
            /// Upper-cases first so the patterns need no IgnoreCase. Accepted forms are a number
            /// pair with "-" or "/", a three- or four-letter month name followed by 2-4 digits, or
            /// a single month letter from FGHJKMNQUVXZ followed by 1-4 digits. The last form also
            /// matches text like "NQ1", read as "N", "Q", "1".
            /// </summary>
            private static bool HasContractExpiry(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return false;

                string upper = text.ToUpperInvariant();
                if (System.Text.RegularExpressions.Regex.IsMatch(upper, @"\b[A-Z0-9]{1,8}\s+\d{1,2}[-/]\d{2,4}\b"))
                    return true;

                if (System.Text.RegularExpressions.Regex.IsMatch(upper, @"\b[A-Z0-9]{1,8}\s+(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|SEPT|OCT|NOV|DEC)\s*\d{2,4}\b"))
                    return true;

                if (System.Text.RegularExpressions.Regex.IsMatch(upper, @"\b[A-Z0-9]{1,8}\s*[FGHJKMNQUVXZ]\s*\d{1,4}\b"))
                    return true;

                return false;
            }

            /// <summary>
            /// Type-name heuristic deciding whether an object's collections and loose strings are
            /// searched; the short type name "Chart" also counts.
            /// </summary>
            private static bool LooksLikeChartObject(object value)
            {
                if (value == null)
                    return false;

                string full = value.GetType().FullName ?? string.Empty;
                return full.IndexOf("NinjaTrader.Gui.Chart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.IndexOf("ChartControl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.IndexOf("ChartBars", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.IndexOf("ChartTab", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.IndexOf("ChartWindow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       value.GetType().Name.Equals("Chart", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Any full type name containing "Bars" qualifies, so the walk follows bars objects
            /// even when the parent is not chart-like.
            /// </summary>
            private static bool LooksLikeBarsObject(object value)
            {
                if (value == null)
                    return false;

                string full = value.GetType().FullName ?? string.Empty;
                return full.IndexOf("ChartBars", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.IndexOf("Bars", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.IndexOf("BarsSeries", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Instrument selector types are excluded first, so the substring and suffix tests
            /// below cannot treat them as instruments.
            /// </summary>
            private static bool LooksLikeInstrumentObject(object value)
            {
                if (value == null)
                    return false;

                string full = value.GetType().FullName ?? string.Empty;
                if (full.IndexOf("InstrumentSelector", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;

                return full.IndexOf("NinjaTrader.Cbi.Instrument", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       full.EndsWith(".Instrument", StringComparison.OrdinalIgnoreCase) ||
                       value.GetType().Name.Equals("Instrument", StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsMonthCode(char c)
            {
                return c == 'F' || c == 'G' || c == 'H' || c == 'J' || c == 'K' || c == 'M' ||
                       c == 'N' || c == 'Q' || c == 'U' || c == 'V' || c == 'X' || c == 'Z';
            }

            /// <summary>
            /// Returns null for a null target, a missing property, an indexer, or any exception.
            /// That covers a throwing getter and the ambiguous match GetProperty raises when a
            /// derived type hides a property with the same name.
            /// </summary>
            private static object ReadProperty(object target, string name)
            {
                if (target == null || string.IsNullOrEmpty(name))
                    return null;

                try
                {
                    PropertyInfo property = target.GetType().GetProperty(name, Flags);
                    if (property == null || property.GetIndexParameters().Length != 0)
                        return null;
                    return property.GetValue(target, null);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Identity comparer for the visited set. RuntimeHelpers.GetHashCode returns the
            /// identity hash even when a type overrides GetHashCode.
            /// </summary>
            private sealed class ReferenceComparer : IEqualityComparer<object>
            {
                internal static readonly ReferenceComparer Instance = new ReferenceComparer();
                /// <summary>
                /// new hides the static object.Equals(object, object) with the same signature; this
                /// instance method still implements IEqualityComparer&lt;object&gt;.Equals.
                /// </summary>
                public new bool Equals(object x, object y)
                {
                    return ReferenceEquals(x, y);
                }

                public int GetHashCode(object obj)
                {
                    return RuntimeHelpers.GetHashCode(obj);
                }
            }
        }
    }
}
