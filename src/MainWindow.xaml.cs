/*
 * Drives a ConverterService from a WPF window in two ways: a watch mode started and stopped from
 * buttons or the tray menu, and a one-off batch conversion of .lcd files dropped onto a panel. A
 * Windows Forms NotifyIcon keeps the app reachable while the window is hidden. Its icon is built
 * from an embedded icon copied to a temp file. Closing or minimizing only hides the window, and
 * the tray's quit item is the exit path that stops the service and releases the icon.
 * UpdateUiState rebuilds every control's enabled state from _isConvertingDrop and the service's
 * IsRunning, so it must be called after either changes. Drop runs are cancelled through a shared
 * CancellationTokenSource, and their progress reports arrive through Progress<T> on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Icon = System.Drawing.Icon;
using Image = System.Windows.Controls.Image;

namespace LcdTrayConverter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null before InitTrayIcon and after QuitApp disposes it, which is why callers use ?. or a
        /// null check.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _tray;
        /// <summary>
        /// Built once in the constructor with Log as its message sink; Log marshals to the UI
        /// thread, so the service can call it from any thread.
        /// </summary>
        private readonly ConverterService _service;

        /// <summary>
        /// Original drop-panel brushes, captured on the first highlighted DragEnter and never
        /// overwritten afterwards, so later highlights cannot replace them with the highlight
        /// brushes.
        /// </summary>
        private Brush? _dropBorderBrushBackup;
        private Brush? _dropBackgroundBackup;
        private Icon? _trayIcon;
        /// <summary>
        /// Temp .ico the tray icon is loaded from; QuitApp deletes it on exit.
        /// </summary>
        private string? _trayIcoTempPath;

        /// <summary>
        /// Cancellation source for the current drop run; null while no run is active and replaced
        /// for each run.
        /// </summary>
        private CancellationTokenSource? _dropCts;
        /// <summary>
        /// True while a drop conversion is awaited; it blocks new drops and, through UpdateUiState,
        /// disables the watch buttons and path inputs.
        /// </summary>
        private bool _isConvertingDrop;
        /// <summary>
        /// Dependency property so it can be bound; set when a drop is cancelled so progress
        /// callbacks stop overwriting the stopped text, and cleared when a run starts or ends.
        /// </summary>
        public static readonly DependencyProperty IsCanceledProperty =
            DependencyProperty.Register(
                nameof(IsCanceled),
                typeof(bool),
                typeof(MainWindow),
                new PropertyMetadata(false));

        public bool IsCanceled
        {
            get => (bool)GetValue(IsCanceledProperty);
            set => SetValue(IsCanceledProperty, value);
        }

        /// <summary>
        /// Worker count for drop runs, shown in TxtParallelAuto and recomputed on each drop.
        /// </summary>
        private int _autoParallel = 1;

        public MainWindow()
        {
            // Order matters here. Controls exist only after InitializeComponent, and UpdateUiState
            // reads _service, so the service must be built before it. InitTrayIcon throws if the
            // icon resource is missing, which fails construction.
            InitializeComponent();
            DataContext = this;

            // Default folders; BtnStart_Click creates them if they are absent.
            TxtInput.Text = @"C:\Lcd\Input";
            TxtOutput.Text = @"C:\Lcd\Output";

            _service = new ConverterService(Log);

            InitTrayIcon();

            _autoParallel = CalcAutoParallel();
            TxtParallelAuto.Text = _autoParallel.ToString();

            UpdateUiState();
        }

        /// <summary>
        /// Leaves two cores free and clamps the result to 1..16: 8 cores give 6, 2 cores give 0 and
        /// so 1, and 32 cores give 30 and so 16.
        /// </summary>
        private static int CalcAutoParallel()
        {
            int n = Environment.ProcessorCount - 2;
            if (n < 1) n = 1;
            if (n > 16) n = 16;
            return n;
        }

        private void InitTrayIcon()
        {
            var iconPackUri = new Uri("pack://application:,,,/lcd.ico", UriKind.Absolute);
            var resStream = System.Windows.Application.GetResourceStream(iconPackUri);
            // GetResourceStream returns null when the resource is not in the application, which
            // aborts window construction with the exception below.
            if (resStream == null)
            {
                throw new FileNotFoundException("埋め込みアイコンが見つかりません: lcd.ico");
            }

            // The icon is written to a fixed temp file name, overwritten on each start by
            // FileMode.Create, and then loaded from there into a System.Drawing.Icon.
            _trayIcoTempPath = Path.Combine(Path.GetTempPath(), "LcdTrayConverter_tray.ico");
            using (var fs = new FileStream(_trayIcoTempPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                resStream.Stream.CopyTo(fs);
            }

            _trayIcon = new Icon(_trayIcoTempPath);

            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = _trayIcon,
                Text = ".lcd Auto Converter",
                Visible = true
            };

            // Double-click and the first menu item both bring the window back from hidden.
            _tray.DoubleClick += (_, __) => RestoreFromTray();

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("開く", null, (_, __) => RestoreFromTray());
            // Start and stop reuse the button handlers but only fire when the matching button is
            // enabled, so they do nothing during a drop run or when the watch state doesn't allow
            // them.
            menu.Items.Add("開始", null, (_, __) => { if (BtnStart.IsEnabled) BtnStart_Click(null, null); });
            menu.Items.Add("停止", null, (_, __) => { if (BtnStop.IsEnabled) BtnStop_Click(null, null); });
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // The only way out of the app, since Window_Closing cancels every close.
            menu.Items.Add("終了", null, (_, __) => QuitApp());
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
        }

        private void Log(string msg)
        {
            // Invoke runs the append on the UI thread and blocks the calling thread until it has
            // finished.
            Dispatcher.Invoke(() =>
            {
                TxtLog.AppendText($"{DateTime.Now:HH:mm:ss} {msg}\r\n");
                TxtLog.ScrollToEnd();
                if (_tray != null)
                {
                    // The tray tooltip shows the latest message cut to its first 60 characters, so
                    // a 75-character message shows 60.
                    _tray.Text = msg.Length > 60 ? msg.Substring(0, 60) : msg;
                }
            });
        }

        private void UpdateUiState()
        {
            bool running = _service.IsRunning;
            bool dropBusy = _isConvertingDrop;

            // A drop run disables everything except its cancel button; otherwise Start and Stop
            // alternate with the watch state.
            BtnStart.IsEnabled = !dropBusy && !running;
            BtnStop.IsEnabled = !dropBusy && running;
            BtnCancelDrop.IsEnabled = dropBusy;

            DropPanel.IsEnabled = !dropBusy;
            DropPanel.AllowDrop = !dropBusy;

            BtnBrowseInput.IsEnabled = !dropBusy;
            BtnBrowseOutput.IsEnabled = !dropBusy;
            ChkSortByNm.IsEnabled = !dropBusy;

            TxtInput.IsEnabled = !dropBusy;
            TxtOutput.IsEnabled = !dropBusy;
        }

        /// <summary>
        /// Swaps the drop panel between its idle and progress views; leaving progress also resets
        /// the bar and texts so the next run starts from zero.
        /// </summary>
        private void SetDropProgressUi(bool running)
        {
            DropNormalPanel.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            DropProgressPanel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

            if (!running)
            {
                PbDrop.IsIndeterminate = false;
                PbDrop.Value = 0;
                PbDrop.Maximum = 100;

                TxtDropProgressTitle.Text = ".lcd をここにドラッグ＆ドロップ（同じフォルダーに .txt を保存）";
                TxtDropProgressDetail.Text = "";
            }
        }

        private void UpdateDropProgress(int done, int total, TimeSpan elapsed, TimeSpan eta, int success, int fail)
        {
            // A total below 1 becomes 1 so Maximum stays positive; Value is clamped, so done=12
            // with total=10 shows a full bar.
            if (total <= 0) total = 1;

            PbDrop.Maximum = total;
            PbDrop.Value = Math.Min(done, total);

            TxtDropProgressTitle.Text = $"変換中...（成功 {success} / 失敗 {fail}）";
            TxtDropProgressDetail.Text = $"{done}/{total}  経過 {FormatTimeSpan(elapsed)}  残り推定 {FormatTimeSpan(eta)}";
        }

        /// <summary>
        /// Setting IsCanceled stops the progress callback from redrawing the bar, and the
        /// indeterminate bar shows until the service returns.
        /// </summary>
        private void SetDropStoppedVisual(string reasonText)
        {
            IsCanceled = true;
            PbDrop.IsIndeterminate = true;
            TxtDropProgressTitle.Text = reasonText;
            TxtDropProgressDetail.Text = "停止中（キャンセル処理を待っています）";
        }

        private static string FormatTimeSpan(TimeSpan ts)
        {
            // Hours appear only from one hour on: 3725 s gives 1:02:05 and 125 s gives 2:05.
            // TotalHours keeps counting past a day, so 25 h shows as 25:00:00.
            if (ts.TotalHours >= 1.0)
                return $"{(int)ts.TotalHours:0}:{ts.Minutes:00}:{ts.Seconds:00}";
            return $"{ts.Minutes:0}:{ts.Seconds:00}";
        }

        private void BtnBrowseInput_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog();
            // When the typed folder doesn't exist, an empty SelectedPath lets the dialog choose
            // its own starting folder.
            dlg.SelectedPath = Directory.Exists(TxtInput.Text) ? TxtInput.Text : "";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TxtInput.Text = dlg.SelectedPath;
        }

        private void BtnBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = Directory.Exists(TxtOutput.Text) ? TxtOutput.Text : "";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TxtOutput.Text = dlg.SelectedPath;
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Missing folders are created rather than rejected; any failure, from here or from
                // the service, ends in the error box and leaves the button state unchanged.
                Directory.CreateDirectory(TxtInput.Text);
                Directory.CreateDirectory(TxtOutput.Text);

                bool sortByNm = ChkSortByNm.IsChecked == true;
                await _service.StartAsync(TxtInput.Text, TxtOutput.Text, sortByNm);

                Log("[START] 監視開始");
                _tray?.ShowBalloonTip(3000, "LCD Converter", "監視を開始しました。",
                    System.Windows.Forms.ToolTipIcon.Info);

                UpdateUiState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "開始エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are updated only after the service has finished stopping.
            await _service.StopAsync();
            Log("[STOP] 監視停止]");
            _tray?.ShowBalloonTip(2000, "LCD Converter", "監視を停止しました。",
                System.Windows.Forms.ToolTipIcon.Info);
            UpdateUiState();
        }

        private void BtnCancelDrop_Click(object sender, RoutedEventArgs e)
        {
            // The visual update comes first, so the stop shows even if the source is already
            // cancelled or gone; Cancel itself is sent only once per run.
            SetDropStoppedVisual("停止中...（キャンセル要求送信済み）");

            if (_dropCts != null && !_dropCts.IsCancellationRequested)
            {
                _dropCts.Cancel();
                Log("[CANCEL] キャンセル要求を送信しました。");
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing hides the window to the tray instead of leaving a taskbar entry.
            if (WindowState == WindowState.Minimized)
                HideToTray();
        }

        private void HideToTray()
        {
            ShowInTaskbar = false;
            Hide();
            _tray?.ShowBalloonTip(1500, "LCD Converter", "トレイに常駐しています。",
                System.Windows.Forms.ToolTipIcon.None);
        }

        private void RestoreFromTray()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing never ends the app; the window is hidden instead, and QuitApp is the way
            // out.
            e.Cancel = true;
            HideToTray();
        }

        private async void QuitApp()
        {
            // Any exception from Cancel is ignored so shutdown continues; the watch service is
            // then awaited before the tray, icon and temp file are released.
            try { _dropCts?.Cancel(); } catch { }

            await _service.StopAsync();

            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }

            if (_trayIcon != null)
            {
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            if (!string.IsNullOrWhiteSpace(_trayIcoTempPath))
            {
                try { File.Delete(_trayIcoTempPath); } catch { }
                _trayIcoTempPath = null;
            }

            System.Windows.Application.Current.Shutdown();
        }

        private void DropPanel_DragEnter(object sender, DragEventArgs e)
        {
            // The drag is refused while a run is busy or when the data is not a file list.
            if (_isConvertingDrop)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Only the extension is checked; a single .lcd path among others is enough to accept
            // the drag as Copy and highlight the panel.
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            bool hasLcd = false;
            foreach (var f in files)
            {
                if (f.EndsWith(".lcd", StringComparison.OrdinalIgnoreCase))
                {
                    hasLcd = true;
                    break;
                }
            }

            e.Effects = hasLcd ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;

            if (hasLcd)
            {
                if (_dropBorderBrushBackup == null) _dropBorderBrushBackup = DropPanel.BorderBrush;
                if (_dropBackgroundBackup == null) _dropBackgroundBackup = DropPanel.Background;

                DropPanel.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                DropPanel.Background = new SolidColorBrush(Color.FromArgb(34, 30, 144, 255));
            }
        }

        private void DropPanel_DragLeave(object sender, DragEventArgs e)
        {
            RestoreDropPanelVisual();
        }

        private async void DropPanel_Drop(object sender, DragEventArgs e)
        {
            // The highlight is cleared first, so even a refused drop leaves the panel in its
            // normal look.
            RestoreDropPanelVisual();

            if (_isConvertingDrop)
                return;

            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                return;

            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;

            // Non-.lcd paths are dropped silently; if none remain, the drop only writes a log
            // line.
            var lcdPaths = new List<string>();
            foreach (var path in paths)
            {
                if (path.EndsWith(".lcd", StringComparison.OrdinalIgnoreCase))
                    lcdPaths.Add(path);
            }

            if (lcdPaths.Count == 0)
            {
                Log("[DROP] .lcd が見つかりませんでした");
                return;
            }

            // Cleared before the run so the first progress reports are drawn.
            IsCanceled = false;

            bool sortByNm = ChkSortByNm.IsChecked == true;
            _autoParallel = CalcAutoParallel();
            TxtParallelAuto.Text = _autoParallel.ToString();

            _isConvertingDrop = true;
            UpdateUiState();
            SetDropProgressUi(running: true);

            // A source left from an earlier run is disposed before the new one is made.
            _dropCts?.Dispose();
            _dropCts = new CancellationTokenSource();

            int total = lcdPaths.Count;
            int success = 0, fail = 0;
            var sw = Stopwatch.StartNew();

            PbDrop.IsIndeterminate = false;
            UpdateDropProgress(0, total, TimeSpan.Zero, TimeSpan.Zero, 0, 0);

            Log($"[DROP] 変換開始：{total} 件 / 並列={_autoParallel}{(sortByNm ? " (sorted)" : "")}");

            // Progress<T> created here on the UI thread posts each report back to it, so success
            // and fail are only changed there. Reports whose Stage is "done" or begins with "err"
            // are counted; all other stages return early.
            var progress = new Progress<ConvertProgress>(p =>
            {
                bool isError = p.Stage.StartsWith("err", StringComparison.OrdinalIgnoreCase);
                if (p.Stage == "done") success++;
                else if (isError) fail++;
                else return;

                int done = p.Done;
                var elapsed = sw.Elapsed;
                // Math.Max keeps the division defined at done=0. The ETA is average seconds per
                // finished file times the files left: 30 s after 10 of 40 gives 3 s each, so 90 s
                // remain.
                double secPer = elapsed.TotalSeconds / Math.Max(1, done);
                double remaining = secPer * (p.Total - done);
                var eta = TimeSpan.FromSeconds(Math.Max(0, remaining));

                // After a cancel the bar keeps its stopped text, while the counters and log lines
                // still advance.
                if (!IsCanceled)
                {
                    UpdateDropProgress(done, p.Total, elapsed, eta, success, fail);
                }

                // Logs every tenth file, the last one and each error; with 25 files that is 10, 20
                // and 25 plus any errors.
                if (done % 10 == 0 || done == p.Total || isError)
                    Log($"[DROP] {done}/{p.Total} {p.Stage} : {p.FileName}");
            });

            try
            {
                var summary = await _service.ConvertManyToSameFolderAsync(
                    lcdPaths,
                    sortByNm,
                    _autoParallel,
                    progress,
                    _dropCts.Token
                );

                // A cancelled summary keeps the stopped visual from the cancel button; only an
                // uncancelled run shows the completion text, using the service's totals rather
                // than the local counters.
                if (!summary.Canceled)
                {
                    PbDrop.IsIndeterminate = false;
                    UpdateDropProgress(
                        done: summary.Success + summary.Fail,
                        total: summary.Total,
                        elapsed: summary.Elapsed,
                        eta: TimeSpan.Zero,
                        success: summary.Success,
                        fail: summary.Fail
                    );

                    TxtDropProgressTitle.Text = "完了";
                    TxtDropProgressDetail.Text =
                        $"成功 {summary.Success} / 失敗 {summary.Fail}  経過 {FormatTimeSpan(summary.Elapsed)}";
                }

                Log($"[DROP] サマリ：total={summary.Total}, success={summary.Success}, fail={summary.Fail}, canceled={(summary.Canceled ? "yes" : "no")}, elapsed={FormatTimeSpan(summary.Elapsed)}");

                _tray?.ShowBalloonTip(
                    2000,
                    "LCD Converter",
                    $"完了: success={summary.Success}, fail={summary.Fail}{(summary.Canceled ? " (canceled)" : "")}",
                    System.Windows.Forms.ToolTipIcon.Info
                );
            }
            catch (OperationCanceledException)
            {
                // The summary here comes from the local counters, which hold only the reports the
                // UI thread had processed before the exception.
                sw.Stop();
                Log("[DROP] キャンセルされました。");

                var summary = new ConvertSummary(
                    total,
                    success,
                    fail,
                    canceled: true,
                    elapsed: sw.Elapsed
                );

                // The stopped text is replaced at once by the idle panel two lines below, so only
                // the log keeps the result.
                SetDropStoppedVisual("停止中（キャンセル完了）");

                Log($"[DROP] サマリ：total={summary.Total}, success={summary.Success}, fail={summary.Fail}, canceled=yes, elapsed={FormatTimeSpan(summary.Elapsed)}");
                SetDropProgressUi(running: false);
            }
            catch (Exception ex)
            {
                // Other errors show a message and reset the panel; the finally block still
                // releases the run state.
                MessageBox.Show(this, ex.Message, "Drop変換エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                SetDropProgressUi(running: false);
            }
            finally
            {
                // Runs on every exit path, including errors, so the flags and cancel source always
                // return to the idle state and another drop can start; a finished run keeps its
                // counts on the panel until then.
                _isConvertingDrop = false;
                _dropCts?.Dispose();
                _dropCts = null;
                IsCanceled = false;
                UpdateUiState();
            }
        }

        private void RestoreDropPanelVisual()
        {
            // Brushes are restored only if backups were taken, so a DragLeave without an earlier
            // highlight changes nothing.
            if (_dropBorderBrushBackup != null)
                DropPanel.BorderBrush = _dropBorderBrushBackup;

            if (_dropBackgroundBackup != null)
                DropPanel.Background = _dropBackgroundBackup;
        }
    }
}
