/*
 * Main window for a live audio encoder: it shows input and output level meters, lets the user pick
 * a capture device, server, codec and DSP preset, and starts or stops streaming through an FFmpeg
 * process engine. The constructor loads AppSettings, creates the endpoint, meter, metadata and
 * encoder services and subscribes to their events. OnWindowLoaded then fills the controls,
 * attaches auto-save handlers, sets _isUiLoaded and starts monitoring, while the server list and
 * the update check run in the background. Service events are posted onto the UI thread through the
 * Dispatcher, except captured audio, which the meter service hands straight to the encoder. The
 * shared _settings object is written from the controls by SaveUiToSettings and persisted on most
 * edits and on closing, and the status bar shows the latest log message as a scrolling marquee.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CydeTec.Models;
using CydeTec.Services;

namespace CydeTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clip LED colors shared by all four meters. They are created once and frozen in the
        /// static constructor, so each VU update only swaps a brush reference instead of allocating
        /// a new brush.
        /// </summary>
        private static readonly SolidColorBrush _clipActiveBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        private static readonly SolidColorBrush _clipInactiveBrush = new SolidColorBrush(Color.FromRgb(34, 10, 10));

        /// <summary>
        /// Freezing makes the two static brushes immutable, which WPF requires before a Freezable
        /// can be used from more than one thread, and it lets WPF skip change tracking. This runs
        /// once, before any instance exists.
        /// </summary>
        static MainWindow()
        {
            _clipActiveBrush.Freeze();
            _clipInactiveBrush.Freeze();
        }

        /// <summary>
        /// Maps a level in dB to a 0.05–1.0 fraction of meter height using six linear segments
        /// whose ends meet (-30 → 0.223, -18 → 0.474, -12 → 0.623, -6 → 0.760, -3 → 0.886, 0 →
        /// 1.0), which gives the loud end more travel than the quiet end. Example: -24 dB lies in
        /// the -30..-18 segment, so the result is 0.223 + (6/12) × 0.251 ≈ 0.349, about 61 px of
        /// the 175 px meter.
        /// </summary>
        private static double DbToNormalized(float db)
        {
            // Anything at or below -60 dB keeps a 5% sliver so a silent channel still shows a bar;
            // 0 dB and above pins the meter at full height.
            if (db <= -60f) return 0.05;
            if (db >= 0f) return 1.0;

            if (db < -30f) return 0.05 + ((db + 60.0) / 30.0) * 0.173;
            else if (db < -18f) return 0.223 + ((db + 30.0) / 12.0) * 0.251;
            else if (db < -12f) return 0.474 + ((db + 18.0) / 6.0) * 0.149;
            else if (db < -6f) return 0.623 + ((db + 12.0) / 6.0) * 0.137;
            else if (db < -3f) return 0.760 + ((db + 6.0) / 3.0) * 0.126;
            else return 0.886 + ((db + 3.0) / 3.0) * 0.114;
        }

        /// <summary>
        /// Single settings instance shared with the DSP and settings dialogs. UI handlers write
        /// into it and call Save to persist it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Kept in the same order as the CmbAudioDevices items, so a combo index selects the device
        /// entry (Name, DshowName) at the same position.
        /// </summary>
        private List<AudioDeviceItem> _audioDevices = new List<AudioDeviceItem>();
        private readonly EndpointService _endpointService;
        private readonly AudioMeterService _audioMeterService;
        private readonly MetadataWatcherService _metadataWatcherService;
        private readonly FFmpegProcessEngine _ffmpegEngine;
        /// <summary>
        /// Peak-hold marker positions, one per meter, in pixels on the same 0–175 scale as the bar
        /// heights.
        /// </summary>
        private double _peakHoldInL = 0, _peakHoldInR = 0;
        private double _peakHoldOutL = 0, _peakHoldOutR = 0;
        /// <summary>
        /// Time each peak marker was last raised or refreshed; the marker starts to decay 1200 ms
        /// after this.
        /// </summary>
        private DateTime _lastPeakInLTime = DateTime.UtcNow;
        private DateTime _lastPeakInRTime = DateTime.UtcNow;
        private DateTime _lastPeakOutLTime = DateTime.UtcNow;
        private DateTime _lastPeakOutRTime = DateTime.UtcNow;
        /// <summary>
        /// Pixel height of a full-scale meter; the DbToNormalized fractions are multiplied by this.
        /// </summary>
        private const double MaxMeterHeight = 175.0;
        /// <summary>
        /// Toggles the ON AIR LED opacity every 500 ms while streaming; UpdateUiStreamingState
        /// starts and stops it.
        /// </summary>
        private readonly DispatcherTimer _tallyBlinkTimer;
        private bool _tallyBlinkState = false;
        /// <summary>
        /// Stays false until OnWindowLoaded has filled the controls from settings. The save, DSP
        /// and preset handlers check it, so the program's own assignments during loading neither
        /// write back nor push partial values.
        /// </summary>
        private bool _isUiLoaded = false;
        /// <summary>
        /// Latest update found by CheckForUpdatesAsync. While it is null, the download button falls
        /// back to opening the web page.
        /// </summary>
        private UpdateInfo _availableUpdate;
        /// <summary>
        /// Replaced on every live DSP change while streaming, so only the last change within 400 ms
        /// produces a log line.
        /// </summary>
        private DispatcherTimer _dspDebounceTimer;
        /// <summary>
        /// Set while ReloadMainPresets or OnMainPresetSelectionChanged assign controls themselves,
        /// so OnMainPresetSelectionChanged ignores the selection changes those assignments cause.
        /// </summary>
        private bool _isUpdatingPresetUi = false;

        /// <summary>
        /// Builds the services and wires their events. The controls are filled and monitoring is
        /// started later, in OnWindowLoaded, once the window has loaded.
        /// </summary>
        public MainWindow()
        {
            App.LogDebug("MainWindow: Constructor - Inicio");
            // Must run before any named control is touched, because every statement below uses
            // controls it creates.
            InitializeComponent();
            App.LogDebug("MainWindow: InitializeComponent completado");

            // Force ComboBox to be read-only (Do not allow manual or random text entry)
            CmbServers.IsEditable = false;
            // With editing off and read-only on, the host always comes from a listed item rather
            // than from typed text.
            CmbServers.IsReadOnly = true;

            // Blink cycle: each 500 ms tick flips _tallyBlinkState, so the ON AIR LED moves
            // between full and 25% opacity once per second, while the connect-button LED is held
            // steady at full opacity.
            _tallyBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _tallyBlinkTimer.Tick += (s, e) =>
            {
                _tallyBlinkState = !_tallyBlinkState;
                double opacity = _tallyBlinkState ? 1.0 : 0.25;
                if (LedOnAir != null) LedOnAir.Opacity = opacity;
                if (BtnLedIndicator != null) BtnLedIndicator.Opacity = 1.0;
            };

            // Settings load first so each later step can read them; the services are created here
            // but not started.
            _settings = AppSettings.Load();
            _endpointService = new EndpointService();
            _audioMeterService = new AudioMeterService();
            _metadataWatcherService = new MetadataWatcherService();
            _ffmpegEngine = new FFmpegProcessEngine();

            // Loaded runs once the visual tree exists; Closing saves the settings and disposes the
            // services.
            Loaded += OnWindowLoaded;
            Closing += OnWindowClosing;
            // The subscriptions are in place before OnWindowLoaded starts any service.
            SetupEventHandlers();
            // The marquee timer starts immediately but waits for the status text to have a
            // measurable width before it scrolls.
            InitializeMarquee();

            App.LogDebug("MainWindow: Constructor - Fin");
        }

        /// <summary>
        /// Connects service events to the UI. Apart from the raw audio callback, each handler posts
        /// its work through Dispatcher.BeginInvoke. Controls are therefore only touched on the UI
        /// thread, whatever thread raises the event, and the raising thread does not wait for the
        /// UI.
        /// </summary>
        private void SetupEventHandlers()
        {
            // Level updates are posted at Render priority so meter redraws go ahead of
            // lower-priority queued work. Each update carries all eight input and output values at
            // once.
            _audioMeterService.LevelUpdated += (s, e) =>
            {
                try
                {
                    // Dispatch asincrónico al subproceso de la interfaz con prioridad de renderizado [Render]
                    Dispatcher.BeginInvoke(
                        DispatcherPriority.Render,
                        new Action(() =>
                        {
                            UpdateDynamicVUMeters(
                                e.InDbL, e.InDbR, e.InClipL, e.InClipR,
                                e.OutDbL, e.OutDbR, e.OutClipL, e.OutClipR
                            );
                        })
                    );
                }
                catch { }
            };

            // Assigned with = rather than +=, so this replaces any earlier consumer. Captured
            // buffers go straight to the encoder on the raising thread with no dispatcher hop,
            // which keeps the audio path off the UI thread.
            _audioMeterService.OnAudioDataAvailable = (buffer, offset, count) =>
            {
                _ffmpegEngine.WriteAudioData(buffer, offset, count);
            };

            _audioMeterService.OnAudioDeviceStatus += (status, ok) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppendLog(status, ok ? LogLevel.Success : LogLevel.Error);
                }));
            };

            _ffmpegEngine.OnLog += (msg, level) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppendLog(msg, level);
                }));
            };

            // When streaming starts, the current metadata file is re-sent at once instead of
            // waiting for the file to change. The path is read from the text box here, on the UI
            // thread, and the returned task is not awaited.
            _ffmpegEngine.OnStateChanged += (isStreaming) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateUiStreamingState(isStreaming);
                    if (isStreaming)
                    {
                        string currentMetadataPath = TxtMetadataPath.Text.Trim();
                        _metadataWatcherService.ForceSendCurrentMetadataAsync(currentMetadataPath);
                    }
                }));
            };

            _ffmpegEngine.OnStatsUpdated += (uptime, rate) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Custom TimeSpan formats need the colons escaped; for example, 1 h 5 min 9 s
                    // shows as 01:05:09.
                    TxtUptime.Text = uptime.ToString(@"hh\:mm\:ss");
                    TxtCurrentBitrate.Text = rate;
                }));
            };

            _ffmpegEngine.OnReconnectStatus += (statusText) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtReconnectStatus.Text = statusText;
                }));
            };

            // An empty song name leaves the last shown song in place. The message is logged either
            // way, green on success and red on failure.
            _metadataWatcherService.MetadataStatusChanged += (song, ok, msg) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!string.IsNullOrEmpty(song))
                    {
                        TxtLastMetadataSong.Text = "Canción al aire: \"" + song + "\"";
                    }
                    AppendLog(msg, ok ? LogLevel.Success : LogLevel.Error);
                }));
            };

            // A change to the preset list rebuilds the preset combo while keeping the preset named
            // in settings selected.
            PresetManager.Instance.OnPresetsChanged += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ReloadMainPresets(_settings.CurrentPresetName);
                }));
            };
        }

        #region Dynamic VU Metering & Peak Hold

        /// <summary>
        /// Runs on the UI thread for every level update, and each of the four meters follows the
        /// same steps. The bar height is DbToNormalized(dB) × 175. The peak-hold marker jumps up at
        /// once, holds for 1200 ms after its last rise, then falls 3 px per update but never below
        /// the current bar. The dB text and the clip LEDs are set straight from the arguments.
        /// </summary>
        private void UpdateDynamicVUMeters(
            float inDbL, float inDbR, bool inClipL, bool inClipR,
            float outDbL, float outDbR, bool outClipL, bool outClipR)
        {
            // One timestamp serves all four meters, so every hold timer is compared against the
            // same instant.
            var now = DateTime.UtcNow;

            // 1. VU Metering Interno Izquierdo
            var levelInL = DbToNormalized(inDbL);
            var heightInL = levelInL * MaxMeterHeight;
            VuFillContainerInL.Height = heightInL;

            // Using >= means a steady level also refreshes the hold time, so the marker only
            // starts falling once the bar drops below it. Example: with a peak at 120 px and the
            // bar dropping to 60 px, after 1.2 s the marker goes 117, 114, … and stops at 60. The
            // fall happens per call, so its speed in px/s follows how often levels arrive.
            if (heightInL >= _peakHoldInL)
            {
                _peakHoldInL = heightInL;
                _lastPeakInLTime = now;
            }
            else if ((now - _lastPeakInLTime).TotalMilliseconds > 1200.0)
            {
                _peakHoldInL = Math.Max(heightInL, _peakHoldInL - 3.0);
            }

            // 2. VU Metering Interno Derecho
            var levelInR = DbToNormalized(inDbR);
            var heightInR = levelInR * MaxMeterHeight;
            VuFillContainerInR.Height = heightInR;

            if (heightInR >= _peakHoldInR)
            {
                _peakHoldInR = heightInR;
                _lastPeakInRTime = now;
            }
            else if ((now - _lastPeakInRTime).TotalMilliseconds > 1200.0)
            {
                _peakHoldInR = Math.Max(heightInR, _peakHoldInR - 3.0);
            }

            // Ubicar líneas de pico HOLD
            PeakHoldLineInL.Margin = new Thickness(0, 0, 0, Math.Max(0, _peakHoldInL - 2));
            PeakHoldLineInR.Margin = new Thickness(0, 0, 0, Math.Max(0, _peakHoldInR - 2));

            // One decimal place is shown; for example, -12.345 becomes "-12.3 dB".
            TxtInDbL.Text = $"{inDbL:0.0} dB";
            TxtInDbR.Text = $"{inDbR:0.0} dB";

            // The clip LEDs swap between the two shared frozen brushes, so no brush is allocated
            // per update.
            ClipLedInL.Background = inClipL ? _clipActiveBrush : _clipInactiveBrush;
            ClipLedInR.Background = inClipR ? _clipActiveBrush : _clipInactiveBrush;

            // 3. VU Metering Salida Izquierdo
            var levelOutL = DbToNormalized(outDbL);
            var heightOutL = levelOutL * MaxMeterHeight;
            VuFillContainerOutL.Height = heightOutL;

            if (heightOutL >= _peakHoldOutL)
            {
                _peakHoldOutL = heightOutL;
                _lastPeakOutLTime = now;
            }
            else if ((now - _lastPeakOutLTime).TotalMilliseconds > 1200.0)
            {
                _peakHoldOutL = Math.Max(heightOutL, _peakHoldOutL - 3.0);
            }

            // 4. VU Metering Salida Derecho
            var levelOutR = DbToNormalized(outDbR);
            var heightOutR = levelOutR * MaxMeterHeight;
            VuFillContainerOutR.Height = heightOutR;

            if (heightOutR >= _peakHoldOutR)
            {
                _peakHoldOutR = heightOutR;
                _lastPeakOutRTime = now;
            }
            else if ((now - _lastPeakOutRTime).TotalMilliseconds > 1200.0)
            {
                _peakHoldOutR = Math.Max(heightOutR, _peakHoldOutR - 3.0);
            }

            // Each marker is placed through its bottom margin, 2 px below the hold height and
            // clamped at 0 so the margin never goes negative; the input markers are placed the
            // same way.
            PeakHoldLineOutL.Margin = new Thickness(0, 0, 0, Math.Max(0, _peakHoldOutL - 2));
            PeakHoldLineOutR.Margin = new Thickness(0, 0, 0, Math.Max(0, _peakHoldOutR - 2));

            TxtOutDbL.Text = $"{outDbL:0.0} dB";
            TxtOutDbR.Text = $"{outDbR:0.0} dB";

            ClipLedOutL.Background = outClipL ? _clipActiveBrush : _clipInactiveBrush;
            ClipLedOutR.Background = outClipR ? _clipActiveBrush : _clipInactiveBrush;
        }

        #endregion

        /// <summary>
        /// Startup sequence. Devices are enumerated first so the saved device can be reselected,
        /// then settings fill the controls. Only after that are the auto-save handlers attached and
        /// _isUiLoaded set, so the loading assignments are not written straight back. Monitoring,
        /// metadata watching, the server list and the update check follow, and the last two run in
        /// the background.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            App.LogDebug("MainWindow: OnWindowLoaded - Inicio");
            try
            {
                AppendLog("Iniciando CydeTec - TELMETRO NETwork Edition...", LogLevel.Info);

                RefreshAudioDevices();
                App.LogDebug("MainWindow: RefreshAudioDevices terminado");

                LoadSettingsToUi();
                App.LogDebug("MainWindow: LoadSettingsToUi terminado");

                AttachAutoSaveHandlers();
                _isUiLoaded = true;

                // A missing ffmpeg.exe only logs a warning here; nothing disables the connect
                // button.
                var ffmpegPath = FFmpegProcessEngine.FindFFmpegPath();
                if (string.IsNullOrEmpty(ffmpegPath))
                {
                    AppendLog("ATENCIÓN: 'ffmpeg.exe' no se detectó. Colócalo en la carpeta de la aplicación.", LogLevel.Warning);
                }
                else
                {
                    AppendLog("Motor de audio broadcast TELMETRO NETwork Listo!", LogLevel.Success);
                }

                StartVUMonitoring();
                App.LogDebug("MainWindow: StartVUMonitoring iniciado");

                StartMetadataMonitoring();
                App.LogDebug("MainWindow: StartMetadataMonitoring iniciado");

                // Both tasks are discarded. Each method catches its own exceptions and reports
                // them in the log or in a dialog.
                _ = LoadEndpointsAsync();

                _ = CheckForUpdatesAsync(silent: true);

                // Auto-connect uses a one-shot 1.5 s timer that stops itself on its first tick. It
                // calls the connect handler only if the engine is not already running, because
                // that handler would otherwise stop a stream the user started in the meantime.
                if (_settings.AutoConnectOnStartup)
                {
                    AppendLog("Conexión automática programada: conectando al servidor...", LogLevel.Info);
                    var autoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    autoTimer.Tick += (s, ev) =>
                    {
                        autoTimer.Stop();
                        if (!_ffmpegEngine.IsRunning)
                        {
                            OnConnectToggleClick(this, new RoutedEventArgs());
                        }
                    };
                    autoTimer.Start();
                }

                App.LogDebug("MainWindow: OnWindowLoaded - Fin");
            }
            catch (Exception ex)
            {
                App.LogDebug("MainWindow: Excepción en OnWindowLoaded: " + ex.ToString());
                AppendLog("Error al inicializar interfaz: " + ex.Message, LogLevel.Error);
            }
        }

        /// <summary>
        /// Text boxes save when they lose focus rather than on each keystroke, while the password
        /// box saves on every change. Selections and radio buttons save right away once loading has
        /// finished.
        /// </summary>
        private void AttachAutoSaveHandlers()
        {
            TxtPort.LostFocus += (s, e) => SaveSettingsFromUi();
            TxtMountpoint.LostFocus += (s, e) => SaveSettingsFromUi();
            TxtPassword.PasswordChanged += (s, e) => SaveSettingsFromUi();
            CmbServers.SelectionChanged += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
            RbShoutcast.Checked += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
            RbIcecast.Checked += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
            CmbCodec.SelectionChanged += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
            CmbChannels.SelectionChanged += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
            CmbBitrate.SelectionChanged += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
            CmbSampleRate.SelectionChanged += (s, e) => { if (_isUiLoaded) SaveSettingsFromUi(); };
        }

        /// <summary>
        /// Copies the controls into _settings and writes them out. Any exception from either step
        /// is ignored, so a failed save does not interrupt the UI event that triggered it.
        /// </summary>
        private void SaveSettingsFromUi()
        {
            if (!_isUiLoaded) return;
            try
            {
                SaveUiToSettings();
                _settings.Save();
            }
            catch { }
        }

        /// <summary>
        /// Saves before disposing so the last edits persist. The close is never cancelled, and
        /// exceptions are ignored so closing always proceeds.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            App.LogDebug("MainWindow: OnWindowClosing llamado.\nStack:\n" + Environment.StackTrace);
            try
            {
                SaveUiToSettings();
                _settings.Save();
                _marqueeTimer?.Stop();
                _audioMeterService.Dispose();
                _metadataWatcherService.Dispose();
                _ffmpegEngine.Dispose();
            }
            catch { }
        }

        private string GetSelectedServerHost()
        {
            string val = CmbServers.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                val = CmbServers.Text;
            }
            return (val ?? "").Trim().Replace("http://", "").Replace("https://", "").Replace("icy://", "").TrimEnd('/');
        }

        /// <summary>
        /// Fetches the server list and rebuilds CmbServers on the UI thread. The current choice is
        /// captured before clearing, each endpoint is registered before it is listed, duplicates
        /// are skipped, and two default servers are used when the list comes back empty. Selection
        /// then prefers the previous choice, then the saved host, then the first item. A failure
        /// while fetching only logs a warning and leaves the combo untouched.
        /// </summary>
        private async Task LoadEndpointsAsync()
        {
            try
            {
                AppendLog("Consultando Servidores de Streaming", LogLevel.Info);
                var endpoints = await _endpointService.GetAvailableEndpointsAsync(null);
                Dispatcher.Invoke(() =>
                {
                    string currentHost = GetSelectedServerHost();
                    // Clearing raises SelectionChanged, and the auto-save handler runs with no
                    // selection. SaveUiToSettings never stores a blank host, so this brief empty
                    // selection cannot erase the saved one.
                    CmbServers.Items.Clear();
                    foreach (var ep in endpoints)
                    {
                        // Each listed endpoint goes through RegisterAuthorizedServer before it
                        // appears in the combo, and the fallback defaults below get the same
                        // treatment.
                        SecureVault.RegisterAuthorizedServer(ep);
                        if (!CmbServers.Items.Contains(ep))
                        {
                            CmbServers.Items.Add(ep);
                        }
                    }

                    if (CmbServers.Items.Count == 0)
                    {
                        string defServer = SecureVault.GetDefaultRadioServer();
                        string defServerProx = SecureVault.GetDefaultRadiosServer();
                        SecureVault.RegisterAuthorizedServer(defServer);
                        SecureVault.RegisterAuthorizedServer(defServerProx);
                        CmbServers.Items.Add(defServer);
                        CmbServers.Items.Add(defServerProx);
                    }

                    // A saved host that is missing from the fetched list is still offered, so a
                    // previous choice stays selectable.
                    if (!string.IsNullOrEmpty(_settings.ServerHost) && !CmbServers.Items.Contains(_settings.ServerHost))
                    {
                        CmbServers.Items.Add(_settings.ServerHost);
                    }

                    if (!string.IsNullOrEmpty(currentHost) && CmbServers.Items.Contains(currentHost))
                    {
                        CmbServers.SelectedItem = currentHost;
                    }
                    else if (!string.IsNullOrEmpty(_settings.ServerHost) && CmbServers.Items.Contains(_settings.ServerHost))
                    {
                        CmbServers.SelectedItem = _settings.ServerHost;
                    }
                    else
                    {
                        CmbServers.SelectedIndex = 0;
                    }

                    AppendLog("Lista de Servidores Autorizados cargada", LogLevel.Success);
                });
            }
            catch (Exception ex)
            {
                AppendLog("Error consultando endpoints: " + ex.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Re-enumerates capture devices and restores the selection without firing
        /// OnAudioDeviceChanged, whose handler is detached while the combo is rebuilt and
        /// reattached at the end. A saved name is matched against Name or DshowName. If a name is
        /// saved but no longer present, index 0 is used and the saved index is not consulted; the
        /// saved index only applies when no name is stored. The chosen device is written into
        /// settings without calling Save, and monitoring restarts.
        /// </summary>
        private void RefreshAudioDevices()
        {
            _audioDevices = AudioMeterService.GetInputDevices();
            CmbAudioDevices.SelectionChanged -= OnAudioDeviceChanged;
            CmbAudioDevices.Items.Clear();
            foreach (var d in _audioDevices)
            {
                CmbAudioDevices.Items.Add(d.Name);
            }

            if (_audioDevices.Count > 0)
            {
                int selectIdx = 0;
                if (!string.IsNullOrEmpty(_settings.AudioDeviceName))
                {
                    int savedIdx = _audioDevices.FindIndex(d => d.Name == _settings.AudioDeviceName || d.DshowName == _settings.AudioDeviceName);
                    if (savedIdx >= 0)
                    {
                        selectIdx = savedIdx;
                    }
                }
                else if (_settings.AudioDeviceIndex >= 0 && _settings.AudioDeviceIndex < _audioDevices.Count)
                {
                    selectIdx = _settings.AudioDeviceIndex;
                }

                CmbAudioDevices.SelectedIndex = selectIdx;
                _settings.AudioDeviceIndex = selectIdx;
                _settings.AudioDeviceName = _audioDevices[selectIdx].Name;
            }
            else
            {
                AppendLog("AVISO: No se detectaron tarjetas de captura de audio habilitadas en Windows.", LogLevel.Warning);
            }
            CmbAudioDevices.SelectionChanged += OnAudioDeviceChanged;
            StartVUMonitoring();
        }

        /// <summary>
        /// Fills the controls from _settings while _isUiLoaded is still false, so the handlers
        /// guarded by it (auto-save, DSP changes and preset selection) ignore these assignments.
        /// </summary>
        private void LoadSettingsToUi()
        {
            // At startup the server list has not been fetched yet, so the saved host is added on
            // its own to make it selectable; LoadEndpointsAsync rebuilds the list later.
            if (!string.IsNullOrEmpty(_settings.ServerHost))
            {
                if (!CmbServers.Items.Contains(_settings.ServerHost))
                {
                    CmbServers.Items.Add(_settings.ServerHost);
                }
                CmbServers.SelectedItem = _settings.ServerHost;
            }
            else if (CmbServers.Items.Count > 0)
            {
                CmbServers.SelectedIndex = 0;
            }

            // Any ServerType other than Shoutcast (compared ignoring case) selects Icecast.
            bool isShoutcast = _settings.ServerType.Equals("Shoutcast", StringComparison.OrdinalIgnoreCase);
            RbShoutcast.IsChecked = isShoutcast;
            RbIcecast.IsChecked = !isShoutcast;

            TxtPort.Text = _settings.Port.ToString();
            TxtMountpoint.Text = _settings.Mountpoint;
            TxtPassword.Password = _settings.Password;

            SetComboSelection(CmbCodec, _settings.Codec);
            SetComboSelection(CmbChannels, _settings.Channels);
            SetComboSelection(CmbBitrate, _settings.Bitrate.ToString());
            // Sample rate mapping: 32000 → "32.0 kHz", 48000 → "48.0 kHz", and any other value →
            // "44.1 kHz".
            SetComboSelection(CmbSampleRate, _settings.SampleRate == 32000 ? "32.0 kHz" : (_settings.SampleRate == 48000 ? "48.0 kHz" : "44.1 kHz"));

            SliderGain.Value = _settings.InputGainDb;
            // The format +0.0;-0.0;0.0 forces a sign: 3.5 → "+3.5 dB", -2 → "-2.0 dB", 0 → "0.0
            // dB".
            TxtGainDisplay.Text = $"{_settings.InputGainDb:+0.0;-0.0;0.0} dB";
            _audioMeterService.InputGainDb = _settings.InputGainDb;

            // The preset named in settings is applied, falling back to the default preset when the
            // name is unknown. The four saved DSP switches are assigned afterwards, so they are
            // the values left in effect.
            ReloadMainPresets(_settings.CurrentPresetName);
            var activePreset = PresetManager.Instance.FindPresetByName(_settings.CurrentPresetName) ?? PresetManager.Instance.GetDefaultPreset();
            _audioMeterService.ApplyPreset(activePreset);

            _audioMeterService.DspHighPass = _settings.DspHighPass;
            _audioMeterService.DspWarmth = _settings.DspWarmth;
            _audioMeterService.DspAgc = _settings.DspAgc;
            _audioMeterService.DspLimiter = _settings.DspLimiter;

            TxtMetadataPath.Text = _settings.MetadataFilePath;

            UpdateAutoReconnectButtonUi(_settings.AutoReconnect);
            UpdateAutoConnectButtonUi(_settings.AutoConnectOnStartup);

            ChkDspHighPass.IsChecked = _settings.DspHighPass;
            ChkDspWarmth.IsChecked = _settings.DspWarmth;
            ChkDspAgc.IsChecked = _settings.DspAgc;
            ChkDspLimiter.IsChecked = _settings.DspLimiter;

            UpdateMountpointVisibility();
        }

        /// <summary>
        /// Reverse of LoadSettingsToUi: copies the controls into _settings without saving. Invalid
        /// or empty input keeps the previous setting, so a non-numeric or non-positive port, an
        /// empty codec or channel item, or a bitrate that does not parse leaves the old value.
        /// </summary>
        private void SaveUiToSettings()
        {
            string host = GetSelectedServerHost();
            // A host that IsServerAuthorized rejects is replaced by the first listed server. A
            // blank result is never stored, which keeps the saved host while the server list is
            // empty or being rebuilt.
            if (!SecureVault.IsServerAuthorized(host) && CmbServers.Items.Count > 0)
            {
                host = CmbServers.Items[0]?.ToString() ?? SecureVault.GetDefaultRadioServer();
            }

            if (!string.IsNullOrWhiteSpace(host))
            {
                _settings.ServerHost = host;
            }

            // Anything other than a checked Icecast button is stored as Shoutcast.
            _settings.ServerType = RbIcecast.IsChecked == true ? "Icecast2" : "Shoutcast";
            if (int.TryParse(TxtPort.Text.Trim(), out int p) && p > 0) _settings.Port = p;
            _settings.Mountpoint = TxtMountpoint.Text.Trim();
            _settings.Password = TxtPassword.Password;

            if (CmbAudioDevices.SelectedItem != null)
            {
                _settings.AudioDeviceName = CmbAudioDevices.SelectedItem.ToString() ?? "";
            }

            var codecItem = CmbCodec.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (codecItem?.Content?.ToString() is string c && !string.IsNullOrEmpty(c)) _settings.Codec = c;

            var chanItem = CmbChannels.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (chanItem?.Content?.ToString() is string ch && !string.IsNullOrEmpty(ch)) _settings.Channels = ch;

            var bitItem = CmbBitrate.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (bitItem?.Content?.ToString() is string bi && int.TryParse(bi, out int br) && br > 0) _settings.Bitrate = br;

            var sampleItem = CmbSampleRate.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // No selection counts as 48 kHz. Matching is by substring: "48.0 kHz" → 48000, "32.0
            // kHz" → 32000, and anything else, such as "44.1 kHz", → 44100.
            string sampleStr = sampleItem?.Content?.ToString() ?? "48.0 kHz";
            _settings.SampleRate = sampleStr.Contains("48") ? 48000 : (sampleStr.Contains("32") ? 32000 : 44100);

            _settings.InputGainDb = (float)SliderGain.Value;
            _settings.MetadataFilePath = TxtMetadataPath.Text.Trim();

            _settings.DspHighPass = ChkDspHighPass.IsChecked == true;
            _settings.DspWarmth = ChkDspWarmth.IsChecked == true;
            _settings.DspAgc = ChkDspAgc.IsChecked == true;
            _settings.DspLimiter = ChkDspLimiter.IsChecked == true;
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose content equals value ignoring case, or ignoring
        /// spaces as well, so "48.0kHz" matches "48.0 kHz". Items that are not ComboBoxItem are
        /// skipped, and a blank value or no match leaves the selection unchanged.
        /// </summary>
        private void SetComboSelection(System.Windows.Controls.ComboBox cmb, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            string targetVal = value.Replace(" ", "").ToLowerInvariant();

            foreach (var item in cmb.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem cbi)
                {
                    string itemVal = cbi.Content?.ToString() ?? "";
                    if (itemVal.Equals(value, StringComparison.OrdinalIgnoreCase) ||
                        itemVal.Replace(" ", "").ToLowerInvariant().Equals(targetVal))
                    {
                        cmb.SelectedItem = cbi;
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// With nothing selected, device index 0 is monitored.
        /// </summary>
        private void StartVUMonitoring()
        {
            int idx = CmbAudioDevices.SelectedIndex >= 0 ? CmbAudioDevices.SelectedIndex : 0;
            _audioMeterService.StartMonitoring(idx);
        }

        /// <summary>
        /// Starts watching only when the path names an existing file. The callback asks for the
        /// current host, port, mount, password and server type each time it runs, so edits to those
        /// fields apply without restarting the watcher.
        /// </summary>
        private void StartMetadataMonitoring()
        {
            string metaPath = TxtMetadataPath.Text.Trim();
            if (!string.IsNullOrEmpty(metaPath) && File.Exists(metaPath))
            {
                _metadataWatcherService.StartWatching(metaPath, () =>
                {
                    // The callback may run on the UI thread or on another thread. When it is
                    // already on the UI thread it reads the controls directly and avoids a
                    // synchronous Invoke; otherwise the same reads go through the Dispatcher. A
                    // port that does not parse becomes 8000.
                    if (Dispatcher.CheckAccess())
                    {
                        string h = GetSelectedServerHost();
                        int p = int.TryParse(TxtPort.Text.Trim(), out int pt) ? pt : 8000;
                        string mnt = TxtMountpoint.Text.Trim();
                        string pass = TxtPassword.Password;
                        string type = RbIcecast.IsChecked == true ? "Icecast2" : "Shoutcast";
                        return (h, p, mnt, pass, type);
                    }
                    else
                    {
                        return Dispatcher.Invoke(() =>
                        {
                            string h = GetSelectedServerHost();
                            int p = int.TryParse(TxtPort.Text.Trim(), out int pt) ? pt : 8000;
                            string mnt = TxtMountpoint.Text.Trim();
                            string pass = TxtPassword.Password;
                            string type = RbIcecast.IsChecked == true ? "Icecast2" : "Shoutcast";
                            return (h, p, mnt, pass, type);
                        });
                    }
                });
                AppendLog("Envío de metadata activado: " + Path.GetFileName(metaPath), LogLevel.Info);
            }
        }

        private void OnServerTypeChanged(object sender, RoutedEventArgs e)
        {
            UpdateMountpointVisibility();
        }

        /// <summary>
        /// Checked events can fire during InitializeComponent before all named controls are
        /// assigned, hence the null checks.
        /// </summary>
        private void UpdateMountpointVisibility()
        {
            if (RbIcecast == null || RbShoutcast == null) return;
            bool isIcecast = RbIcecast.IsChecked == true;
            if (LblMount != null) LblMount.Visibility = isIcecast ? Visibility.Visible : Visibility.Collapsed;
            if (TxtMountpoint != null) TxtMountpoint.Visibility = isIcecast ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Persists both the index and the name right away, and moves metering and capture to the
        /// newly chosen device.
        /// </summary>
        private void OnAudioDeviceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CmbAudioDevices.SelectedIndex >= 0 && CmbAudioDevices.SelectedIndex < _audioDevices.Count)
            {
                _settings.AudioDeviceIndex = CmbAudioDevices.SelectedIndex;
                _settings.AudioDeviceName = _audioDevices[CmbAudioDevices.SelectedIndex].Name;
                _settings.Save();
            }
            StartVUMonitoring();
        }

        private void OnRefreshDevicesClick(object sender, RoutedEventArgs e)
        {
            RefreshAudioDevices();
            StartVUMonitoring();
            AppendLog("Dispositivos de audio actualizados.", LogLevel.Info);
        }

        /// <summary>
        /// Ignored during loading; otherwise it pushes all DSP switches to the meter service and
        /// saves.
        /// </summary>
        private void OnDspOptionChanged(object sender, RoutedEventArgs e)
        {
            if (!_isUiLoaded) return;
            TriggerLiveDspUpdate();
            _settings.Save();
        }

        /// <summary>
        /// The gain label updates even before loading finishes, since the slider can change during
        /// InitializeComponent before TxtGainDisplay exists. The DSP update waits for _isUiLoaded.
        /// </summary>
        private void OnGainValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtGainDisplay == null) return;
            float g = (float)e.NewValue;
            TxtGainDisplay.Text = $"{g:+0.0;-0.0;0.0} dB";
            if (!_isUiLoaded) return;
            TriggerLiveDspUpdate();
        }

        /// <summary>
        /// Reads the gain and the four switches together, applies them to the meter service and to
        /// settings at once, then saves, so processing changes immediately. While streaming, only
        /// the confirmation log line is debounced. Each call stops the previous 400 ms timer and
        /// starts a new one bound to its own values, so dragging the slider through ten values
        /// within 400 ms logs one line with the last of them.
        /// </summary>
        private void TriggerLiveDspUpdate()
        {
            if (!_isUiLoaded) return;
            if (SliderGain == null || ChkDspHighPass == null || ChkDspWarmth == null || ChkDspAgc == null || ChkDspLimiter == null) return;

            float gain = (float)SliderGain.Value;
            bool hp = ChkDspHighPass.IsChecked == true;
            bool warmth = ChkDspWarmth.IsChecked == true;
            bool agc = ChkDspAgc.IsChecked == true;
            bool lim = ChkDspLimiter.IsChecked == true;

            if (_audioMeterService != null)
            {
                _audioMeterService.InputGainDb = gain;
                _audioMeterService.DspHighPass = hp;
                _audioMeterService.DspWarmth = warmth;
                _audioMeterService.DspAgc = agc;
                _audioMeterService.DspLimiter = lim;
            }

            _settings.InputGainDb = gain;
            _settings.DspHighPass = hp;
            _settings.DspWarmth = warmth;
            _settings.DspAgc = agc;
            _settings.DspLimiter = lim;
            _settings.Save();

            if (_ffmpegEngine != null && _ffmpegEngine.IsRunning)
            {
                _dspDebounceTimer?.Stop();
                _dspDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                _dspDebounceTimer.Tick += (s, ev) =>
                {
                    _dspDebounceTimer?.Stop();
                    AppendLog($"[DSP al Aire] Ganancia {gain:+0.0;-0.0;0.0} dB | Cuerpo: {(warmth ? "ON" : "OFF")} | HighPass: {(hp ? "ON" : "OFF")} | AGC: {(agc ? "ON" : "OFF")} | Limiter: {(lim ? "ON" : "OFF")}", LogLevel.Info);
                };
                _dspDebounceTimer.Start();
            }
        }

        #region Main DSP Presets Helpers

        /// <summary>
        /// Rebuilds the preset combo without triggering OnMainPresetSelectionChanged. The handler
        /// is detached and _isUpdatingPresetUi is set, and both are restored in finally even if
        /// listing fails. The name match ignores case. An unknown or null name selects the first
        /// preset in the combo only and leaves _settings.CurrentPresetName unchanged.
        /// </summary>
        private void ReloadMainPresets(string? selectedPresetName = null)
        {
            if (CmbMainPresets == null) return;
            CmbMainPresets.SelectionChanged -= OnMainPresetSelectionChanged;
            _isUpdatingPresetUi = true;

            try
            {
                CmbMainPresets.Items.Clear();
                var allPresets = PresetManager.Instance.GetAllPresets();
                int foundIndex = 0;
                for (int i = 0; i < allPresets.Count; i++)
                {
                    var p = allPresets[i];
                    CmbMainPresets.Items.Add(p.Name);
                    if (!string.IsNullOrEmpty(selectedPresetName) && string.Equals(p.Name, selectedPresetName, StringComparison.OrdinalIgnoreCase))
                    {
                        foundIndex = i;
                    }
                }

                if (CmbMainPresets.Items.Count > 0)
                {
                    CmbMainPresets.SelectedIndex = foundIndex;
                }
            }
            finally
            {
                _isUpdatingPresetUi = false;
                CmbMainPresets.SelectionChanged += OnMainPresetSelectionChanged;
            }
        }

        /// <summary>
        /// Handles the user's preset choice. It applies the preset to the meter service, mirrors
        /// its four switches in the checkboxes, records the name and switches in settings, and
        /// saves. The warmth checkbox follows the preset's EqEnabled flag.
        /// </summary>
        private void OnMainPresetSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isUiLoaded || _isUpdatingPresetUi || CmbMainPresets == null) return;
            string? selectedName = CmbMainPresets.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selectedName)) return;

            var p = PresetManager.Instance.FindPresetByName(selectedName);
            if (p == null) return;

            _audioMeterService?.ApplyPreset(p);

            // While the checkboxes are set, the flag makes any selection change raised here return
            // early. It is cleared in finally, so a failure cannot leave preset selection blocked.
            _isUpdatingPresetUi = true;
            try
            {
                if (ChkDspHighPass != null) ChkDspHighPass.IsChecked = p.HighPass;
                if (ChkDspWarmth != null) ChkDspWarmth.IsChecked = p.EqEnabled;
                if (ChkDspAgc != null) ChkDspAgc.IsChecked = p.AgcEnabled;
                if (ChkDspLimiter != null) ChkDspLimiter.IsChecked = p.LimiterEnabled;
            }
            finally
            {
                _isUpdatingPresetUi = false;
            }

            _settings.CurrentPresetName = p.Name;
            _settings.DspHighPass = p.HighPass;
            _settings.DspWarmth = p.EqEnabled;
            _settings.DspAgc = p.AgcEnabled;
            _settings.DspLimiter = p.LimiterEnabled;
            _settings.Save();

            AppendLog("[Procesador TITAN DSP] Firma acústica activada: " + p.Name, LogLevel.Info);
        }

        #endregion

        /// <summary>
        /// Opens the DSP dialog modally over the same meter service and settings. Presets applied
        /// inside it refresh the main combo while it is open. After it closes, the combo and
        /// checkboxes are re-read from the shared settings, which the dialog may have changed.
        /// </summary>
        private void OnOpenDspProcessorClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new DspProcessorWindow(_audioMeterService, _settings);
                win.Owner = this;
                win.OnPresetApplied += (presetName) =>
                {
                    ReloadMainPresets(presetName);
                };
                win.ShowDialog();

                // Re-sync UI state on return
                ReloadMainPresets(_settings.CurrentPresetName);
                ChkDspHighPass.IsChecked = _settings.DspHighPass;
                ChkDspWarmth.IsChecked = _settings.DspWarmth;
                ChkDspAgc.IsChecked = _settings.DspAgc;
                ChkDspLimiter.IsChecked = _settings.DspLimiter;
            }
            catch (Exception ex)
            {
                AppendLog("Error al abrir el procesador de audio: " + ex.Message, LogLevel.Error);
            }
        }

        /// <summary>
        /// The chosen file is stored in settings in memory and watching starts at once; it reaches
        /// disk with the next settings save.
        /// </summary>
        private void OnBrowseMetadataClick(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar archivo de metadatos (nowplaying.txt)",
                Filter = "Archivos de texto (*.txt)|*.txt|Todos los archivos (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                TxtMetadataPath.Text = dlg.FileName;
                _settings.MetadataFilePath = dlg.FileName;
                StartMetadataMonitoring();
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. The host must be non-blank and
        /// accepted by IsServerAuthorized, and the port falls back to 8000 if it does not parse.
        /// The button stays disabled until the test returns so tests do not overlap, and the third
        /// tuple item is discarded.
        /// </summary>
        private async void OnTestConnectionClick(object sender, RoutedEventArgs e)
        {
            string host = GetSelectedServerHost();
            if (string.IsNullOrWhiteSpace(host) || !SecureVault.IsServerAuthorized(host))
            {
                MessageBox.Show("El servidor seleccionado no pertenece a la infraestructura autorizada de ZenreLix STREAM.", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            int port = int.TryParse(TxtPort.Text.Trim(), out int p) ? p : 8000;
            BtnTestConnection.IsEnabled = false;
            AppendLog($"Probando conexión de red a {host}:{port}...", LogLevel.Info);

            var (ok, msg, _) = await FFmpegProcessEngine.TestServerConnectionAsync(host, port, 3000);

            BtnTestConnection.IsEnabled = true;
            if (ok)
            {
                AppendLog(msg, LogLevel.Success);
            }
            else
            {
                AppendLog(msg, LogLevel.Error);
            }
        }

        /// <summary>
        /// Flips the setting and saves at once. Turning it off logs at Error level only so the line
        /// shows in red.
        /// </summary>
        private void OnToggleAutoReconnectClick(object sender, RoutedEventArgs e)
        {
            _settings.AutoReconnect = !_settings.AutoReconnect;
            _settings.Save();

            UpdateAutoReconnectButtonUi(_settings.AutoReconnect);
            string state = _settings.AutoReconnect ? "ACTIVADA" : "DESACTIVADA";
            AppendLog($"Auto-Reconexión {state} (reintento continuo cada 5s en fallas de conexión).", _settings.AutoReconnect ? LogLevel.Success : LogLevel.Error);
        }

        /// <summary>
        /// Same pattern as auto-reconnect: flip, save, redraw the toggle, and log in green when on
        /// and red when off.
        /// </summary>
        private void OnToggleAutoConnectClick(object sender, RoutedEventArgs e)
        {
            _settings.AutoConnectOnStartup = !_settings.AutoConnectOnStartup;
            _settings.Save();

            UpdateAutoConnectButtonUi(_settings.AutoConnectOnStartup);
            string state = _settings.AutoConnectOnStartup ? "ACTIVADA" : "DESACTIVADA";
            AppendLog($"Emisión automática al iniciar {state}.", _settings.AutoConnectOnStartup ? LogLevel.Success : LogLevel.Error);
        }

        /// <summary>
        /// Draws the auto-reconnect toggle in its on style (green, glowing LED, "ON" badge) or its
        /// off style (grey, no glow, "OFF"). Each part is null-checked and skipped if absent.
        /// </summary>
        private void UpdateAutoReconnectButtonUi(bool active)
        {
            if (BorderAutoReconnect == null) return;
            if (active)
            {
                BorderAutoReconnect.Background = new SolidColorBrush(Color.FromRgb(15, 35, 28));
                BorderAutoReconnect.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                if (LedAutoReconnect != null)
                {
                    LedAutoReconnect.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    LedAutoReconnect.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Color.FromRgb(16, 185, 129),
                        BlurRadius = 6,
                        ShadowDepth = 0,
                        Opacity = 0.9
                    };
                }
                if (TxtTitleAutoReconnect != null)
                {
                    TxtTitleAutoReconnect.Foreground = new SolidColorBrush(Color.FromRgb(236, 253, 245));
                }
                if (BadgeAutoReconnect != null)
                {
                    BadgeAutoReconnect.Background = new SolidColorBrush(Color.FromRgb(22, 78, 57));
                    BadgeAutoReconnect.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
                if (TxtBadgeAutoReconnect != null)
                {
                    TxtBadgeAutoReconnect.Text = "ON";
                    TxtBadgeAutoReconnect.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                }
            }
            else
            {
                BorderAutoReconnect.Background = new SolidColorBrush(Color.FromRgb(17, 21, 31));
                BorderAutoReconnect.BorderBrush = new SolidColorBrush(Color.FromRgb(35, 45, 63));
                if (LedAutoReconnect != null)
                {
                    LedAutoReconnect.Fill = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                    LedAutoReconnect.Effect = null;
                }
                if (TxtTitleAutoReconnect != null)
                {
                    TxtTitleAutoReconnect.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                }
                if (BadgeAutoReconnect != null)
                {
                    BadgeAutoReconnect.Background = new SolidColorBrush(Color.FromRgb(24, 32, 47));
                    BadgeAutoReconnect.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                }
                if (TxtBadgeAutoReconnect != null)
                {
                    TxtBadgeAutoReconnect.Text = "OFF";
                    TxtBadgeAutoReconnect.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                }
            }
        }

        /// <summary>
        /// Same on and off styling as the auto-reconnect toggle, with cyan as the active color.
        /// </summary>
        private void UpdateAutoConnectButtonUi(bool active)
        {
            if (BorderAutoConnect == null) return;
            if (active)
            {
                BorderAutoConnect.Background = new SolidColorBrush(Color.FromRgb(12, 36, 56));
                BorderAutoConnect.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255));
                if (LedAutoConnect != null)
                {
                    LedAutoConnect.Fill = new SolidColorBrush(Color.FromRgb(0, 229, 255));
                    LedAutoConnect.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Color.FromRgb(0, 229, 255),
                        BlurRadius = 6,
                        ShadowDepth = 0,
                        Opacity = 0.9
                    };
                }
                if (TxtTitleAutoConnect != null)
                {
                    TxtTitleAutoConnect.Foreground = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                }
                if (BadgeAutoConnect != null)
                {
                    BadgeAutoConnect.Background = new SolidColorBrush(Color.FromRgb(14, 58, 84));
                    BadgeAutoConnect.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255));
                }
                if (TxtBadgeAutoConnect != null)
                {
                    TxtBadgeAutoConnect.Text = "ON";
                    TxtBadgeAutoConnect.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                }
            }
            else
            {
                BorderAutoConnect.Background = new SolidColorBrush(Color.FromRgb(17, 21, 31));
                BorderAutoConnect.BorderBrush = new SolidColorBrush(Color.FromRgb(35, 45, 63));
                if (LedAutoConnect != null)
                {
                    LedAutoConnect.Fill = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                    LedAutoConnect.Effect = null;
                }
                if (TxtTitleAutoConnect != null)
                {
                    TxtTitleAutoConnect.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                }
                if (BadgeAutoConnect != null)
                {
                    BadgeAutoConnect.Background = new SolidColorBrush(Color.FromRgb(24, 32, 47));
                    BadgeAutoConnect.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                }
                if (TxtBadgeAutoConnect != null)
                {
                    TxtBadgeAutoConnect.Text = "OFF";
                    TxtBadgeAutoConnect.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                }
            }
        }

        /// <summary>
        /// Toggles streaming. Stopping is just a request to the engine. Starting saves the controls
        /// first, then refuses to go on without a host that passes IsServerAuthorized or without a
        /// password. The UI switches to ON AIR only when the engine raises OnStateChanged, not
        /// here.
        /// </summary>
        private void OnConnectToggleClick(object sender, RoutedEventArgs e)
        {
            if (_ffmpegEngine.IsRunning)
            {
                AppendLog("Deteniendo transmisión...", LogLevel.Warning);
                _ffmpegEngine.StopStreaming();
            }
            else
            {
                SaveUiToSettings();
                _settings.Save();

                if (string.IsNullOrWhiteSpace(_settings.ServerHost) || !SecureVault.IsServerAuthorized(_settings.ServerHost))
                {
                    MessageBox.Show("Por favor seleccione un servidor oficial autorizado de ZenreLix STREAM.", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrWhiteSpace(_settings.Password))
                {
                    MessageBox.Show("Por favor introduce la contraseña de emisión (source).", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The encoder gets the device's DshowName. It stays empty if the index is beyond
                // the device list, for example when no device was found.
                string dshowName = "";
                int devIdx = CmbAudioDevices.SelectedIndex >= 0 ? CmbAudioDevices.SelectedIndex : 0;
                if (devIdx < _audioDevices.Count)
                {
                    dshowName = _audioDevices[devIdx].DshowName;
                }

                // Capture is started again on the same device because the captured buffers feed
                // the encoder through OnAudioDataAvailable. The warning appears only if starting
                // failed and no monitoring is running either.
                if (!_audioMeterService.StartMonitoring(devIdx) && !_audioMeterService.IsMonitoring)
                {
                    AppendLog("ADVERTENCIA: No se pudo abrir la tarjeta seleccionada. Verifica permisos o selecciona otra tarjeta.", LogLevel.Warning);
                }

                // The encoder input is given the capture's own sample rate rather than the
                // sample-rate setting, and always two channels whatever the channel setting says.
                int captureSampleRate = _audioMeterService.CaptureSampleRate;
                int captureChannels = 2; // Siempre pasamos 2 canales a FFmpeg

                AppendLog($"Iniciando emisión broadcast a {_settings.ServerHost}:{_settings.Port} ({captureSampleRate} Hz)...", LogLevel.Info);

                _ffmpegEngine.StartStreaming(_settings, dshowName, captureSampleRate, captureChannels, false);
            }
        }

        /// <summary>
        /// When streaming turns on, it shows the red ON AIR badge, glowing LEDs and the disconnect
        /// label, and starts the blink timer. When it turns off, it stops blinking, restores full
        /// opacity (the last tick may have left the LED at 25%), applies grey standby styling, and
        /// resets the uptime and bitrate text to placeholders.
        /// </summary>
        private void UpdateUiStreamingState(bool isStreaming)
        {
            if (isStreaming)
            {
                BorderOnAirBadge.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                BorderOnAirBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(248, 113, 113));

                LedOnAir.Fill = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                LedOnAir.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(255, 255, 255),
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 1.0
                };
                TxtOnAirStatus.Text = "ON AIR";
                TxtOnAirStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                BorderConnect.Background = new SolidColorBrush(Color.FromRgb(14, 42, 56));
                BorderConnect.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255));
                BtnLedIndicator.Fill = new SolidColorBrush(Color.FromRgb(0, 229, 255));
                BtnLedIndicator.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0, 229, 255),
                    BlurRadius = 14,
                    ShadowDepth = 0,
                    Opacity = 0.95
                };
                BtnLedIndicator.Opacity = 1.0;

                BtnConnectText.Text = "DESCONECTAR EMISIÓN";
                BtnConnectText.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                // Starting from the visible state means the first tick, 500 ms later, dims the
                // LED.
                _tallyBlinkState = true;
                _tallyBlinkTimer.Start();
            }
            else
            {
                _tallyBlinkTimer.Stop();

                if (LedOnAir != null) LedOnAir.Opacity = 1.0;
                if (BtnLedIndicator != null) BtnLedIndicator.Opacity = 1.0;

                if (BorderOnAirBadge != null)
                {
                    BorderOnAirBadge.Background = new SolidColorBrush(Color.FromRgb(24, 20, 20));
                    BorderOnAirBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(63, 56, 56));
                }
                if (LedOnAir != null)
                {
                    LedOnAir.Fill = new SolidColorBrush(Color.FromRgb(120, 113, 108));
                    LedOnAir.Effect = null;
                }
                if (TxtOnAirStatus != null)
                {
                    TxtOnAirStatus.Text = "STANDBY";
                    TxtOnAirStatus.Foreground = new SolidColorBrush(Color.FromRgb(168, 162, 158));
                }

                if (BorderConnect != null)
                {
                    BorderConnect.Background = new SolidColorBrush(Color.FromRgb(22, 20, 20));
                    BorderConnect.BorderBrush = new SolidColorBrush(Color.FromRgb(56, 51, 51));
                }
                if (BtnLedIndicator != null)
                {
                    BtnLedIndicator.Fill = new SolidColorBrush(Color.FromRgb(113, 113, 122));
                    BtnLedIndicator.Effect = null;
                }
                if (BtnConnectText != null)
                {
                    BtnConnectText.Text = "CONECTAR EMISIÓN";
                    BtnConnectText.Foreground = new SolidColorBrush(Color.FromRgb(228, 228, 231));
                }

                TxtUptime.Text = "00:00:00";
                TxtCurrentBitrate.Text = "--- kbps";
            }
        }

        /// <summary>
        /// Must run on the UI thread; callers off that thread go through the Dispatcher. Each entry
        /// gets a local HH:mm:ss time and a level tag and is appended to the console, which scrolls
        /// to the end. It also replaces the status-bar text, which restarts the marquee, and
        /// recolors that text and the status dot. LogLevel.Audio gets its own tag but the default
        /// colors.
        /// </summary>
        private void AppendLog(string message, LogLevel level)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var typeStr = level switch
            {
                LogLevel.Success => "[OK] ",
                LogLevel.Warning => "[WARN] ",
                LogLevel.Error => "[ERR] ",
                LogLevel.Audio => "[AUDIO] ",
                _ => "[INFO] "
            };

            TxtLogs?.AppendText($"[{timestamp}] {typeStr}{message}\n");
            LogScrollViewer?.ScrollToEnd();

            if (TxtStatusBar != null)
            {
                TxtStatusBar.Text = message;
                ResetMarqueeOnNewMessage();
                TxtStatusBar.Foreground = level switch
                {
                    LogLevel.Success => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    LogLevel.Warning => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    LogLevel.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    _ => new SolidColorBrush(Color.FromRgb(148, 163, 184))
                };
            }

            if (StatusDot != null)
            {
                StatusDot.Fill = level switch
                {
                    LogLevel.Success => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    LogLevel.Warning => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    LogLevel.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    _ => new SolidColorBrush(Color.FromRgb(0, 229, 255))
                };
            }
        }

        #region Marquee Carousel Animation

        /// <summary>
        /// Horizontal shift of the status text in pixels, where 0 is its left-aligned start.
        /// </summary>
        private DispatcherTimer _marqueeTimer;
        private double _marqueeOffset = 0;
        /// <summary>
        /// Ticks left before scrolling resumes: 50 × 25 ms = 1.25 s.
        /// </summary>
        private int _marqueePauseTicks = 50;

        /// <summary>
        /// Scrolls the status text leftward by 0.85 px every 25 ms, about 34 px/s. Example: 300 px
        /// of text in a 600 px canvas moves from 0 to -300 in about 353 ticks (≈8.8 s), then jumps
        /// to 600 and re-enters from the right edge.
        /// </summary>
        private void InitializeMarquee()
        {
            _marqueeTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(25) // ~40 FPS (Ultra-fluido)
            };

            _marqueeTimer.Tick += (s, e) =>
            {
                // Skips ticks until the marquee elements exist.
                if (MarqueeCanvas == null || TxtStatusBar == null || MarqueeTransform == null) return;

                if (_marqueePauseTicks > 0)
                {
                    _marqueePauseTicks--;
                    return;
                }

                double containerWidth = MarqueeCanvas.ActualWidth;
                double textWidth = TxtStatusBar.ActualWidth;

                // Widths of 20 px or less count as not yet laid out or nearly empty, so nothing
                // moves.
                if (containerWidth <= 20 || textWidth <= 20) return;

                _marqueeOffset -= 0.85; // Muy suave (Perfecto para lectura broadcast)

                if (_marqueeOffset < -textWidth)
                {
                    _marqueeOffset = containerWidth;
                }

                MarqueeTransform.X = _marqueeOffset;
            };

            _marqueeTimer.Start();
        }

        /// <summary>
        /// Each new message starts at offset 0 and stays still for 50 ticks before scrolling again.
        /// </summary>
        private void ResetMarqueeOnNewMessage()
        {
            _marqueeOffset = 0;
            _marqueePauseTicks = 50; // 50 * 25ms = 1.25 segundos de pausa inicial premium
            if (MarqueeTransform != null) MarqueeTransform.X = 0;
        }

        #endregion

        /// <summary>
        /// Clearing is followed by a fresh log entry, so the console never stays fully empty.
        /// </summary>
        private void OnClearLogsClick(object sender, RoutedEventArgs e)
        {
            TxtLogs.Clear();
            AppendLog("Consola de monitoreo limpia.", LogLevel.Info);
        }

        /// <summary>
        /// Asks the update service for a newer version. On a hit it stores the info for the banner
        /// buttons and shows the banner with version, architecture and the changelog joined by
        /// bullets. In silent mode, used at startup, neither "no update" nor errors are shown; a
        /// manual check reports both in a dialog.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool silent = true)
        {
            try
            {
                var (hasUpdate, info) = await UpdateCheckerService.Instance.CheckForUpdatesAsync(null);
                if (hasUpdate && info != null)
                {
                    _availableUpdate = info;
                    Dispatcher.Invoke(() =>
                    {
                        TxtUpdateVersion.Text = "v" + info.LatestVersion;
                        TxtUpdateArchBadge.Text = "[" + info.GetArchitectureName() + "]";
                        if (info.Changelog.Count > 0)
                        {
                            TxtUpdateChangelog.Text = string.Join(" • ", info.Changelog);
                        }

                        BannerUpdateAvailable.Visibility = Visibility.Visible;
                        AppendLog($"[ACTUALIZACIÓN] Nueva versión v{info.LatestVersion} ({info.GetArchitectureName()}) disponible en ZenreLix STREAM.", LogLevel.Info);
                    });
                }
                else if (!silent)
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Estás utilizando la versión más reciente de CydeTec (v" + UpdateCheckerService.CurrentVersion + ").\n\nNo hay actualizaciones pendientes en este momento.", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("No se pudo comprobar la actualización:\n" + ex.Message, "CydeTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
            }
        }

        /// <summary>
        /// With update info it installs in-app. Without it, it opens the download page in the
        /// default browser and ignores any failure to launch it.
        /// </summary>
        private void OnDownloadUpdateClick(object sender, RoutedEventArgs e)
        {
            if (_availableUpdate != null)
            {
                LaunchInAppUpdate(_availableUpdate);
            }
            else
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = "https://zenrelix.example/descargas", UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// A live stream must be stopped first. The user is asked: "No" cancels the whole update,
        /// and "Yes" stops streaming before the modal download window opens. If anything throws,
        /// the error is logged and the download page for this update is opened instead.
        /// </summary>
        private void LaunchInAppUpdate(UpdateInfo updateInfo)
        {
            try
            {
                if (_ffmpegEngine != null && _ffmpegEngine.IsRunning)
                {
                    var result = MessageBox.Show(
                        "Hay una transmisión EN VIVO activa.\n\nPara instalar la actualización automáticamente, la emisión se detendrá y el codificador se reiniciará con la nueva versión.\n\n¿Deseas continuar?",
                        "Actualización en Vivo - TITAN Audio Encoder",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                    );
                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    _ffmpegEngine.StopStreaming();
                }

                var win = new UpdateDownloadWindow(updateInfo);
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                AppendLog("Error al iniciar la actualización interna: " + ex.Message, LogLevel.Error);
                UpdateCheckerService.OpenDownloadPage(updateInfo);
            }
        }

        /// <summary>
        /// Shows the title, both versions, the architecture, the release date (only when present)
        /// and a bulleted changelog, then installs if the user answers Yes.
        /// </summary>
        private void OnViewUpdateDetailsClick(object sender, RoutedEventArgs e)
        {
            if (_availableUpdate != null)
            {
                string changelog = _availableUpdate.Changelog.Count > 0
                    ? "\n\nNovedades y mejoras:\n• " + string.Join("\n• ", _availableUpdate.Changelog)
                    : "";

                var res = MessageBox.Show(
                    $"Título: {_availableUpdate.Title}\n" +
                    $"Versión disponible: v{_availableUpdate.LatestVersion}\n" +
                    $"Versión instalada: v{UpdateCheckerService.CurrentVersion}\n" +
                    $"Arquitectura detectada: {_availableUpdate.GetArchitectureName()}\n" +
                    (!string.IsNullOrWhiteSpace(_availableUpdate.ReleaseDate) ? $"Fecha de lanzamiento: {_availableUpdate.ReleaseDate}\n" : "") +
                    changelog +
                    "\n\n¿Deseas instalar la actualización ahora automáticamente?",
                    "Detalles de la Actualización - Titan Audio Encoder",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );

                if (res == MessageBoxResult.Yes)
                {
                    LaunchInAppUpdate(_availableUpdate);
                }
            }
        }

        /// <summary>
        /// Only hides the banner; _availableUpdate is kept, so a later download click still
        /// installs in-app.
        /// </summary>
        private void OnDismissUpdateClick(object sender, RoutedEventArgs e)
        {
            BannerUpdateAvailable.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A manual check is not silent, so its result or error is shown in a dialog.
        /// </summary>
        private void OnManualCheckUpdatesClick(object sender, RoutedEventArgs e)
        {
            _ = CheckForUpdatesAsync(silent: false);
        }

        /// <summary>
        /// The settings dialog edits the shared _settings. Only when it returns true is the
        /// auto-connect toggle redrawn to match.
        /// </summary>
        private void OnHeaderSettingsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new SettingsWindow(_settings);
                win.Owner = this;
                if (win.ShowDialog() == true)
                {
                    UpdateAutoConnectButtonUi(_settings.AutoConnectOnStartup);
                    AppendLog("Ajustes del sistema y arranque actualizados correctamente.", LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Error al abrir la ventana de ajustes: " + ex.Message, LogLevel.Error);
            }
        }
    }
}
