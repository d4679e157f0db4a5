/*
 * Runs the main window of a local session recorder. On load it opens the SQLite store, settles
 * unfinished sessions and starts the game-event, heart-rate and controller sources against one
 * session id and one shared clock. Source events are moved onto the UI thread, where they update
 * live text and, only while _recording is true, are added to the in-memory SessionData and written
 * to the store. A session ends through the button or a MatchEnded event: controller samples are
 * aggregated, a summary is calculated, the stored row is finalized and the heart-rate timeline is
 * redrawn. BeginSessionAsync must run for a session before any of its appends or FinalizeAsync, in
 * live and demo runs alike.
 */
using System.IO;
using System.Linq;
using System.Windows;
using TiltTrace.Core;
using TiltTrace.Infrastructure;
using Wpf.Ui.Appearance;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace TiltTrace.App;

public partial class MainWindow
{
    /// <summary>
    /// Shared by the store and every source created here, and the single sink for the exceptions
    /// this window catches.
    /// </summary>
    private readonly LocalDiagnostics _log = new();
    private readonly AnalyticsEngine _analytics = new();
    private readonly ShareCardRenderer _share = new();

    /// <summary>
    /// Null until Window_Loaded builds it, so handlers that use `_store!` rely on startup having
    /// reached that step.
    /// </summary>
    private SqliteSessionStore? _store;
    private RocketLeagueTcpAdapter? _rocket;
    private CompanionUdpHeartRateSource? _heart;
    private TiltTraceBridgeHeartRateSource? _bridge;
    private XInputControllerSource? _controller;
    /// <summary>
    /// Stays null until a strap is chosen in ConnectBle_Click; restart and shutdown skip it while
    /// it is null.
    /// </summary>
    private BleHeartRateSource? _ble;
    private ApkDeliveryService? _apkServer;
    /// <summary>
    /// The session being shown and, while recording, being filled. It is replaced by each new
    /// session, by the demo and by reopening a saved session, and the timeline always draws from
    /// it.
    /// </summary>
    private SessionData _session = new();
    /// <summary>
    /// Gates every append. When false, events and samples still update the live text but are
    /// neither kept in memory nor stored.
    /// </summary>
    private bool _recording;
    private SessionSummary? _summary;
    /// <summary>
    /// Its token is handed to every source's StartAsync, and it is cancelled only when the window
    /// closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One clock is shared by all sources so their SessionElapsedSeconds values sit on one
    /// timeline. A fresh clock comes with each new session.
    /// </summary>
    private SessionClock _clock = new();
    /// <summary>
    /// Empty when no fixtures folder was found; DemoButton_Click checks this before loading.
    /// </summary>
    private string _fixtureRoot = "";

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _store = new SqliteSessionStore(_log);
            // The store is initialized and leftover sessions recovered before any source starts
            // producing data for it.
            await _store.InitializeAsync();
            await _store.RecoverIncompleteAsync();
            
            // A missing fixtures folder only disables the demo; it does not stop startup.
            _fixtureRoot = FindFixtureRoot() ?? "";
            
            _rocket = new RocketLeagueTcpAdapter(_log);
            _heart = new CompanionUdpHeartRateSource(_log);
            _bridge = new TiltTraceBridgeHeartRateSource(_log);
            _controller = new XInputControllerSource(_log);
            
            // Sources raise these events off the UI thread, so every control update goes through
            // the dispatcher. The companion, bridge and BLE sources all write HeartStatus, so
            // whichever reported last is shown.
            _rocket.StatusChanged += (_, s) => Dispatcher.Invoke(() => RocketStatus.Text = s.Message);
            _heart.StatusChanged += (_, s) => Dispatcher.Invoke(() => HeartStatus.Text = s.Message);
            // The phone badge switches to its connected colours only in the Streaming state, which
            // the bridge reports once a phone has paired. Every other state shows the waiting badge.
            _bridge.StatusChanged += (_, s) => Dispatcher.Invoke(() => { HeartStatus.Text = s.Message; if (s.State == ConnectionState.Streaming) { PhoneConnectionBadgeText.Text = "● Connected (" + (_bridge.ConnectedDevice ?? "Phone") + ")"; PhoneBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 56, 46)); PhoneConnectionBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 215, 209)); } else { PhoneConnectionBadgeText.Text = "Waiting for phone"; PhoneBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 49, 88)); PhoneConnectionBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 182, 218)); } });
            _controller.StatusChanged += (_, s) => Dispatcher.Invoke(() => ControllerStatus.Text = s.Message);
            _rocket.EventReceived += Rocket_EventReceived;
            // Both heart-rate sources feed the same handler, so their samples land in one list and
            // one store table.
            _heart.SampleReceived += Heart_SampleReceived;
            _bridge.SampleReceived += Heart_SampleReceived;
            _controller.SampleReceived += Controller_SampleReceived;
            
            // The sources start on the initial session's id even though nothing is recorded yet;
            // RestartSourcesForNewSessionAsync rebinds them when recording begins.
            await _rocket.StartAsync(_session.SessionId, _clock, _lifetime.Token);
            await _heart.StartAsync(_session.SessionId, _clock, _lifetime.Token);
            await _bridge.StartAsync(_session.SessionId, _clock, _lifetime.Token);
            await _controller.StartAsync(_session.SessionId, _clock, _lifetime.Token);

            // Start APK delivery server
            _apkServer = new ApkDeliveryService(_log);
            // The server is started before ShowBridgePairingInfo so the pairing code and host
            // address can be pushed to it straight away.
            _apkServer.Start();

            ShowBridgePairingInfo();
            FooterStatus.Text = "Local storage ready · inputs are monitored without uploading data";
            await RefreshRecentAsync();
        }
        catch (Exception ex)
        {
            // One catch covers every startup step, so after a failure the later steps do not run
            // and their fields stay null.
            FooterStatus.Text = "Startup completed with a recoverable error · see local diagnostics";
            await _log.WriteAsync("App", "Startup initialization failed.", ex);
        }
    }

    /// <summary>
    /// The button toggles between starting and ending according to _recording. It is disabled
    /// across the awaits so a second click cannot start two sessions.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        StartButton.IsEnabled = false;
        try
        {
            if (!_recording)
            {
                DemoButton.IsEnabled = false;
                // Sources restart before _recording is set, so nothing stamped with the previous
                // session id is added to the new session.
                await RestartSourcesForNewSessionAsync();
                _recording = true;
                await _store!.BeginSessionAsync(_session);
                StartButton.Content = "End session";
                SessionState.Text = "● RECORDING";
                SessionState.Foreground = FindResource("Coral") as System.Windows.Media.Brush;
                LiveHeadline.Text = "Capturing one synchronized session timeline";
                FooterStatus.Text = "Recording locally · device disconnects are handled safely";
            }
            else
            {
                // A manual end always stores Aborted, whatever the score is.
                await FinalizeCurrentAsync(MatchOutcome.Aborted);
            }
        }
        catch (Exception ex)
        {
            // An async void handler cannot pass the error on, so a start that failed is undone
            // here: nothing is recorded without its stored session row.
            _recording = false;
            DemoButton.IsEnabled = true;
            FooterStatus.Text = "Session could not start · see local diagnostics";
            await _log.WriteAsync("Session", "Session start failed.", ex);
        }
        finally
        {
            StartButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stops every existing source, then replaces the clock and the session, then restarts the
    /// sources with the new session id so their events carry it. The BLE source takes part only
    /// once a strap has been connected.
    /// </summary>
    private async Task RestartSourcesForNewSessionAsync()
    {
        if (_rocket is not null) await _rocket.StopAsync();
        if (_heart is not null) await _heart.StopAsync();
        if (_bridge is not null) await _bridge.StopAsync();
        if (_controller is not null) await _controller.StopAsync();
        if (_ble is not null) await _ble.StopAsync();

        _clock = new SessionClock();
        _session = new SessionData();
        // Clearing the summary makes the share buttons do nothing until the new session is
        // finalized.
        _summary = null;

        if (_rocket is not null) await _rocket.StartAsync(_session.SessionId, _clock, _lifetime.Token);
        if (_heart is not null) await _heart.StartAsync(_session.SessionId, _clock, _lifetime.Token);
        if (_bridge is not null) await _bridge.StartAsync(_session.SessionId, _clock, _lifetime.Token);
        if (_controller is not null) await _controller.StartAsync(_session.SessionId, _clock, _lifetime.Token);
        if (_ble is not null) await _ble.StartAsync(_session.SessionId, _clock, _lifetime.Token);

        // Reads the bridge's pairing code again after the restart and passes it on to the APK
        // server and the pairing panel.
        ShowBridgePairingInfo();
    }

    /// <summary>
    /// The dispatcher block always shows the latest event, and only while recording updates the
    /// in-memory tally. The store write then runs outside the dispatcher.
    /// </summary>
    private async void Rocket_EventReceived(object? sender, GameEvent item)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            LastEvent.Text = $"Latest event · {DisplayEvent(item.EventType)} at {item.SessionElapsedSeconds:0.0}s";
            if (!_recording) return;
            // Each event overwrites MatchGuid, so the session keeps the id carried by the last
            // event.
            _session.MatchGuid = item.MatchGuid;
            _session.GameEvents.Add(item);
            if (item.EventType == "OvertimeBegin") _session.IsOvertime = true;
            if (item.EventType is "GoalScored" or "OvertimeGoal") _session.FinalScoreLocal++;
            if (item.EventType == "GoalConceded") _session.FinalScoreOpponent++;
        });
        // _recording is checked again because the session may have ended while the dispatcher
        // block was queued.
        if (!_recording || _store is null) return;
        await _store.AppendGameEventAsync(item);
        // A MatchEnded event closes the session on its own. For example, GoalScored, OvertimeGoal
        // and GoalConceded give a 2–1 score, so the outcome is Win.
        if (item.EventType == "MatchEnded")
        {
            // The outcome is read from the session's own score, which counts goals by the local
            // player's team; a level score is a Draw.
            var outcome = _session.FinalScoreLocal > _session.FinalScoreOpponent ? MatchOutcome.Win
                : _session.FinalScoreLocal < _session.FinalScoreOpponent ? MatchOutcome.Defeat : MatchOutcome.Draw;
            await FinalizeCurrentAsync(outcome);
        }
    }

    /// <summary>
    /// The BPM text updates even when idle; the sample is kept and stored only while recording.
    /// </summary>
    private async void Heart_SampleReceived(object? sender, HeartRateSample item)
    {
        await Dispatcher.InvokeAsync(() => { LiveBpm.Text = item.Bpm.ToString(); if (_recording) _session.HeartRateSamples.Add(item); });
        if (!_recording || _store is null) return;
        await _store.AppendHeartRateAsync(item);
    }

    /// <summary>
    /// Controller samples are only kept in memory and reach the store as buckets at finalize.
    /// BeginInvoke queues the add without waiting because nothing follows it here.
    /// </summary>
    private void Controller_SampleReceived(object? sender, ControllerSample item)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_recording) _session.ControllerSamples.Add(item);
        });
    }

    /// <summary>
    /// When called off the UI thread, the method re-enters on the dispatcher because it reads
    /// session state and writes controls. _recording is cleared before any await, so a second call,
    /// such as a click arriving while MatchEnded is being finalized, returns at the guard.
    /// </summary>
    private async Task FinalizeCurrentAsync(MatchOutcome outcome)
    {
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(() => FinalizeCurrentAsync(outcome));
            return;
        }
        if (!_recording || _store is null) return;
        _recording = false;
        _session.Outcome = outcome;
        _session.EndedAtUtc = DateTimeOffset.UtcNow;
        try
        {
            // The samples are copied into an array so the aggregation works on a fixed set.
            var controllerItems = _session.ControllerSamples.ToArray();
            var buckets = ControllerAggregator.Aggregate(controllerItems);
            foreach (var bucket in buckets)
                await _store.AppendControllerBucketAsync(_session.SessionId, bucket);
            // The summary is calculated only after Outcome and EndedAtUtc are set, because
            // Calculate takes the whole session.
            _summary = _analytics.Calculate(_session);
            _session.Summary = _summary;
            await _store.FinalizeAsync(_session, _summary);
            ShowSummary(_summary, _session);
            StartButton.Content = "Start new session";
            SessionState.Text = "SESSION COMPLETE";
            FooterStatus.Text = "Session finalized safely · analysis stored locally";
            DemoButton.IsEnabled = true;
            await RefreshRecentAsync();
        }
        catch (Exception ex)
        {
            // Even after a failure the controls return to the ready state so a new session can be
            // started; finalization is not retried.
            StartButton.Content = "Start new session";
            SessionState.Text = "SESSION COMPLETE";
            DemoButton.IsEnabled = true;
            FooterStatus.Text = "Session ended · finalization hit a recoverable error · see local diagnostics";
            await _log.WriteAsync("Session", "Session finalization failed.", ex);
        }
    }

    /// <summary>
    /// Sends a fixture session through the same store order as a live one: begin, events, heart
    /// rate, controller buckets, analytics, then finalize. It does not touch the sources or
    /// _recording, and it refuses to run during a recording.
    /// </summary>
    private async void DemoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_recording) return;
        // Checks for the telemetry file because the loader reads the fixture set from this folder.
        if (string.IsNullOrEmpty(_fixtureRoot) || !File.Exists(Path.Combine(_fixtureRoot, "rl_match_telemetry.json")))
        {
            FooterStatus.Text = "Demo fixtures not found · ensure fixtures folder is located next to TiltTrace.exe";
            return;
        }
        DemoButton.IsEnabled = false;
        FooterStatus.Text = "Running the deterministic 360-second match through the complete pipeline…";
        try
        {
            var demo = await new FixtureSessionLoader().LoadAsync(_fixtureRoot);
            await _store!.BeginSessionAsync(demo);
            foreach (var item in demo.GameEvents) await _store.AppendGameEventAsync(item);
            foreach (var item in demo.HeartRateSamples) await _store.AppendHeartRateAsync(item);
            foreach (var item in ControllerAggregator.Aggregate(demo.ControllerSamples))
                await _store.AppendControllerBucketAsync(demo.SessionId, item);
            var summary = _analytics.Calculate(demo);
            demo.Summary = summary;
            await _store.FinalizeAsync(demo, summary);
            // The demo becomes the current session so the timeline and the share card use it.
            _session = demo;
            ShowSummary(summary, demo);
            FooterStatus.Text = "Demo verified · full fixture pipeline completed and session can be reopened";
            await RefreshRecentAsync();
        }
        catch (Exception ex)
        {
            FooterStatus.Text = "Demo failed safely · see local diagnostics";
            await _log.WriteAsync("Simulator", "Deterministic demo pipeline failed.", ex);
        }
        finally { DemoButton.IsEnabled = true; }
    }

    /// <summary>
    /// Sets the current summary, and the session when one is given, then fills the result panel.
    /// InvalidateVisual queues a repaint that reads _session, so a call without a session redraws
    /// whatever session was already current.
    /// </summary>
    private void ShowSummary(SessionSummary summary, SessionData? session = null)
    {
        _summary = summary;
        if (session is not null) _session = session;
        ResultsSection.Visibility = Visibility.Visible;
        // Example: a Win at 3–2 in overtime shows "WIN · 3–2 OT".
        ResultTitle.Text = $"{summary.MatchOutcome.ToString().ToUpperInvariant()} · {summary.FinalScoreLocal}–{summary.FinalScoreOpponent}{(summary.IsOvertime ? " OT" : "")}";
        TiltScore.Text = summary.TiltScore.ToString();
        ClutchScore.Text = summary.ClutchScore.ToString();
        PeakHr.Text = $"{summary.PeakHr} BPM";
        SpikeText.Text = $"+{summary.LargestHrSpike:0.0} BPM · {summary.LargestSpikeTrigger}";
        Recovery.Text = $"{summary.AvgRecoveryHalfLifeSec:0.0}s";
        ChokeText.Text = $"{summary.ChokeWindowsDetected} choke windows";
        InsightText.Text = summary.KeyInsightText;
        // P0 prints the confidence fraction as a whole percent, for example 0.85 becomes 85 %.
        ConfidenceText.Text = $"Confidence {summary.ConfidenceScore:P0} · {summary.AlgorithmVersion}";
        Timeline.InvalidateVisual();
        
    }

    private async void ShareLandscape_Click(object sender, RoutedEventArgs e) => await SaveShareAsync(ShareCardFormat.Landscape);
    private async void ShareStory_Click(object sender, RoutedEventArgs e) => await SaveShareAsync(ShareCardFormat.Story);
    /// <summary>
    /// Does nothing without a summary. Otherwise it renders the card into a temporary folder,
    /// copies it over the chosen file, then removes the temporary copy.
    /// </summary>
    private async Task SaveShareAsync(ShareCardFormat format)
    {
        if (_summary is null) return;
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG image|*.png",
            FileName = $"TiltTrace-{_summary.TiltScore}-{(format == ShareCardFormat.Landscape ? "landscape" : "story")}.png"
        };
        if (saveFileDialog.ShowDialog() != true) return;
        try
        {
            var tempOutput = Path.Combine(Path.GetTempPath(), "TiltTraceCards");
            var generatedPath = _share.Render(_summary, tempOutput, format);
            // Temporary asset cleanup support: auto-delete generated image after copy
            File.Copy(generatedPath, saveFileDialog.FileName, true);
            // A failed delete is ignored because the card has already been copied to the chosen
            // path.
            try { File.Delete(generatedPath); } catch { }
            FooterStatus.Text = $"Share card saved · {saveFileDialog.FileName}";
        }
        catch (Exception ex)
        {
            FooterStatus.Text = "Share card could not be saved · see diagnostics";
            await _log.WriteAsync("Share", "Share-card rendering failed.", ex);
        }
    }

    /// <summary>
    /// WPF can raise SelectionChanged while InitializeComponent is still running, before
    /// FooterStatus is set, hence the null check. The handler only changes the hint text and
    /// switches no source.
    /// </summary>
    private void HrSourceChoice_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (FooterStatus == null) return;
        if (HrSourceChoice?.SelectedItem is not System.Windows.Controls.ComboBoxItem selectedItem) return;
        var selected = selectedItem.Content?.ToString();
        FooterStatus.Text = selected switch
        {
            "Bluetooth HR Sensor" => "Selected BLE · Click 'Find paired BLE straps' to connect your strap",
            "TiltTrace Phone Bridge" => "Selected Phone Bridge · Enter the 6-digit code in the Android companion",
            "Simulation" => "Selected Simulation · Click 'Run complete demo' to test synthetic telemetry",
            _ => "Automatic mode · TiltTrace accepts BLE, phone bridge, or local companion streams"
        };
    }

    private void ShowBridgePairingInfo()
    {
        if (_bridge is null) return;
        // Uses the first local IPv4 address, or loopback when there is none.
        var localIp = BridgeNetworkInfo.LocalIpv4Addresses().FirstOrDefault() ?? "127.0.0.1";
        
        // Update APK server with actual runtime code and PC host IP
        if (_apkServer is not null)
        {
            _apkServer.CurrentPairingCode = _bridge.PairingCode;
            _apkServer.CurrentHostAddress = localIp;
        }

        // Splits the code for display after its third character, so "123456" shows as "123 456".
        // This expects a code of at least three characters.
        PairingCodeText.Text = $"{_bridge.PairingCode[..3]} {_bridge.PairingCode[3..]}";
        PairingCodeText.ToolTip = $"Enter this 6-digit code in the TiltTrace Bridge Android app. PC IP: {localIp}";
        
        // Without an APK server, the link is built here from the same code and address.
        var downloadUrl = _apkServer?.GetPrimaryDownloadUrl(_bridge.PairingCode, localIp) ?? $"http://{localIp}:28792/?code={_bridge.PairingCode}&host={localIp}";
        PhoneDownloadUrlText.Text = downloadUrl;
        
        try
        {
            // The PNG is decoded into a BitmapImage. OnLoad reads the whole stream during EndInit,
            // so the stream can be disposed when the method returns, and Freeze makes the image
            // immutable.
            var pngQr = ApkDeliveryService.GenerateQrCodePng(downloadUrl, 6);
            using var stream = new MemoryStream(pngQr);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            QrCodeImage.Source = bitmap;
        }
        catch (Exception ex)
        {
            // The log write is not awaited; the code and link shown above stay in place even when
            // the QR image fails.
            _ = _log.WriteAsync("App", "Failed to generate pairing QR code image.", ex);
        }
    }

    private void CopyPairingCode_Click(object sender, RoutedEventArgs e)
    {
        if (_bridge is null) return;
        try
        {
            // Copies the bare code, without the display space.
            System.Windows.Clipboard.SetText(_bridge.PairingCode);
            FooterStatus.Text = $"Pairing code {_bridge.PairingCode} copied to clipboard";
        }
        catch (Exception ex) { _ = _log.WriteAsync("App", "Clipboard copy error for pairing code", ex); }
    }

    private void CopyPhoneLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var localIp = BridgeNetworkInfo.LocalIpv4Addresses().FirstOrDefault() ?? "127.0.0.1";
            // Prefers a link freshly built by the server and falls back to the text already shown.
            // Nothing is copied when both are empty.
            var downloadUrl = _apkServer?.GetPrimaryDownloadUrl(_bridge?.PairingCode, localIp) ?? PhoneDownloadUrlText.Text;
            if (!string.IsNullOrWhiteSpace(downloadUrl))
            {
                System.Windows.Clipboard.SetText(downloadUrl);
                FooterStatus.Text = $"Phone download URL copied to clipboard: {downloadUrl}";
            }
        }
        catch (Exception ex) 
        { 
            FooterStatus.Text = "Could not copy download link to clipboard.";
            _ = _log.WriteAsync("App", "Clipboard copy error", ex); 
        }
    }

    private void PhoneDownloadUrl_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicking the link text runs the same copy path as the button.
        CopyPhoneLink_Click(sender, e);
    }

    private async void SaveApkFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing or empty APK resource is reported before any dialog opens.
            var bytes = _apkServer?.GetApkBytes();
            if (bytes == null || bytes.Length == 0)
            {
                FooterStatus.Text = "APK resource not found in build.";
                return;
            }

            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "TiltTrace-Bridge-0.0.4.apk",
                Filter = "Android Package (*.apk)|*.apk|All Files (*.*)|*.*",
                Title = "Save TiltTrace Bridge APK"
            };

            if (sfd.ShowDialog() == true)
            {
                await File.WriteAllBytesAsync(sfd.FileName, bytes);
                FooterStatus.Text = $"Saved TiltTrace Bridge APK to {sfd.FileName}";
            }
        }
        catch (Exception ex)
        {
            FooterStatus.Text = "Failed to save APK file.";
            await _log.WriteAsync("App", "Save APK error", ex);
        }
    }

    private async void AdbInstall_Click(object sender, RoutedEventArgs e)
    {
        if (_apkServer == null) return;
        // The button stays disabled for the whole install, and the service's result message is
        // shown in both status areas.
        AdbInstallButton.IsEnabled = false;
        AdbStatusText.Visibility = Visibility.Visible;
        AdbStatusText.Text = "Searching for connected Android devices via ADB...";
        try
        {
            var msg = await _apkServer.InstallViaAdbAsync();
            AdbStatusText.Text = msg;
            FooterStatus.Text = msg;
        }
        catch (Exception ex)
        {
            AdbStatusText.Text = $"Install error: {ex.Message}";
            await _log.WriteAsync("ADB", "Adb install failure", ex);
        }
        finally
        {
            AdbInstallButton.IsEnabled = true;
        }
    }

    private async void EnableRocketTelemetry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button) button.IsEnabled = false;
        try
        {
            // Writes the game's telemetry settings. The button is disabled while this runs and
            // re-enabled afterwards, whether or not the write worked.
            RocketLeagueConfig.Enable(49123, 30);
            FooterStatus.Text = "Rocket League telemetry enabled · restart Rocket League once";
        }
        catch (Exception ex) { FooterStatus.Text = "Telemetry config could not be written · see diagnostics"; await _log.WriteAsync("RocketLeague", "Stats API config write failed.", ex); }
        finally { if (sender is System.Windows.Controls.Button btn) btn.IsEnabled = true; }
    }

    private async void DiscoverBle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button button) button.IsEnabled = false;
        BleDiscoveryText.Text = "Scanning paired devices…";
        try
        {
            // Lists paired devices only. When any are found, the first is preselected and the list
            // and connect button are shown; otherwise both are hidden. One device reads "device",
            // three read "devices".
            var devices = await BleHeartRateSource.DiscoverAsync();
            BleDeviceList.ItemsSource = devices;
            BleDeviceList.SelectedIndex = devices.Count > 0 ? 0 : -1;
            BleDeviceList.Visibility = devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ConnectBleButton.Visibility = devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BleDiscoveryText.Text = devices.Count == 0
                ? "No paired BLE devices found. Pair your strap in Windows Bluetooth settings, then scan again."
                : $"Found {devices.Count} paired device{(devices.Count == 1 ? "" : "s")}. Select your heart-rate strap.";
        }
        catch (Exception ex)
        {
            BleDiscoveryText.Text = "BLE scan unavailable. Check Bluetooth and Windows Location permissions.";
            await _log.WriteAsync("BLE", "BLE discovery failed.", ex);
        }
        finally { if (sender is System.Windows.Controls.Button btn) btn.IsEnabled = true; }
    }

    private async void ConnectBle_Click(object sender, RoutedEventArgs e)
    {
        // Returns without any change when nothing is selected.
        if (BleDeviceList.SelectedItem is not BleDeviceChoice choice) return;
        ConnectBleButton.IsEnabled = false;
        try
        {
            // The previous strap's source is disposed before its replacement is made, so only one
            // BLE source feeds Heart_SampleReceived at a time.
            if (_ble is not null) await _ble.DisposeAsync();
            _ble = new BleHeartRateSource(_log, choice.Id);
            _ble.StatusChanged += (_, status) => Dispatcher.Invoke(() => HeartStatus.Text = status.Message);
            _ble.SampleReceived += Heart_SampleReceived;
            // Starts on the current session id and clock; a later new session rebinds it through
            // RestartSourcesForNewSessionAsync.
            await _ble.StartAsync(_session.SessionId, _clock, _lifetime.Token);
            BleDiscoveryText.Text = _ble.Status.Message;
        }
        catch (Exception ex)
        {
            BleDiscoveryText.Text = "BLE connection error · see diagnostics";
            await _log.WriteAsync("BLE", "BLE connect click error.", ex);
        }
        finally { ConnectBleButton.IsEnabled = true; }
    }

    private async void RecentSessions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (RecentSessions.SelectedItem is not SessionSummary selected) return;
        // Blocked while recording because ShowSummary would replace the _session that recording is
        // writing into.
        if (_recording)
        {
            FooterStatus.Text = "Cannot reopen historical sessions while a session is actively recording.";
            return;
        }

        // The loaded session replaces _session so the timeline draws the saved heart rate and
        // events.
        var savedSession = await _store!.LoadAsync(selected.SessionId);

        ShowSummary(selected, savedSession);
        FooterStatus.Text = "Saved session reopened from local storage";
    }

    private async Task RefreshRecentAsync()
    {
        if (_store is null) return;
        // Shows the eight sessions returned by the store.
        RecentSessions.ItemsSource = await _store.GetRecentAsync(8);
    }

    private void Timeline_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColor.Parse("#121528"));
        var info = e.Info;
        // Samples are sorted by time so the polyline runs left to right. With fewer than two
        // points a message is drawn instead.
        var samples = _session.HeartRateSamples.OrderBy(x => x.SessionElapsedSeconds).ToArray();
        if (samples.Length < 2) {
            DrawSkiaText(canvas, "Timeline signals are unavailable for this session.", 18f, 40f, 15f, SKColor.Parse("#9299BB"));
            return;
        }

        float left = 20f, top = 18f, right = info.Width - 20f, bottom = info.Height - 26f;
        // The floor of one second keeps the x scale from dividing by zero when the last sample
        // sits at 0.
        var maxT = Math.Max(1, samples[^1].SessionElapsedSeconds);
        // The BPM range is padded by 8 at both ends. For example, samples from 100 to 160 plot
        // against 92 to 168.
        var minHr = samples.Min(x => x.Bpm) - 8;
        var maxHr = samples.Max(x => x.Bpm) + 8;

        using var grid = new SKPaint { Color = SKColor.Parse("#292D47"), StrokeWidth = 1 };
        // Five horizontal lines, at the top, the bottom and each quarter between.
        for (var i = 0; i < 5; i++) {
            var y = top + (bottom - top) * i / 4f;
            canvas.DrawLine(left, y, right, y, grid);
        }

        // x maps time onto the width, so on an 820-pixel surface (right edge 800) a sample at 180
        // of 360 seconds lands at 20 + 0.5 × 780 = 410. y is inverted so a higher BPM draws
        // higher.
        var points = samples.Select(item => new SKPoint(
            left + (float)(item.SessionElapsedSeconds / maxT) * (right - left),
            bottom - (float)(item.Bpm - minHr) / (maxHr - minHr) * (bottom - top))).ToArray();
        using var line = new SKPaint { Color = SKColor.Parse("#21D7D1"), StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke };
        canvas.DrawPoints(SKPointMode.Polygon, points, line);

        // Vertical markers use one colour for conceded goals and demolitions and another for epic
        // saves and overtime goals. Other event types are not drawn.
        foreach (var ev in _session.GameEvents.Where(x => x.EventType is "GoalConceded" or "DemolitionConceded" or "EpicSave" or "OvertimeGoal"))
        {
            var x = left + (float)(ev.SessionElapsedSeconds / maxT) * (right - left);
            using var marker = new SKPaint { Color = ev.EventType is "GoalConceded" or "DemolitionConceded" ? SKColor.Parse("#FF667B") : SKColor.Parse("#8568FF"), StrokeWidth = 2 };
            canvas.DrawLine(x, top, x, bottom, marker);
        }
        // The lower left shows the bottom of the padded BPM range, and the lower right shows the
        // last sample time.
        DrawSkiaText(canvas, $"{minHr} BPM", left, bottom + 19f, 12f, SKColor.Parse("#757C9D"));
        DrawSkiaText(canvas, $"{maxT:0}s", right - 32f, bottom + 19f, 12f, SKColor.Parse("#757C9D"));
    }

    private static void DrawSkiaText(SKCanvas c, string text, float x, float y, float size, SKColor color)
    {
        // A font and paint are made and disposed on each call.
        var typeface = SKTypeface.FromFamilyName("Segoe UI");
        using var font = new SKFont(typeface, size, 1, 0);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        c.DrawText(text, x, y, SKTextAlign.Left, font, paint);
    }

    /// <summary>
    /// Only three event types get readable names; any other type is shown as its raw string.
    /// </summary>
    private static string DisplayEvent(string type) => type switch
    {
        "GoalConceded" => "Goal conceded",
        "DemolitionConceded" => "Demolished",
        "OvertimeGoal" => "Overtime goal",
        _ => type
    };

    /// <summary>
    /// Walks from the app's base directory up through its parents and returns the first "fixtures"
    /// folder holding the telemetry file. It returns null when the root is reached, and any
    /// exception during the walk also gives null.
    /// </summary>
    private static string? FindFixtureRoot()
    {
        try
        {
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current is not null)
            {
                var candidate = Path.Combine(current.FullName, "fixtures");
                if (File.Exists(Path.Combine(candidate, "rl_match_telemetry.json"))) return candidate;
                current = current.Parent;
            }
        }
        catch { }
        return null;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is called only while the button is
        // pressed.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private async void Window_Closed(object sender, EventArgs e)
    {
        try
        {
            // The shared token is cancelled first so running source work sees cancellation before
            // each source is disposed. The token source itself is disposed last.
            _lifetime.Cancel();
            if (_rocket is not null) await _rocket.DisposeAsync();
            if (_heart is not null) await _heart.DisposeAsync();
            if (_bridge is not null) await _bridge.DisposeAsync();
            if (_controller is not null) await _controller.DisposeAsync();
            if (_ble is not null) await _ble.DisposeAsync();
            if (_apkServer is not null) await _apkServer.DisposeAsync();
            _lifetime.Dispose();
        }
        catch (Exception ex)
        {
            await _log.WriteAsync("App", "Window shutdown cleanup encountered a non-fatal exception.", ex);
        }
    }
}
