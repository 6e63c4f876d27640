/*
 * Streams live audio to an internet radio server by running FFmpeg as a child process that encodes
 * PCM into a compressed format. WriteAudioData queues raw PCM chunks, a pump thread feeds them or
 * generated silence into FFmpeg's stdin, and the session thread copies FFmpeg's stdout onto a
 * socket that has already passed the server's source handshake. StartStreaming first probes the
 * server type, then negotiates the matching handshake, then launches the encoder and publishes the
 * socket, process and stdin under a lock. A session counter ends stale threads, so only the newest
 * session may report failure, clean up or schedule an automatic reconnect. Static helpers find or
 * extract ffmpeg.exe, list DirectShow audio devices and test whether a server port is reachable.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CydeTec.Models;

namespace CydeTec.Services
{
    /// <summary>
    /// Owns at most one live encoder session at a time. Its events are raised from background
    /// threads such as the session thread, timer callbacks and FFmpeg's stderr reader, not from the
    /// thread that called StartStreaming or StopStreaming.
    /// </summary>
    public class FFmpegProcessEngine : IDisposable
    {
        // Synchronous locks for active streaming state
        private readonly object _sync = new object();
        /// <summary>
        /// Published by RunSession under _sync only after the server accepts the source, and taken
        /// and cleared by CleanupSession under the same lock, so each process is released exactly
        /// once.
        /// </summary>
        private Process? _ffmpegProcess;
        /// <summary>
        /// Socket carrying encoded audio to the server. It follows the same publish-and-take rule
        /// under _sync as the process field.
        /// </summary>
        private TcpClient? _tcp;
        /// <summary>
        /// Base stream of FFmpeg's stdin. The pump thread writes PCM here, and CleanupSession
        /// closes it so FFmpeg sees end of input.
        /// </summary>
        private Stream? _stdinStream;
        /// <summary>
        /// Cancels the pump thread of the current session. CleanupSession cancels it before closing
        /// stdin, so the pump stops writing first.
        /// </summary>
        private CancellationTokenSource? _audioCts;
        /// <summary>
        /// Bounded to 60 chunks so TryAdd never blocks the audio producer. WriteAudioData trims the
        /// queue to below 50 before adding, so latency stays capped and the oldest audio is dropped
        /// first.
        /// </summary>
        private readonly BlockingCollection<byte[]> _audioQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>(), 60);
        /// <summary>
        /// Replaced on every session. The previous thread exits when its token is cancelled or its
        /// stdin write throws.
        /// </summary>
        private Thread? _audioPumpingThread;
        /// <summary>
        /// UTC time at which the current session went on air. The uptime timer subtracts it to
        /// report elapsed time.
        /// </summary>
        private DateTime _streamStartTime;
        /// <summary>
        /// One-second tick that reports uptime and measured bitrate. It is created per session and
        /// disposed in CleanupSession.
        /// </summary>
        private System.Timers.Timer? _uptimeTimer;
        /// <summary>
        /// Non-null only while an automatic reconnect countdown is pending. StopStreaming also
        /// reads it to decide whether a stop counts as active.
        /// </summary>
        private System.Timers.Timer? _reconnectTimer;

        // Flags y contadores compartidos entre threads
        private volatile bool _userRequestedStop;
        /// <summary>
        /// Seconds left before the automatic retry. It is reset to 5 each time a reconnect schedule
        /// begins.
        /// </summary>
        private int _reconnectCountdown = 5;
        /// <summary>
        /// Generation counter. Every start, stop or failure increments it, and a thread holding an
        /// older value treats itself as stale through IsCurrent.
        /// </summary>
        private int _sessionId;
        /// <summary>
        /// Set when a session thread is launched and cleared by CleanupSession. It stays true
        /// during server probing and the handshake, before audio is accepted.
        /// </summary>
        private volatile bool _isStreaming;
        /// <summary>
        /// True only between publishing the session's resources and cleanup. WriteAudioData drops
        /// all audio while it is false.
        /// </summary>
        private volatile bool _isOnAir = false;
        /// <summary>
        /// Total encoded bytes sent in this session. It is updated with Interlocked by the session
        /// thread and read by the uptime timer.
        /// </summary>
        private long _bytesSent;
        /// <summary>
        /// Byte total seen at the previous timer tick. The difference from _bytesSent gives the
        /// bytes sent during the last second.
        /// </summary>
        private long _lastBytesSent;
        /// <summary>
        /// Time the pump last forwarded real audio. Silence is injected once more than 300 ms have
        /// passed since then.
        /// </summary>
        private DateTime _lastRealAudioUtc = DateTime.MinValue;
        /// <summary>
        /// PCM format of the incoming capture. BuildFFmpegArguments uses it for FFmpeg's input, and
        /// the pump uses it to size silence buffers.
        /// </summary>
        private int _activeCaptureSampleRate = 44100;
        private int _activeCaptureChannels = 2;
        /// <summary>
        /// Last settings and device passed to StartStreaming. The reconnect timer reuses them when
        /// it restarts the stream.
        /// </summary>
        private AppSettings? _activeSettings;
        private string? _activeDeviceName;

        /// <summary>
        /// Reports that a session thread is active, which includes the connecting phase, not only
        /// confirmed on-air time.
        /// </summary>
        public bool IsRunning => _isStreaming;

        /// <summary>
        /// Carries user-visible status and error text together with a severity level.
        /// </summary>
        public event Action<string, LogLevel>? OnLog;
        /// <summary>
        /// Raised with true once audio is flowing, and with false on user stop, dispose or session
        /// failure.
        /// </summary>
        public event Action<bool>? OnStateChanged;
        /// <summary>
        /// Reports elapsed on-air time and a bitrate label once per second.
        /// </summary>
        public event Action<TimeSpan, string>? OnStatsUpdated; 
        /// <summary>
        /// Carries countdown text while a reconnect is pending, and an empty string once the
        /// countdown is cancelled or finished.
        /// </summary>
        public event Action<string>? OnReconnectStatus;

        // =================================================================
        // Live Web Audio PCM input buffer routing for the real-time Encoder
        // =================================================================
        public void WriteAudioData(byte[] buffer, int offset, int count)
        {
            // Audio arriving while connecting or after a stop is discarded, so a new session never
            // starts with stale buffers.
            if (!_isOnAir || count <= 0) return;

            // Clone the chunk & stage it in our audio queue
            try
            {
                // The caller's buffer may be reused after the call returns, so the bytes are
                // copied into a chunk owned by the queue.
                byte[] chunk = new byte[count];
                Buffer.BlockCopy(buffer, offset, chunk, 0, count);

                // Drops the oldest chunks until fewer than 50 remain. For example, with 52 queued,
                // three are removed and the new chunk makes 50, so the add stays below the
                // capacity of 60.
                while (_audioQueue.Count >= 50 && _audioQueue.TryTake(out _))
                {
                }
                // TryAdd never blocks. If the queue were full the chunk would simply be lost, and
                // the surrounding catch swallows any failure, such as a bad offset or count.
                _audioQueue.TryAdd(chunk);
            }
            catch { }
        }

        /// <summary>
        /// Runs on its own above-normal-priority thread, taking a tuple of the session's token and
        /// FFmpeg stdin. It ends when the token is cancelled (TryTake then throws) or when a write
        /// fails because stdin was closed; both end in the silent catch.
        /// </summary>
        private void PumpAudioToFFmpeg(object? state)
        {
            // The state is boxed by Thread.Start, so it must be unboxed as the exact tuple type
            // that RunSession passes.
            var args = ((CancellationToken, Stream))state!;
            CancellationToken token = args.Item1;
            Stream stdin = args.Item2;
            
            byte[]? silence = null;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Waits at most 100 ms for audio. The timeout both checks cancellation and
                    // paces the silence fallback.
                    if (_audioQueue.TryTake(out byte[]? audioChunk, 100, token))
                    {
                        // Every real chunk resets the watchdog, and the flush pushes it to FFmpeg
                        // at once instead of waiting in the pipe buffer.
                        _lastRealAudioUtc = DateTime.UtcNow;
                        stdin.Write(audioChunk, 0, audioChunk.Length);
                        stdin.Flush();
                    }
                    else
                    {
                        // AUDIO WATCHDOG: No se detecta audio digital
                        var idleMs = (DateTime.UtcNow - _lastRealAudioUtc).TotalMilliseconds;
                        // After 300 ms without real audio, one 100 ms block of zero samples is
                        // written per empty wait, keeping the encoder producing output. At 44100
                        // Hz stereo the block is 44100*2*2/10 = 17640 bytes of 16-bit PCM. The
                        // buffer is reused until the format changes.
                        if (idleMs > 300)
                        {
                            // Generar 100 ms de silencio digital cero exacto para no interrumpir consumo y mantener enlace vivo
                            int silenceLen = (_activeCaptureSampleRate * _activeCaptureChannels * 2) / 10;
                            if (silence == null || silence.Length != silenceLen)
                                silence = new byte[silenceLen];
                            
                            stdin.Write(silence, 0, silence.Length);
                            stdin.Flush();
                        }
                    }
                }
            }
            catch
            {
                // Hilo terminado de forma segura
            }
        }
        // =================================================================
        // UTILITIES: Explore device drivers, scan FFmpeg and validate servers
        // =================================================================
        private static readonly object _ffmpegExtractLock = new object();

        /// <summary>
        /// Returns the first ffmpeg.exe found across a fixed list of places, or null. Most
        /// candidates must be larger than 10,000,000 bytes, which rejects stubs or partial files.
        /// The standard install path is checked without that size test.
        /// </summary>
        public static string? FindFFmpegPath()
        {
            // Two roots are reused below: the application folder, and the per-user local
            // application data folder.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // The extraction folder depends on process bitness, so 32-bit and 64-bit runs use
            // separate extracted copies.
            string archFolder = Environment.Is64BitProcess ? "bin-x64" : "bin-x86";
            string embeddedExtractPath = Path.Combine(localAppData, "CydeTec", archFolder, "ffmpeg.exe");
            
            // 1. Priority: Extract embedded FFmpeg.exe to AppData on first run
            string? extracted = ExtractEmbeddedFFmpeg(embeddedExtractPath);
            // The embedded copy wins whenever extraction yields a file. It skips the size test,
            // since its length comes from the resource itself.
            if (!string.IsNullOrEmpty(extracted) && File.Exists(extracted))
                return extracted;

            // 2. Native build output directories relative to the running EXE
            string[] searchPaths = {
                Path.Combine(baseDir, "ffmpeg.exe"),
                Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe"),
                Path.Combine(baseDir, "bin", "ffmpeg.exe")
            };

            // Checked in order: beside the exe, then in an ffmpeg subfolder, then in a bin
            // subfolder.
            foreach (var path in searchPaths)
            {
                if (File.Exists(path) && new FileInfo(path).Length > 10_000_000)
                    return path;
            }

            // Covers an earlier extraction that survives even when this run could not read or
            // write the resource.
            if (File.Exists(embeddedExtractPath) && new FileInfo(embeddedExtractPath).Length > 10_000_000)
                return embeddedExtractPath;

            // 3. Current directory fallback
            string currentDirPath = Path.Combine(Directory.GetCurrentDirectory(), "ffmpeg.exe");
            if (File.Exists(currentDirPath) && new FileInfo(currentDirPath).Length > 10_000_000)
                return currentDirPath;

            // 4. AppData runtime bin folder
            string appDataBin = Path.Combine(localAppData, "CydeTec", "bin", "ffmpeg.exe");
            // This folder is accepted only in a 64-bit process.
            if (Environment.Is64BitProcess && File.Exists(appDataBin) && new FileInfo(appDataBin).Length > 10_000_000)
                return appDataBin;

            // 5. Recursive climbing (up to 4 levels) for development builds
            try
            {
                // Walks from the application folder up through at most four directories, checking
                // each one and its dist subfolder. This stops early at the filesystem root.
                DirectoryInfo? current = new DirectoryInfo(baseDir);
                for (int i = 0; i < 4 && current != null; i++)
                {
                    string ffmpegPath = Path.Combine(current.FullName, "ffmpeg.exe");
                    if (File.Exists(ffmpegPath) && new FileInfo(ffmpegPath).Length > 10_000_000)
                        return ffmpegPath;

                    string distPath = Path.Combine(current.FullName, "dist", "ffmpeg.exe");
                    if (File.Exists(distPath) && new FileInfo(distPath).Length > 10_000_000)
                        return distPath;

                    current = current.Parent;
                }
            }
            catch { }

            // 6. Standard manual install path
            string standardPath = "C:\\ffmpeg\\bin\\ffmpeg.exe";
            // Unlike the other candidates, this fixed path has no minimum size.
            if (File.Exists(standardPath))
                return standardPath;
            
            // 7. Global PATH environment variable discovery (Windows only)
            string? pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                // Splits PATH on semicolons. Each entry is tried separately, so one malformed
                // directory is skipped instead of ending the search.
                foreach (var dir in pathEnv.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        string candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                        if (File.Exists(candidate) && new FileInfo(candidate).Length > 10_000_000)
                            return candidate;
                    }
                    catch { }
                }
            }

            // A null result makes StartStreaming log an error and return false, and makes device
            // queries return an empty list.
            return null;
        }

        /// <summary>
        /// Copies the first manifest resource whose name ends in ffmpeg.exe to targetPath and
        /// returns the path that holds it. Null means no resource was found or an error occurred.
        /// The static lock keeps two callers in this process from writing the same file at once.
        /// </summary>
        private static string? ExtractEmbeddedFFmpeg(string targetPath)
        {
            lock (_ffmpegExtractLock)
            {
                try
                {
                    var assembly = typeof(FFmpegProcessEngine).Assembly;
                    string? resourceName = null;

                    // The match ignores case and uses the first hit, so only one embedded
                    // ffmpeg.exe is ever used.
                    foreach (var name in assembly.GetManifestResourceNames())
                    {
                        if (name.EndsWith("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            resourceName = name;
                            break;
                        }
                    }

                    // Builds without an embedded copy return null here, and FindFFmpegPath moves
                    // on to its other search paths.
                    if (string.IsNullOrEmpty(resourceName))
                        return null;

                    // An existing file of equal length is treated as already extracted, so normal
                    // starts skip rewriting the large file.
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream == null)
                        return null;

                    // Verify if target already exists and matches size
                    if (File.Exists(targetPath) && new FileInfo(targetPath).Length == stream.Length)
                        return targetPath;

                    // Creates the bitness-specific folder on the first run.
                    string? dir = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // Write to a unique temporary file in the same directory to avoid write-lock contentions
                    string tempPath = targetPath + ".tmp_" + Guid.NewGuid().ToString("N");
                    // Writes to a uniquely named temp file, so a partly written copy is never
                    // sitting at the target name.
                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(fileStream);
                    }

                    // Replace or verify existing target file safely
                    if (File.Exists(targetPath))
                    {
                        // The delete may fail if a running FFmpeg holds the file. The move with
                        // overwrite is still attempted afterwards.
                        try { File.Delete(targetPath); } catch { /* Continue safely if locked by another local session */ }
                    }

                    // The move overwrites any remaining target. If it fails, the temp copy itself
                    // is returned, so this run can still start the encoder.
                    try
                    {
                        File.Move(tempPath, targetPath, true);
                        return targetPath;
                    }
                    catch
                    {
                        return tempPath; // Direct execution of temporary file as fallback
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Lists DirectShow audio capture devices by running FFmpeg's device listing and parsing
        /// its stderr. Returns an empty list when FFmpeg is missing or anything fails.
        /// </summary>
        public static List<DirectShowAudioDevice> QueryDirectShowAudioDevices()
        {
            var results = new List<DirectShowAudioDevice>();
            string? ffmpegExe = FindFFmpegPath();
            if (string.IsNullOrEmpty(ffmpegExe)) return results;

            try
            {
                // FFmpeg prints the device list on stderr, so only stderr is redirected. The dummy
                // input makes the command end right after listing.
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegExe,
                    Arguments = "-hide_banner -list_devices true -f dshow -i dummy",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    StandardErrorEncoding = Encoding.UTF8
                };

                using var process = Process.Start(psi);
                if (process == null) return results;

                // Reads all of stderr before waiting, so FFmpeg cannot stall on a full pipe. The
                // wait is then capped at 3 seconds.
                string output = process.StandardError.ReadToEnd();
                process.WaitForExit(3000);

                // Splitting on both CR and LF and dropping empties leaves one entry per output
                // line, for either line ending.
                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                DirectShowAudioDevice? currentDevice = null;

                foreach (var line in lines)
                {
                    // A line with a quoted name followed by (audio) starts a new device. For
                    // example, the line with "Mic 1" (audio) gives Name = Mic 1.
                    if (line.Contains("(audio)"))
                    {
                        // Match "Device Name"
                        var m = Regex.Match(line, @"""([^""]+)""\s+\(audio\)");
                        if (m.Success)
                        {
                            currentDevice = new DirectShowAudioDevice { Name = m.Groups[1].Value };
                            results.Add(currentDevice);
                        }
                    }
                    else if (currentDevice != null && line.Contains("Alternative name"))
                    {
                        // The alternative-name line is bound to the last audio device, and the
                        // state resets after that. Later alternative-name lines, including those
                        // under video devices, are then ignored.
                        var m = Regex.Match(line, @"Alternative name ""([^""]+)""");
                        if (m.Success)
                        {
                            currentDevice.AlternativeName = m.Groups[1].Value;
                            currentDevice = null; // Reset state
                        }
                    }
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Measures whether a TCP connect to host:port completes within timeoutMs. It returns a
        /// user-facing message and the elapsed milliseconds, or -1 on failure.
        /// </summary>
        public static async Task<(bool success, string message, long latencyMs)> TestServerConnectionAsync(string host, int port, int timeoutMs = 3000)
        {
            // Accepts URL-like input such as a scheme, port or path and keeps only the host part.
            host = CleanHost(host);
            var sw = Stopwatch.StartNew();
            try
            {
                using var tcp = new TcpClient();
                using var cts = new CancellationTokenSource(timeoutMs);
                // The connect task is not given the token. The timeout comes from the racing delay
                // task.
                var connectTask = tcp.ConnectAsync(host, port);
                
                // Whichever finishes first decides the result. A connect still pending at the
                // timeout is reported as a timeout; one that failed first throws its own error.
                var completedTask = await Task.WhenAny(connectTask, Task.Delay(timeoutMs, cts.Token));
                // Awaiting the finished connect task rethrows its error, so a refused connection
                // reaches the catch with its real message.
                if (completedTask == connectTask) await connectTask;
                // Latency covers host name resolution plus the TCP handshake.
                if (completedTask == connectTask && tcp.Connected)
                {
                    sw.Stop();
                    return (true, $"¡Conexión exitosa al servidor {host}:{port}! (Latencia: {sw.ElapsedMilliseconds} ms)", sw.ElapsedMilliseconds);
                }
                else
                {
                    // Reached when the delay wins, or when the connect finishes without leaving
                    // the socket connected.
                    return (false, $"Tiempo de espera agotado al conectar a {host}:{port}. Revisa host, puerto o firewall.", -1);
                }
            }
            catch (Exception ex)
            {
                // The message includes the exception text. Latency is -1 for every failure.
                return (false, $"Error al conectar a {host}:{port}: {ex.Message}", -1);
            }
        }

        // =================================================================
        // START BROADCAST (Lock-free, asynchronous, thread-safe)
        // =================================================================
        public bool StartStreaming(AppSettings settings, string deviceDshowName, int captureSampleRate = 44100, int captureChannels = 2, bool isDspReload = false)
        {
            // Starts a new session and returns true once the session thread is launched, not when
            // the server has accepted. Connection results arrive later through OnLog and
            // OnStateChanged. Clearing the stop flag and cancelling any pending reconnect comes
            // first, so a countdown cannot start a second session over this one.
            _userRequestedStop = false;
            StopReconnectTimer();

            _activeSettings = settings;
            _activeDeviceName = deviceDshowName;
            // Zero or negative capture formats fall back to 44100 Hz and 2 channels. These values
            // size the pump's silence and FFmpeg's input format.
            _activeCaptureSampleRate = captureSampleRate > 0 ? captureSampleRate : 44100;
            _activeCaptureChannels = captureChannels > 0 ? captureChannels : 2;

            // Invocar el nuevo ID de sesión de forma atómica para anular hilos antiguos
            Interlocked.Increment(ref _sessionId);

            // Detener procesos previos asegurando el desacople completo
            CleanupSession();

            // This runs after cleanup, so a missing encoder leaves the engine stopped with
            // _isStreaming false.
            string? ffmpegExe = FindFFmpegPath();
            if (string.IsNullOrEmpty(ffmpegExe))
            {
                OnLog?.Invoke("ERROR: No se encontró 'ffmpeg.exe'. Colócalo junto al ejecutable.", LogLevel.Error);
                return false;
            }

            // Takes a fresh session number after cleanup. Only the thread started below holds it,
            // and IsCurrent compares against it.
            int session = Interlocked.Increment(ref _sessionId);
            _isStreaming = true;

            // A background thread does all the blocking work (probe, handshake, process start,
            // copy loop), so the caller never waits on the network.
            var sessionThread = new Thread(() => RunSession(session, settings, ffmpegExe))
            {
                IsBackground = true,
                Name = "TitanStreamSession"
            };
            sessionThread.Start();

            // True only means a session thread started. Failures arrive as log messages.
            return true;
        }

        /// <summary>
        /// Restarts with new settings while keeping the current capture format. This is a full stop
        /// and new connection, not a live change to the encoder.
        /// </summary>
        public bool RestartWithSettings(AppSettings newSettings, string deviceDshowName)
        {
            return StartStreaming(newSettings, deviceDshowName, _activeCaptureSampleRate, _activeCaptureChannels, isDspReload: true);
        }

        // =================================================================
        // STOP BROADCAST (Lock-free, asynchronous, instant UI response)
        // =================================================================
        public void StopStreaming()
        {
            // Captured before cleanup clears the flags, so the final log line appears only if
            // something was streaming or a reconnect was pending.
            bool wasActive = _isStreaming || (_reconnectTimer != null);
            // Set before the counter changes, so IsCurrent already fails for the old thread.
            // FailSession also returns early, so no reconnect is scheduled.
            _userRequestedStop = true;
            StopReconnectTimer();

            // Invalidar la sesión actual instantáneamente
            Interlocked.Increment(ref _sessionId);

            // Cleanup returns at once. Killing the process and closing the socket run on a
            // thread-pool task.
            CleanupSession();

            // Raised even when nothing was running, so listeners always end in the stopped state.
            OnStateChanged?.Invoke(false);
            if (wasActive)
            {
                OnLog?.Invoke("Transmisión finalizada correctamente por el usuario.", LogLevel.Info);
            }
        }

        // =================================================================
        // SESSION THREAD: Process lifecycle, connection, and FFmpeg forwarding
        // =================================================================
        private void RunSession(int session, AppSettings s, string ffmpegExe)
        {
            // The server address is cleaned once. Probe, handshake and log messages all use the
            // same host.
            string host = CleanHost(s.ServerHost);
            int port = s.Port;

            try
            {
                OnLog?.Invoke($"Conectando con {host}:{port}...", LogLevel.Info);

                // Step 1: Identificar el tipo de servidor de destino
                var kind = ProbeServer(host, port, out string banner);
                // After each blocking step, the thread checks whether a stop or a newer start has
                // replaced it, and if so exits without reporting anything.
                if (!IsCurrent(session)) return;

                switch (kind)
                {
                    case ServerKind.ShoutcastDnas:
                        OnLog?.Invoke($"Servidor detectado: {banner}. Usando protocolo fuente SHOUTcast (puerto {port + 1}).", LogLevel.Info);
                        break;
                    case ServerKind.Harbor:
                        OnLog?.Invoke("Servidor detectado: Puerto DJ. Usando autenticación de cuenta DJ.", LogLevel.Info);
                        break;
                    case ServerKind.Icecast:
                        OnLog?.Invoke("Servidor detectado: " + banner + ". Usando protocolo fuente Icecast.", LogLevel.Info);
                        break;
                    default:
                        // When the probe cannot tell the server type, the ServerType setting
                        // decides. "Icecast2" picks Icecast, and any other value picks the
                        // SHOUTcast port+1 protocol.
                        kind = s.ServerType.Equals("Icecast2", StringComparison.OrdinalIgnoreCase)
                            ? ServerKind.Icecast : ServerKind.ShoutcastDnas;
                        OnLog?.Invoke("No se pudo identificar el servidor; se usará el tipo seleccionado en la interfaz.", LogLevel.Warning);
                        break;
                }

                // Step 2: Conectarse al servidor de destino
                var tcp = ConnectSource(kind, host, port, s, out string connError);
                // Handshake failures are logged only for the current session. FailSession gets no
                // message here, because the error was already logged.
                if (tcp == null)
                {
                    if (IsCurrent(session)) OnLog?.Invoke(connError, LogLevel.Error);
                    FailSession(session, null);
                    return;
                }

                // A stop during the handshake leaves this socket unpublished, so it must be closed
                // here. CleanupSession cannot see it.
                if (!IsCurrent(session))
                {
                    try { tcp.Close(); } catch { }
                    return;
                }

                // Step 3: Arrancar el codificador FFmpeg
                string ffmpegArgs = BuildFFmpegArguments(s, _activeCaptureSampleRate, _activeCaptureChannels);

                // All three pipes are redirected. PCM goes in on stdin, encoded audio comes out on
                // stdout, and stderr feeds the error log.
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegExe,
                    Arguments = ffmpegArgs,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    StandardErrorEncoding = Encoding.UTF8
                };

                var proc = new Process { StartInfo = psi };
                var recentErrors = new ConcurrentQueue<string>();

                // Keeps the last 10 non-empty stderr lines as the exit reason, and forwards each
                // line to the log only while the session is current.
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        recentErrors.Enqueue(e.Data);
                        while (recentErrors.Count > 10) recentErrors.TryDequeue(out var _);

                        if (IsCurrent(session))
                        {
                            OnLog?.Invoke("[Codificador] " + e.Data, LogLevel.Warning);
                        }
                    }
                };

                try
                {
                    proc.Start();
                    // Asynchronous stderr reading keeps FFmpeg from blocking on a full stderr pipe
                    // while the thread below reads stdout.
                    proc.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke("[Error Codificador] No se pudo arrancar FFmpeg: " + ex.Message, LogLevel.Error);
                    // Socket and process are not published yet, so CleanupSession cannot release them.
                    try { tcp.Close(); } catch { }
                    proc.Dispose();
                    FailSession(session, "Error al iniciar el codificador: " + ex.Message);
                    return;
                }

                // Step 4: Streams y Audio Pump Thread
                var stdin = proc.StandardInput.BaseStream;
                // The socket's stream receives the encoder's output with no further framing, after
                // the handshake bytes already sent.
                var stdout = proc.StandardOutput.BaseStream;
                var net = tcp.GetStream();

                // Each session has its own token source, so cancelling an old pump never affects a
                // new one.
                var audioCts = new CancellationTokenSource();
                
                // Vaciar la cola de audio antes de arrancar
                while (_audioQueue.TryTake(out _)) { }
                // Starts the silence watchdog's 300 ms window from now. Otherwise a timestamp from
                // an earlier session would make the pump inject silence at once.
                _lastRealAudioUtc = DateTime.UtcNow;

                // The check and the publish sit in one lock that CleanupSession also takes. A stop
                // before this point is seen here and releases the resources locally. A stop after
                // this point finds them in the fields.
                lock (_sync)
                {
                    // The process was started but never published, so it is killed here along with
                    // its child processes.
                    if (!IsCurrent(session))
                    {
                        try { proc.Kill(true); } catch { }
                        try { tcp.Close(); } catch { }
                        return;
                    }

                    // From here on, CleanupSession owns releasing these resources.
                    _tcp = tcp;
                    _ffmpegProcess = proc;
                    _stdinStream = stdin;
                    _audioCts = audioCts;
                }

                // Web Audio PCM Audio Pump Bridge Thread (High Priority)
                _audioPumpingThread = new Thread(PumpAudioToFFmpeg)
                {
                    IsBackground = true,
                    Name = "FFmpegAudioPumpThread",
                    Priority = ThreadPriority.AboveNormal
                };
                // The tuple must match the cast inside PumpAudioToFFmpeg.
                _audioPumpingThread.Start((audioCts.Token, stdin));

                // Step 5: Consideramos la transmisión ACTIVA únicamente en este momento: sesión aceptada
                _bytesSent = 0;
                // The counters reset before on-air goes true, so the first timer tick measures
                // only this session.
                _lastBytesSent = 0;
                _streamStartTime = DateTime.UtcNow;
                // WriteAudioData starts accepting audio only now, after the pump exists and the
                // queue has been drained.
                _isOnAir = true;

                StartUptimeTimer(s);
                OnStateChanged?.Invoke(true);
                OnLog?.Invoke($"¡Conexión establecida con {host}! Transmitiendo en vivo ({s.Codec} {s.Bitrate} kbps).", LogLevel.Success);

                // Step 6: Bucle de lectura de FFmpeg → TCP
                byte[] buffer = new byte[8192];
                // Copies encoder output to the server in chunks of up to 8 KB. Read blocks until
                // FFmpeg produces data, and returns 0 once FFmpeg closes stdout, for example after
                // being killed by cleanup.
                while (IsCurrent(session))
                {
                    // A stop makes this read end or throw. The IsCurrent check afterwards tells a
                    // deliberate stop apart from a real failure.
                    int r = stdout.Read(buffer, 0, buffer.Length);
                    if (r <= 0)
                        break;

                    // A failed or timed-out socket write throws into the outer catch, which
                    // reports an interrupted connection.
                    net.Write(buffer, 0, r);
                    Interlocked.Add(ref _bytesSent, r);
                }

                // Si sale del bucle, significa que la transmisión terminó inesperadamente por el servidor o codificador local
                if (IsCurrent(session))
                {
                    string reason;
                    // An exited encoder is blamed on FFmpeg, using its last stderr lines when
                    // there are any, or one of two known exit codes, or the plain code. Otherwise
                    // the server is assumed to have closed the connection.
                    if (proc.HasExited)
                    {
                        int exitCode = proc.ExitCode;
                        // For example, two buffered lines A and B produce the summary "A | B".
                        string errorSummary = recentErrors.Count > 0 ? string.Join(" | ", recentErrors) : "";

                        if (!string.IsNullOrWhiteSpace(errorSummary))
                        {
                            reason = $"El codificador se detuvo (Código {exitCode}): {errorSummary}";
                        }
                        else if (exitCode == unchecked((int)0xC0000139)) // -1073741511
                        {
                            reason = $"El codificador se detuvo (Código 0x{exitCode:X8}): Falta una función o biblioteca del sistema en este Windows.";
                        }
                        else if (exitCode == unchecked((int)0xC0000135)) // -1073741515
                        {
                            reason = $"El codificador se detuvo (Código 0x{exitCode:X8}): Falta una DLL necesaria en el sistema operativo.";
                        }
                        else
                        {
                            reason = $"El codificador de audio se detuvo inesperadamente (Código de salida: {exitCode}).";
                        }
                    }
                    else
                    {
                        // Reached when stdout ended but the process had not yet been seen as
                        // exited.
                        reason = "El servidor de streaming cerró la conexión remota.";
                    }

                    // FailSession decides whether this thread may still clean up, report and
                    // schedule a reconnect.
                    FailSession(session, reason);
                }
            }
            catch (Exception ex)
            {
                // Errors from a session already replaced or stopped are ignored, because the newer
                // session owns the state.
                if (IsCurrent(session))
                {
                    FailSession(session, "Conexión interrumpida con el servidor: " + ex.Message);
                }
            }
        }

        // Helpers
        private bool IsCurrent(int session) => Volatile.Read(ref _sessionId) == session && !_userRequestedStop;

        /// <summary>
        /// Ends a failed session. Its outcomes are a single cleanup, a state change to false, an
        /// optional warning, and a reconnect when enabled.
        /// </summary>
        private void FailSession(int session, string? message)
        {
            // Usamos CompareExchange para garantizar que el FailSession 
            // de un hilo viejo jamás anule al hilo nuevo activo en segundo plano.
            int oldSessionId = Interlocked.CompareExchange(ref _sessionId, session + 1, session);
            // The compare-exchange moves session N to N+1 only while N is still the current value.
            // The first caller wins, and any other caller for N (or a stale thread) returns here.
            if (oldSessionId != session)
            {
                return; // Esta sesión ya no es la actual, abortar para no interferir con el hilo activo
            }

            // A user stop has already cleaned up and reported. Returning here also keeps the
            // reconnect from being scheduled.
            if (_userRequestedStop) return;

            // Incrementing the counter already made IsCurrent false, so the copy loop stops.
            // Cleanup then releases the published resources.
            CleanupSession();
            OnStateChanged?.Invoke(false);

            if (!string.IsNullOrEmpty(message))
            {
                OnLog?.Invoke(message!, LogLevel.Warning);
            }

            // Uses the settings from the most recent StartStreaming, so a reconnect reuses exactly
            // what failed.
            if (_activeSettings?.AutoReconnect ?? false)
            {
                StartAutoReconnectSchedule();
            }
        }

        /// <summary>
        /// Detaches the session's resources under the lock, then releases them on a background
        /// task. Every caller (start, stop, failure) returns without waiting on process exit.
        /// </summary>
        private void CleanupSession()
        {
            CancellationTokenSource? cts;
            TcpClient? tcp;
            Stream? stdin;
            Process? proc;

            // Swapping each field to null inside the lock hands each resource to exactly one
            // cleanup call.
            lock (_sync)
            {
                proc = _ffmpegProcess;
                _ffmpegProcess = null;

                tcp = _tcp;
                _tcp = null;

                stdin = _stdinStream;
                _stdinStream = null;

                cts = _audioCts;
                _audioCts = null;

                _isOnAir = false;
                _isStreaming = false;
            }

            // Detener y liberar el cronómetro de estadísticas en UI de inmediato
            _uptimeTimer?.Stop();
            // The stats timer is stopped at once, on the calling thread, so no more uptime events
            // fire after a stop.
            _uptimeTimer?.Dispose();
            _uptimeTimer = null;

            // Destroy process and connections in a dedicated background task to NEVER block the UI thread
            Task.Run(() =>
            {
                // Cancelling first lets the pump leave its wait before stdin is closed underneath
                // it.
                try { cts?.Cancel(); } catch { }
                // Closing the socket unblocks a session thread stuck in a network write.
                try { tcp?.Close(); } catch { }
                // Closing stdin gives FFmpeg end of input, and ends any pump write still in
                // progress.
                try { stdin?.Close(); } catch { }

                if (proc != null)
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            // Kills the whole process tree, then waits at most 500 ms before
                            // disposing, so the background task never hangs on a stuck process.
                            proc.Kill(true);
                            proc.WaitForExit(500);
                        }
                    }
                    catch { }
                    finally { try { proc.Dispose(); } catch { } }
                }

                // Disposed only after the kill, so no one still holds the token while it is
                // cancelled.
                try { cts?.Dispose(); } catch { }

                // Flush residual queue quickly
                while (_audioQueue.TryTake(out _)) { }
            });
        }

        /// <summary>
        /// Replaces any previous stats timer with a one-second timer. The timer runs on the thread
        /// pool and reports uptime and measured output rate.
        /// </summary>
        private void StartUptimeTimer(AppSettings s)
        {
            _uptimeTimer?.Stop();
            _uptimeTimer?.Dispose();

            // One-second ticks make the byte delta equal to bytes per second.
            _uptimeTimer = new System.Timers.Timer(1000); // Actualizar cada segundo
            _uptimeTimer.Elapsed += (_, _) =>
            {
                // Ignorar actualizaciones si el aire está detenido
                if (!_isOnAir) return;

                // Only this handler writes _lastBytesSent, so the difference between ticks is the
                // amount sent in the last second.
                long totalBytes = Interlocked.Read(ref _bytesSent);
                long deltaBytes = totalBytes - _lastBytesSent;
                _lastBytesSent = totalBytes;

                // Bytes por segundo a kbps: (Bytes * 8) / 1000
                double currentKbps = (deltaBytes * 8.0) / 1000.0;

                // For example, 16000 bytes in one second gives 16000*8/1000 = 128 kbps. A second
                // with no output shows the configured bitrate instead of 0.
                OnStatsUpdated?.Invoke(
                    DateTime.UtcNow - _streamStartTime,
                    currentKbps > 0 ? $"{currentKbps:0} kbps" : $"{s.Bitrate} kbps"
                );
            };
            _uptimeTimer.Start();
        }

        /// <summary>
        /// Starts a five-second countdown. When it reaches zero, it calls StartStreaming with the
        /// stored settings and capture format.
        /// </summary>
        private void StartAutoReconnectSchedule()
        {
            StopReconnectTimer();
            // Reset on every schedule, so repeated failures wait the full 5 seconds each time.
            _reconnectCountdown = 5;
            OnLog?.Invoke($"Auto-Reconexión Pro activada. Reintentando en {_reconnectCountdown} segundos...", LogLevel.Warning);
            OnReconnectStatus?.Invoke($"Reconectando en {_reconnectCountdown}s...");

            // The local timer reference lets each tick check whether it still belongs to the
            // active countdown.
            var timer = new System.Timers.Timer(1000);
            _reconnectTimer = timer;
            timer.Elapsed += (_, _) =>
            {
                // A tick that was already queued from a stopped or replaced timer sees a different
                // _reconnectTimer and does nothing.
                if (_reconnectTimer != timer) return;
                
                _reconnectCountdown--;
                if (_reconnectCountdown > 0)
                {
                    OnReconnectStatus?.Invoke($"Reconectando en {_reconnectCountdown}s...");
                    return;
                }

                // The ticks at 1 to 4 seconds report 4 down to 1. At 5 seconds the count reaches
                // 0, the timer is removed, and a retry starts.
                StopReconnectTimer();
                OnReconnectStatus?.Invoke("");
                OnLog?.Invoke("Ejecutando reintento de conexión automática...", LogLevel.Info);

                // The user stop flag is checked again, because a stop may have arrived between the
                // last tick and now.
                if (_activeSettings != null && !_userRequestedStop)
                {
                    StartStreaming(_activeSettings, _activeDeviceName ?? "", _activeCaptureSampleRate, _activeCaptureChannels);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Clears the field before stopping the timer, so its pending ticks fail the identity
        /// check. The empty status is raised only when a countdown was actually pending.
        /// </summary>
        private void StopReconnectTimer()
        {
            var timer = _reconnectTimer;
            _reconnectTimer = null;
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                OnReconnectStatus?.Invoke("");
            }
        }

        internal static string CleanHost(string? host)
        {
            string h = (host ?? "").Trim();
            // Strips a leading scheme of the form letters, digits and + . - followed by ://.
            h = Regex.Replace(h, @"^[a-zA-Z][a-zA-Z0-9+.-]*://", "");
            int slash = h.IndexOf('/');
            if (slash >= 0) h = h.Substring(0, slash);
            int colon = h.IndexOf(':');
            if (colon >= 0) h = h.Substring(0, colon);
            return h;
        }

        /// <summary>
        /// Opens a TCP connection with a bounded wait. Returns the client, or null with a
        /// user-facing error. The 6 s receive timeout makes later blocking reads fail instead of
        /// hanging.
        /// </summary>
        private static TcpClient? OpenTcp(string host, int port, int timeoutMs, out string error)
        {
            error = "";
            var client = new TcpClient
            {
                NoDelay = true,
                SendTimeout = 15000,
                ReceiveTimeout = 6000
            };

            try
            {
                // Wait returns false on timeout, and the client is closed so the pending connect
                // does not stay open.
                if (!client.ConnectAsync(host, port).Wait(timeoutMs) || !client.Connected)
                {
                    client.Close();
                    error = $"[Error Servidor] Tiempo de espera agotado conectando a {host}:{port}. Verifica que el puerto sea correcto y el servidor esté encendido.";
                    return null;
                }
                return client;
            }
            catch (Exception ex)
            {
                try { client.Close(); } catch { }
                // Task.Wait wraps connect errors in an AggregateException, so the inner message
                // holds the real socket error.
                string detail = ex.InnerException?.Message ?? ex.Message;
                error = $"[Error Servidor] No se pudo conectar a {host}:{port} ({detail}). Verifica que el puerto esté activo en tu panel.";
                return null;
            }
        }

        /// <summary>
        /// Collects the server's reply to a handshake, up to 8192 characters or until timeoutMs
        /// elapses. Timeouts and read errors end the read quietly, returning whatever was received,
        /// possibly an empty string.
        /// </summary>
        private static string ReadResponse(NetworkStream net, int timeoutMs)
        {
            var sb = new StringBuilder();
            byte[] buf = new byte[1024];
            var sw = Stopwatch.StartNew();
            net.ReadTimeout = timeoutMs;

            try
            {
                // Stops at a blank line (end of headers), at the size cap, at the timeout, or when
                // the server closes the connection.
                while (sw.ElapsedMilliseconds < timeoutMs && sb.Length < 8192)
                {
                    int r = net.Read(buf, 0, buf.Length);
                    if (r <= 0) break;
                    sb.Append(Encoding.ASCII.GetString(buf, 0, r));

                    string soFar = sb.ToString();
                    if (soFar.Contains("\r\n\r\n") || soFar.Contains("\n\n"))
                        break;

                    if (!net.DataAvailable)
                        Thread.Sleep(60);

                    // After a 60 ms pause with no more data, a reply that already contains a line
                    // break counts as complete. This catches single-line replies that never send a
                    // blank line.
                    if (!net.DataAvailable && soFar.Contains("\n"))
                        break;
                }
            }
            catch { }

            return sb.ToString();
        }

        /// <summary>
        /// Identifies the server software by sending a plain HTTP GET on a separate connection and
        /// looking for keywords in the reply. Returns Unknown when the connection fails or no
        /// keyword matches.
        /// </summary>
        private static ServerKind ProbeServer(string host, int port, out string banner)
        {
            banner = "";
            // The probe connection is disposed here and is never reused for streaming.
            using var client = OpenTcp(host, port, 5000, out _);
            if (client == null) return ServerKind.Unknown;

            try
            {
                using (var net = client.GetStream())
                {
                    // Connection: close asks the server to end the reply, so the read below can
                    // stop at end of stream.
                    byte[] headReq = Encoding.ASCII.GetBytes(
                        $"GET / HTTP/1.0\r\nHost: {host}:{port}\r\nUser-Agent: Mozilla/5.0 CydeTec\r\nConnection: close\r\n\r\n");
                    net.Write(headReq, 0, headReq.Length);

                    var sb = new StringBuilder();
                    byte[] buf = new byte[2048];
                    net.ReadTimeout = 3000;
                    try
                    {
                        int r;
                        // Reads until the server closes, about 6000 characters arrive, or the 3 s
                        // read timeout throws.
                        while (sb.Length < 6000 && (r = net.Read(buf, 0, buf.Length)) > 0)
                            sb.Append(Encoding.ASCII.GetString(buf, 0, r));
                    }
                    catch { }

                    string resp = sb.ToString();
                    var verMatch = Regex.Match(resp, @"Shoutcast[^<\r\n]*v[0-9.]+", RegexOptions.IgnoreCase);

                    // The keyword order matters. A reply mentioning both shoutcast and icecast is
                    // classified as SHOUTcast. The banner prefers the text from "Shoutcast" up to
                    // a v-number when the version pattern matches.
                    if (resp.Contains("shoutcast", StringComparison.OrdinalIgnoreCase))
                    {
                        banner = verMatch.Success ? verMatch.Value.Trim() : "SHOUTcast DNAS";
                        return ServerKind.ShoutcastDnas;
                    }
                    // Either keyword selects Harbor. ConnectSource then tries the root mount
                    // before the configured one.
                    if (resp.Contains("liquidsoap", StringComparison.OrdinalIgnoreCase)
                        || resp.Contains("harbor", StringComparison.OrdinalIgnoreCase))
                    {
                        banner = "Liquidsoap harbor";
                        return ServerKind.Harbor;
                    }
                    if (resp.Contains("icecast", StringComparison.OrdinalIgnoreCase))
                    {
                        var icMatch = Regex.Match(resp, @"Icecast[^\r\n<]*", RegexOptions.IgnoreCase);
                        banner = icMatch.Success ? icMatch.Value.Trim() : "Icecast";
                        return ServerKind.Icecast;
                    }
                }
            }
            catch { }

            return ServerKind.Unknown;
        }

        /// <summary>
        /// Splits "user:pass" at the first colon. For example, "dj1:secret" gives ("dj1", "secret",
        /// true) and "secret" gives (defaultUser, "secret", false). Null is treated as empty.
        /// </summary>
        internal static (string user, string pass, bool explicitUser) SplitCredentials(string? raw, string defaultUser)
        {
            if (raw == null) raw = "";

            int colon = raw.IndexOf(':');
            // A colon at position 0 does not count. ":pw" is returned whole as the password, with
            // the default user.
            if (colon > 0)
            {
                return (raw.Substring(0, colon).Trim(), raw.Substring(colon + 1), true);
            }
            // Only the user part is trimmed, so spaces in a password are kept.
            return (defaultUser, raw, false);
        }

        /// <summary>
        /// Blank names fall back to a fixed default, so the icy-name and ice-name headers are never
        /// empty.
        /// </summary>
        private static string GetSafeStreamName(string? rawName)
        {
            string name = (rawName ?? "").Trim();
            return string.IsNullOrWhiteSpace(name) ? "CydeTec" : name;
        }

        /// <summary>
        /// Blank genres become "Various".
        /// </summary>
        private static string GetSafeStreamGenre(string? rawGenre)
        {
            string genre = (rawGenre ?? "").Trim();
            return string.IsNullOrWhiteSpace(genre) ? "Various" : genre;
        }

        /// <summary>
        /// Normalizes the station URL sent in stream headers. Empty values and javascript:, data:
        /// or vbscript: schemes become a fixed default. Other values are forced to https.
        /// </summary>
        private static string GetSafeStreamUrl(string? rawUrl)
        {
            string url = (rawUrl ?? "").Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                return "https://radio-panel.example";
            }
            
            // The scheme checks ignore case, so "JavaScript:" is replaced as well.
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
            {
                return "https://radio-panel.example";
            }

            // Swaps an http scheme for https and keeps the rest of the address unchanged.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url.Substring(7);
            }
            else if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url.TrimStart('/');
            }

            return url;
        }

        /// <summary>
        /// Chooses the source handshake for the detected server kind. Returns a socket ready for
        /// encoded audio, or null with the last error.
        /// </summary>
        private TcpClient? ConnectSource(ServerKind kind, string host, int port, AppSettings s, out string error)
        {
            // The SHOUTcast path uses its own password-line protocol on port+1, so the mount and
            // user settings do not apply.
            if (kind == ServerKind.ShoutcastDnas)
            {
                return ConnectShoutcastV1(host, port, s, out error);
            }

            // Icecast-style servers use HTTP Basic credentials. Without an explicit user, "source"
            // is the user name.
            var (user, pass, _) = SplitCredentials(s.Password, "source");
            var candidates = new List<string>();
            string mount = string.IsNullOrWhiteSpace(s.Mountpoint)
                ? ""
                : (s.Mountpoint.StartsWith("/") ? s.Mountpoint.Trim() : "/" + s.Mountpoint.Trim());

            // Harbor tries the root mount first, then the configured mount when it differs.
            // Icecast tries only the configured mount, or /live when none is set.
            if (kind == ServerKind.Harbor)
            {
                candidates.Add("/");
                if (mount != "" && mount != "/")
                    candidates.Add(mount);
            }
            else
            {
                // For example, a Mountpoint of "stream" becomes "/stream". An empty one falls back
                // to "/live".
                candidates.Add(mount != "" ? mount : "/live");
            }

            error = "";
            // Moves on to the next candidate only after a 404 for a missing mount. Errors such as
            // bad credentials stop at once, since another mount would fail the same way.
            foreach (string mp in candidates)
            {
                var tcp = ConnectIcecastSource(host, port, mp, user, pass, s, out error, out bool mountMissing);
                if (tcp != null) return tcp;

                if (!mountMissing)
                    break;
            }
            return null;
        }

        /// <summary>
        /// Runs the SHOUTcast v1 source handshake on port+1: a password line, an OK reply, then
        /// icy-* metadata headers. After that the socket carries raw encoded audio.
        /// </summary>
        private TcpClient? ConnectShoutcastV1(string host, int port, AppSettings s, out string error)
        {
            // Source clients for this protocol connect one port above the listener port given in
            // settings.
            int sourcePort = port + 1;
            var tcp = OpenTcp(host, sourcePort, 6000, out error);
            if (tcp == null) return null;

            try
            {
                string src = s.Password ?? "";
                var (user, pass, explicitUser) = SplitCredentials(src, "");

                // For example, "admin:pw" and "source:pw" send only "pw". Any other user, such as
                // "dj:pw", is sent whole as the password line.
                if (explicitUser && (user.Equals("admin", StringComparison.OrdinalIgnoreCase) || user.Equals("source", StringComparison.OrdinalIgnoreCase)))
                {
                    src = pass;
                }

                var net = tcp.GetStream();
                // The password is sent as a single line ending in CRLF. No user name field exists
                // in this protocol.
                byte[] passLine = Encoding.UTF8.GetBytes(src + "\r\n");
                net.Write(passLine, 0, passLine.Length);

                string resp = ReadResponse(net, 6000);
                // Any reply that begins with OK, ignoring leading whitespace and case, is
                // accepted.
                bool accepted = resp.TrimStart().StartsWith("OK", StringComparison.OrdinalIgnoreCase);

                if (!accepted)
                {
                    tcp.Close();
                    if (resp.Contains("Invalid Password", StringComparison.OrdinalIgnoreCase))
                        error = "[Error Servidor 401] Contraseña de emisión incorrecta. Revisa la contraseña de tu cuenta SHOUTcast.";
                    else if (resp.Contains("in use", StringComparison.OrdinalIgnoreCase) || resp.Contains("already", StringComparison.OrdinalIgnoreCase))
                        error = "[Error Servidor 403] Ya hay otra fuente transmitiendo en este servidor (AutoDJ u otro locutor).";
                    else
                        error = "[Error Servidor] El servidor SHOUTcast rechazó la conexión: " + resp.Trim();
                    return null;
                }

                // Codec names starting with AAC or HE-AAC are announced as audio/aacp. Everything
                // else is announced as MP3.
                string contentType = (s.Codec.StartsWith("AAC", StringComparison.OrdinalIgnoreCase) || s.Codec.StartsWith("HE-AAC", StringComparison.OrdinalIgnoreCase))
                    ? "audio/aacp" : "audio/mpeg";

                // The final blank line ends the metadata. The next bytes on the socket are the
                // encoder output from the copy loop.
                string icy =
                    $"icy-name:{GetSafeStreamName(s.StreamName)}\r\n" +
                    $"icy-genre:{GetSafeStreamGenre(s.StreamGenre)}\r\n" +
                    "icy-pub:1\r\n" +
                    $"icy-br:{s.Bitrate}\r\n" +
                    $"icy-url:{GetSafeStreamUrl(s.StreamUrl)}\r\n" +
                    $"content-type:{contentType}\r\n\r\n";

                byte[] icyBytes = Encoding.UTF8.GetBytes(icy);
                net.Write(icyBytes, 0, icyBytes.Length);

                return tcp;
            }
            catch (Exception ex)
            {
                try { tcp.Close(); } catch { }
                error = "[Error Servidor] Falló la negociación SHOUTcast: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Sends an HTTP SOURCE request to the mount with Basic auth and ice-* metadata. It accepts
        /// a 200 status or a plain OK reply. mountMissing tells ConnectSource whether trying
        /// another mount might help.
        /// </summary>
        private TcpClient? ConnectIcecastSource(string host, int port, string mount, string user, string pass, AppSettings s, out string error, out bool mountMissing)
        {
            mountMissing = false;
            var tcp = OpenTcp(host, port, 6000, out error);
            if (tcp == null) return null;

            try
            {
                // The codec names must match exactly here. Any unmatched codec is announced as
                // MP3.
                string contentType = s.Codec switch
                {
                    "OPUS" => "audio/ogg",
                    "AAC-LC" or "HE-AAC v1" or "HE-AAC v2" => "audio/aac",
                    _ => "audio/mpeg"
                };

                string safeName = GetSafeStreamName(s.StreamName);
                string safeGenre = GetSafeStreamGenre(s.StreamGenre);
                string safeUrl = GetSafeStreamUrl(s.StreamUrl);
                string safeDesc = !string.IsNullOrWhiteSpace(s.StreamDescription) ? s.StreamDescription.Trim() : safeName;

                // Basic auth is Base64 of "user:pass" in UTF-8.
                string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
                string head =
                    $"SOURCE {mount} HTTP/1.0\r\n" +
                    $"Host: {host}:{port}\r\n" +
                    $"Authorization: Basic {auth}\r\n" +
                    "User-Agent: CydeTec/1.1\r\n" +
                    "Content-Type: " + contentType + "\r\n" +
                    "ice-name: " + safeName + "\r\n" +
                    "ice-description: " + safeDesc + "\r\n" +
                    "ice-genre: " + safeGenre + "\r\n" +
                    "ice-url: " + safeUrl + "\r\n" +
                    "ice-public: 1\r\n" +
                    $"ice-audio-info: bitrate={s.Bitrate}\r\n\r\n";

                var net = tcp.GetStream();
                byte[] headBytes = Encoding.UTF8.GetBytes(head);
                net.Write(headBytes, 0, headBytes.Length);

                string resp = ReadResponse(net, 6000);

                // Status code check
                var m = Regex.Match(resp, @"^HTTP/\d\.\d\s+(\d{3})");
                // A reply without an HTTP status line gives code 0. It is accepted only if it
                // starts with OK, and otherwise falls to the generic error.
                int code = m.Success ? int.Parse(m.Groups[1].Value) : 0;

                // On success the socket stays open, with the reply already consumed, so encoded
                // audio follows right after.
                if (code == 200 || resp.TrimStart().StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                    return tcp;

                tcp.Close();
                switch (code)
                {
                    case 401:
                        error = $"[Error Servidor 401] Usuario o contraseña incorrectos (usuario: \"{user}\"). Para cuentas DJ escribe la contraseña como usuario:contraseña.";
                        break;
                    case 403:
                        error = "[Error Servidor 403] Acceso denegado: ya hay otra fuente conectada o el usuario no tiene permiso.";
                        break;
                    case 404:
                        // Only a 404 allows the caller to try its next candidate mount.
                        mountMissing = true;
                        error = $"[Error Servidor 404] Punto de montaje \"{mount}\" no encontrado.";
                        break;
                    default:
                        error = string.IsNullOrWhiteSpace(resp)
                            ? "[Error Servidor] El servidor cerró la conexión sin responder. Verifica el tipo de servidor y el puerto."
                            : $"[Error Servidor] Respuesta inesperada: " + resp.Split('\n')[0].Trim();
                        break;
                }
                return null;
            }
            catch (Exception ex)
            {
                try { tcp.Close(); } catch { }
                error = "[Error Servidor] Falló la negociación con el servidor: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds FFmpeg arguments that read raw 16-bit little-endian PCM from stdin at the capture
        /// format and write the encoded stream to stdout. The output channel count and sample rate
        /// come from settings.
        /// </summary>
        private static string BuildFFmpegArguments(AppSettings s, int inSampleRate, int inChannels)
        {
            // A missing or zero sample rate becomes 44100. Any Channels value other than "Mono"
            // gives stereo output.
            int sampleRate = s.SampleRate > 0 ? s.SampleRate : 44100;
            int channels = s.Channels.Equals("Mono", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

            // AAC variants use FFmpeg's aac encoder in ADTS framing. OPUS always outputs 48000 Hz
            // in Ogg. Every other codec becomes MP3 with no ID3 tag and no Xing header.
            string codecArgs = s.Codec switch
            {
                "AAC-LC" or "HE-AAC v1" or "HE-AAC v2" =>
                    $"-c:a aac -b:a {s.Bitrate}k -ar {sampleRate} -f adts",
                "OPUS" =>
                    $"-c:a libopus -b:a {s.Bitrate}k -ar 48000 -f ogg",
                _ =>
                    $"-c:a libmp3lame -b:a {s.Bitrate}k -ar {sampleRate} -id3v2_version 0 -write_xing 0 -f mp3"
            };

            // For example, capture 48000 Hz stereo with MP3 at 128 kbps and 44100 Hz gives input
            // "-f s16le -ar 48000 -ac 2 -i pipe:0" and output "-ac 2 -c:a libmp3lame -b:a 128k -ar
            // 44100". FFmpeg does the resampling. -flush_packets 1 pushes each packet to stdout at
            // once.
            return $"-hide_banner -loglevel error -nostats -f s16le -ar {inSampleRate} -ac {inChannels} -i pipe:0 -ac {channels} {codecArgs} -flush_packets 1 pipe:1";
        }

        /// <summary>
        /// Disposing stops any stream and cancels a pending reconnect. Listeners receive
        /// OnStateChanged(false).
        /// </summary>
        public void Dispose()
        {
            StopStreaming();
        }

        /// <summary>
        /// Unknown comes from a failed probe or a reply with no matching keyword. RunSession then
        /// picks a kind from the settings.
        /// </summary>
        private enum ServerKind { Unknown, ShoutcastDnas, Icecast, Harbor }
    }
}
