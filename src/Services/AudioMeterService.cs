/*
 * Captures 16-bit PCM from a WaveIn device through NAudio, runs each block through an in-place
 * stereo chain of filters, automatic gain, output gain and a limiter, and reports peak meters.
 * StartMonitoring opens a device under _waveLock, trying several formats with retries, and wires
 * DataAvailable and RecordingStopped. OnDataAvailable widens mono to interleaved stereo and hands
 * the bytes to ProcessFrames. ProcessFrames measures the raw input peak, rewrites every frame,
 * forwards the processed buffer through OnAudioDataAvailable, then raises LevelUpdated with
 * decaying peaks and dB readings. Filter settings take effect only after UpdateFilters or
 * ApplyPreset, while the Dsp switches are read at the start of each block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.Wave;

namespace CydeTec.Services
{
    public class AudioMeterService : IDisposable
    {
        /// <summary>
        /// Current capture device, null when idle; it is replaced or cleared only while _waveLock
        /// is held, and OnRecordingStopped compares the sender against it to ignore events from
        /// devices already replaced.
        /// </summary>
        private WaveInEvent? _waveIn;
        /// <summary>
        /// Serializes StartMonitoring, StopMonitoring and the restart task; the per-block DSP in
        /// ProcessFrames runs without taking it.
        /// </summary>
        private readonly object _waveLock = new object();
        /// <summary>
        /// Device number of the open capture, -1 when none; StartMonitoring compares against it to
        /// avoid reopening the same device.
        /// </summary>
        private int _currentDeviceIndex = -1;

        // Variables pico Entrada (L/R)
        private float _inCurrentPeakL = 0f;
        /// <summary>
        /// Each channel holds its own value across blocks; a block raises it at once to a higher
        /// peak or lowers it by _decayRate.
        /// </summary>
        private float _inCurrentPeakR = 0f;

        // Variables pico Salida (L/R)
        private float _outCurrentPeakL = 0f;
        /// <summary>
        /// Output peaks are measured after the full chain and final clip, so they stay at or below
        /// 0.999.
        /// </summary>
        private float _outCurrentPeakR = 0f;

        /// <summary>
        /// Linear amount subtracted per processed block, not per second; with the 50 ms buffers
        /// opened by StartMonitoring, about 20 blocks a second, a full-scale peak falls to zero in
        /// about 46 blocks, roughly 2.3 s.
        /// </summary>
        private const float _decayRate = 0.022f;

        // Buffer de conversión mono -> estéreo
        private byte[]? _stereoBuffer;

        /// <summary>
        /// Raised once per processed block on the thread delivering capture data, after
        /// OnAudioDataAvailable.
        /// </summary>
        public event EventHandler<AudioLevelEventArgs>? LevelUpdated;

        // Callback para transmitir el audio capturado
        public Action<byte[], int, int>? OnAudioDataAvailable { get; set; }

        // PARÁMETROS TR EDITABLES DE LA CAPTURA Y DSP INTERNOS
        public float InputGainDb { get; set; } = 0f;

        /// <summary>
        /// The four switches are copied into locals at the start of each block, so a change takes
        /// effect at the next block boundary.
        /// </summary>
        public bool DspHighPass { get; set; } = true;
        /// <summary>
        /// Gates all four EQ stages together (bass, warmth, mid and treble); ApplyPreset maps
        /// preset.EqEnabled onto it.
        /// </summary>
        public bool DspWarmth { get; set; } = true;
        public bool DspAgc { get; set; } = true;
        public bool DspLimiter { get; set; } = true;

        /// <summary>
        /// Gain and frequency properties are read only by UpdateFilters, so setting one alone
        /// leaves the filters unchanged until UpdateFilters or ApplyPreset runs.
        /// </summary>
        public float BassGainDb { get; set; } = 3.0f;
        public float WarmthGainDb { get; set; } = 1.5f;
        public float MidGainDb { get; set; } = 2.0f;
        public float TrebleGainDb { get; set; } = 2.5f;
        /// <summary>
        /// Values of 10 or below are replaced with 30 when the filters are rebuilt.
        /// </summary>
        public float HighPassFreq { get; set; } = 30.0f;
        /// <summary>
        /// Clamped to 0.4..2.5 per frame and multiplied into the AGC target level of 0.7.
        /// </summary>
        public float AgcDrive { get; set; } = 1.3f;
        /// <summary>
        /// Used only by the limiter, which clamps it to -6..-0.1 dB every frame.
        /// </summary>
        public float LimiterCeilingDb { get; set; } = -0.5f;

        // DSP: Filtros IIR estéreo y estados de AGC/Compresor
        private float _activeSampleRate = 44100f;
        /// <summary>
        /// Separate left and right instances keep each channel's filter history apart;
        /// UpdateFilters gives each pair identical settings.
        /// </summary>
        private readonly BiquadFilter _hpL = new BiquadFilter(), _hpR = new BiquadFilter();
        private readonly BiquadFilter _bassL = new BiquadFilter(), _bassR = new BiquadFilter();
        private readonly BiquadFilter _warmthBodyL = new BiquadFilter(), _warmthBodyR = new BiquadFilter();
        private readonly BiquadFilter _midL = new BiquadFilter(), _midR = new BiquadFilter();
        private readonly BiquadFilter _trebleL = new BiquadFilter(), _trebleR = new BiquadFilter();

        /// <summary>
        /// AGC gains start at unity and glide toward a target; together with the envelopes they
        /// carry over between blocks and across device restarts, since nothing resets them.
        /// </summary>
        private float _agcGainL = 1f, _agcGainR = 1f;
        /// <summary>
        /// Envelopes start at 0.5, so with the default drive of 1.3 the first target gain is 0.7 ×
        /// 1.3 / 0.5 = 1.82.
        /// </summary>
        private float _envL = 0.5f, _envR = 0.5f;

        public AudioMeterService()
        {
            // Configures the filters for 44100 Hz before any device opens; StartMonitoring
            // reconfigures them for the rate actually opened.
            InitFilters(44100f);
        }

        /// <summary>
        /// Rebuilds all ten filters from the current properties, passing fixed frequencies of 90,
        /// 250, 3500 and 10000 and fixed Q values; only the gains and the high-pass cutoff come
        /// from properties.
        /// </summary>
        public void UpdateFilters()
        {
            // Falls back to 44100 when no positive rate has been recorded.
            float sr = _activeSampleRate > 0 ? _activeSampleRate : 44100f;
            float hpFreq = HighPassFreq > 10f ? HighPassFreq : 30f;

            _hpL.SetHighPass(hpFreq, sr, 0.7071f);
            _hpR.SetHighPass(hpFreq, sr, 0.7071f);

            _bassL.SetLowShelf(90f, sr, BassGainDb, 0.7071f);
            _bassR.SetLowShelf(90f, sr, BassGainDb, 0.7071f);

            _warmthBodyL.SetPeaking(250f, sr, WarmthGainDb, 0.8f);
            _warmthBodyR.SetPeaking(250f, sr, WarmthGainDb, 0.8f);

            _midL.SetPeaking(3500f, sr, MidGainDb, 0.9f);
            _midR.SetPeaking(3500f, sr, MidGainDb, 0.9f);

            _trebleL.SetHighShelf(10000f, sr, TrebleGainDb, 0.7071f);
            _trebleR.SetHighShelf(10000f, sr, TrebleGainDb, 0.7071f);
        }

        private void InitFilters(float sampleRate)
        {
            _activeSampleRate = sampleRate;
            UpdateFilters();
        }

        /// <summary>
        /// Copies every DSP setting from the preset and rebuilds the filters once at the end;
        /// InputGainDb is not part of the preset and keeps its value.
        /// </summary>
        public void ApplyPreset(Models.DspPreset preset)
        {
            DspHighPass = preset.HighPass;
            HighPassFreq = preset.HighPassFreq;
            DspWarmth = preset.EqEnabled;
            BassGainDb = preset.BassGainDb;
            WarmthGainDb = preset.WarmthGainDb;
            MidGainDb = preset.MidGainDb;
            TrebleGainDb = preset.TrebleGainDb;
            DspAgc = preset.AgcEnabled;
            AgcDrive = preset.AgcDrive;
            DspLimiter = preset.LimiterEnabled;
            LimiterCeilingDb = preset.LimiterCeilingDb;
            UpdateFilters();
        }

        /// <summary>
        /// Static and needs no open device. Each device is probed in its own try, so a failing
        /// entry is skipped; if enumeration itself throws, whatever was gathered so far is
        /// returned, possibly an empty list.
        /// </summary>
        public static List<AudioDeviceItem> GetInputDevices()
        {
            var list = new List<AudioDeviceItem>();
            try
            {
                // Enumeramos todos los dispositivos de captura disponibles
                int capCount = WaveIn.DeviceCount;
                for (int n = 0; n < capCount; n++)
                {
                    try
                    {
                        var cap = WaveIn.GetCapabilities(n);
                        string name = cap.ProductName;
                        // DeviceNumber is the WaveIn index later passed to StartMonitoring;
                        // DshowName repeats the product name.
                        list.Add(new AudioDeviceItem 
                        { 
                            DeviceNumber = n, 
                            Name = name, 
                            DshowName = name 
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Stays true between a driver error and the automatic restart, because _waveIn is cleared
        /// only once the restart task stops it.
        /// </summary>
        public bool IsMonitoring => _waveIn != null;
        /// <summary>
        /// Report 44100 Hz and 2 channels when idle. CaptureChannels gives the device format, which
        /// can be 1 even though OnAudioDataAvailable always receives interleaved stereo.
        /// </summary>
        public int CaptureSampleRate => _waveIn?.WaveFormat.SampleRate ?? 44100;
        public int CaptureChannels => _waveIn?.WaveFormat.Channels ?? 2;

        /// <summary>
        /// StartMonitoring raises this while it still holds _waveLock.
        /// </summary>
        public event Action<string, bool>? OnAudioDeviceStatus;

        /// <summary>
        /// Returns true once some format started on the requested device or on device 0, false
        /// otherwise; status text is reported through OnAudioDeviceStatus either way.
        /// </summary>
        public bool StartMonitoring(int deviceIndex)
        {
            lock (_waveLock)
            {
                // When the same device is already running nothing is reopened. The check uses the
                // raw argument, so an out-of-range index that was earlier mapped to 0 does not
                // match and device 0 is reopened.
                if (_waveIn != null && _currentDeviceIndex == deviceIndex)
                    return true;

                // Any open capture is closed first, so only one WaveInEvent exists at a time.
                StopMonitoringInternal();

                int totalDevices = WaveIn.DeviceCount;
                if (totalDevices == 0)
                {
                    OnAudioDeviceStatus?.Invoke("No se detectaron dispositivos de captura de audio en Windows.", false);
                    return false;
                }

                // Out-of-range indexes, including -1, fall back to the first device.
                if (deviceIndex < 0 || deviceIndex >= totalDevices)
                    deviceIndex = 0;

                int capChannels = 2;
                try
                {
                    var cap = WaveIn.GetCapabilities(deviceIndex);
                    // Capabilities only decide which channel count is tried first; if the query
                    // throws, the stereo-first order is kept.
                    capChannels = (cap.Channels >= 2) ? 2 : 1;
                }
                catch { }

                // Formatos ordenados por prioridad de compatibilidad nativa de Windows
                var formatsToTry = new List<WaveFormat>();
                // Both orders hold the same four formats, 16-bit at 44100 and 48000 Hz in mono and
                // stereo; only the preference changes, e.g. a mono device tries 44100 mono first
                // and 48000 stereo last.
                if (capChannels >= 2)
                {
                    formatsToTry.Add(new WaveFormat(44100, 16, 2));
                    formatsToTry.Add(new WaveFormat(48000, 16, 2));
                    formatsToTry.Add(new WaveFormat(44100, 16, 1));
                    formatsToTry.Add(new WaveFormat(48000, 16, 1));
                }
                else
                {
                    formatsToTry.Add(new WaveFormat(44100, 16, 1));
                    formatsToTry.Add(new WaveFormat(48000, 16, 1));
                    formatsToTry.Add(new WaveFormat(44100, 16, 2));
                    formatsToTry.Add(new WaveFormat(48000, 16, 2));
                }

                bool started = false;
                Exception? lastEx = null;

                // 3 Reintentos iterativos: algunos drivers bloquean el buffer la primera vez
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // Each pass stops at the first format that starts. The 50 ms pause follows
                    // every failed pass, including the third, so a total failure sleeps about 150
                    // ms with the lock held before the fallback.
                    foreach (var fmt in formatsToTry)
                    {
                        if (started) break;
                        try
                        {
                            _waveIn = new WaveInEvent
                            {
                                DeviceNumber = deviceIndex,
                                WaveFormat = fmt,
                                BufferMilliseconds = 50
                            };
                            _waveIn.DataAvailable += OnDataAvailable;
                            _waveIn.RecordingStopped += OnRecordingStopped;
                            // Fields are set only after StartRecording returns, so a throw leaves
                            // _currentDeviceIndex at -1.
                            _waveIn.StartRecording();
                            _currentDeviceIndex = deviceIndex;
                            // Reconfigures the filters for the opened format's rate, 44100 or
                            // 48000.
                            InitFilters(fmt.SampleRate);
                            started = true;
                            OnAudioDeviceStatus?.Invoke($"Captura de audio iniciada en tarjeta #{deviceIndex} ({fmt.SampleRate} Hz, {fmt.Channels} ch)", true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // The failed instance is disposed and the next format is tried; lastEx
                            // keeps the most recent error for the status messages.
                            lastEx = ex;
                            _waveIn?.Dispose();
                            _waveIn = null;
                            _currentDeviceIndex = -1;
                        }
                    }
                    if (started) break;
                    // Pausa de 50 ms entre reintentos para estabilidad del driver
                    System.Threading.Thread.Sleep(50);
                }

                // Fallback makes a single pass over the formats on device 0 and is skipped when
                // device 0 was itself the request.
                if (!started && deviceIndex != 0 && WaveIn.DeviceCount > 0)
                {
                    OnAudioDeviceStatus?.Invoke($"Tarjeta #{deviceIndex} no respondió ({lastEx?.Message}). Probando tarjeta por defecto #0...", false);
                    foreach (var fmt in formatsToTry)
                    {
                        if (started) break;
                        try
                        {
                            _waveIn = new WaveInEvent
                            {
                                DeviceNumber = 0,
                                WaveFormat = fmt,
                                BufferMilliseconds = 50
                            };
                            _waveIn.DataAvailable += OnDataAvailable;
                            _waveIn.RecordingStopped += OnRecordingStopped;
                            _waveIn.StartRecording();
                            _currentDeviceIndex = 0;
                            InitFilters(fmt.SampleRate);
                            started = true;
                            OnAudioDeviceStatus?.Invoke($"Captura de respaldo iniciada en tarjeta #0 ({fmt.SampleRate} Hz, {fmt.Channels} ch)", true);
                            break;
                        }
                        catch
                        {
                            // Errors here do not update lastEx, so the final message still shows
                            // the requested device's last error.
                            _waveIn?.Dispose();
                            _waveIn = null;
                            _currentDeviceIndex = -1;
                        }
                    }
                }

                if (!started)
                {
                    OnAudioDeviceStatus?.Invoke($"No se pudo inicializar la captura de audio: {lastEx?.Message}", false);
                }

                return started;
            }
        }

        public void StopMonitoring()
        {
            lock (_waveLock)
            {
                StopMonitoringInternal();
            }
        }

        /// <summary>
        /// Caller must hold _waveLock.
        /// </summary>
        private void StopMonitoringInternal()
        {
            if (_waveIn != null)
            {
                try
                {
                    // Handlers are removed before StopRecording, so the stop it triggers never
                    // reaches OnRecordingStopped and cannot schedule a restart.
                    _waveIn.DataAvailable -= OnDataAvailable;
                    _waveIn.RecordingStopped -= OnRecordingStopped;
                    _waveIn.StopRecording();
                    _waveIn.Dispose();
                }
                catch { }
                finally
                {
                    // Cleared in finally, so the service reads as idle even if stopping or
                    // disposing threw.
                    _waveIn = null;
                    _currentDeviceIndex = -1;
                }
                // The pause happens only when a device was actually closed, before the caller can
                // open the next one.
                System.Threading.Thread.Sleep(30);
            }
        }

        /// <summary>
        /// Restarts capture only when recording ended with an error and the sender is still the
        /// current device; deliberate stops arrive after the handlers are removed.
        /// </summary>
        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception != null && sender == _waveIn)
            {
                // Index is read now because the restart happens after StopMonitoringInternal has
                // reset the field to -1.
                int idx = _currentDeviceIndex;
                OnAudioDeviceStatus?.Invoke($"La captura de la tarjeta #{idx} se detuvo ({e.Exception.Message}). Reiniciando...", false);
                
                // Restart runs on the thread pool rather than inside the handler.
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(150);
                    lock (_waveLock)
                    {
                        // If StartMonitoring or StopMonitoring replaced or cleared the device
                        // during the 150 ms wait, the restart is abandoned.
                        if (sender != _waveIn) return;
                        StopMonitoringInternal();
                    }
                    // Runs after the lock is released, and StartMonitoring takes it again; with
                    // _waveIn now null, its early return for the same device does not apply.
                    StartMonitoring(idx < 0 ? 0 : idx);
                });
            }
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Channel count comes from the sender's own format, then the current device, then 2.
            int channels = (sender is WaveInEvent wie) ? wie.WaveFormat.Channels : _waveIn?.WaveFormat.Channels ?? 2;
            int bytesRecorded = e.BytesRecorded;
            if (bytesRecorded == 0) return;

            if (channels == 1)
            {
                // Example: 100 mono bytes are 50 samples and need 200 stereo bytes; an odd
                // trailing byte is dropped by the division.
                int sampleCount = bytesRecorded / 2;
                int stereoBytesRequired = sampleCount * 4;

                if (_stereoBuffer == null || _stereoBuffer.Length < stereoBytesRequired)
                {
                    // Allocated at twice the required size so slightly larger later blocks reuse
                    // it; the array is shared between blocks, so each new block overwrites what
                    // OnAudioDataAvailable received before.
                    _stereoBuffer = new byte[stereoBytesRequired * 2];
                }

                for (int i = 0; i < sampleCount; i++)
                {
                    byte lo = e.Buffer[i * 2];
                    byte hi = e.Buffer[i * 2 + 1];
                    int stereoOffset = i * 4;

                    // Each little-endian 16-bit sample fills both the left and the right slot of a
                    // 4-byte frame.
                    _stereoBuffer[stereoOffset]     = lo;
                    _stereoBuffer[stereoOffset + 1] = hi;
                    _stereoBuffer[stereoOffset + 2] = lo; // R = L
                    _stereoBuffer[stereoOffset + 3] = hi;
                }

                ProcessFrames(_stereoBuffer, 0, stereoBytesRequired);
            }
            else
            {
                // Stereo blocks are processed in place in NAudio's own buffer.
                ProcessFrames(e.Buffer, 0, bytesRecorded);
            }
        }

        /// <summary>
        /// Expects interleaved 16-bit little-endian stereo; every complete 4-byte frame is
        /// overwritten with the processed sample, and the same array is then forwarded.
        /// </summary>
        private void ProcessFrames(byte[] buffer, int offset, int byteCount)
        {
            float currentMaxL = 0f;
            float currentMaxR = 0f;
            float outMaxL = 0f;
            float outMaxR = 0f;

            // Example: InputGainDb 6 gives 10^(6/20) ≈ 1.995, and 0 gives 1.
            var gain_lin = MathF.Pow(10f, InputGainDb / 20f);

            var doHP = DspHighPass;
            var doEq = DspWarmth;
            var doAgc = DspAgc;
            var doLimiter = DspLimiter;

            for (int i = 0; i < byteCount; i += 4)
            {
                // A trailing partial frame of 1 to 3 bytes is left untouched but still forwarded
                // within byteCount.
                if (i + 3 >= byteCount) break;

                // Casting to short restores the sign, e.g. bytes 0x00 then 0x80 read as -32768.
                short rawL = (short)(buffer[i] | (buffer[i + 1] << 8));
                short rawR = (short)(buffer[i + 2] | (buffer[i + 3] << 8));

                // Dividing by 32768 maps samples to -1 up to just under 1.
                float sampleL = rawL / 32768f;
                float sampleR = rawR / 32768f;

                // The input meter uses the raw signal, before any filter or gain.
                float absL = MathF.Abs(sampleL);
                float absR = MathF.Abs(sampleR);
                if (absL > currentMaxL) currentMaxL = absL;
                if (absR > currentMaxR) currentMaxR = absR;

                float pL = sampleL;
                float pR = sampleR;

                // 1. HIGHPASS
                if (doHP)
                {
                    pL = _hpL.Process(pL);
                    pR = _hpR.Process(pR);
                }

                // 2. EQUALIZER BROADCAST
                if (doEq)
                {
                    pL = _bassL.Process(pL);
                    pR = _bassR.Process(pR);
                    pL = _warmthBodyL.Process(pL);
                    pR = _warmthBodyR.Process(pR);
                    pL = _midL.Process(pL);
                    pR = _midR.Process(pR);
                    pL = _trebleL.Process(pL);
                    pR = _trebleR.Process(pR);
                }

                // 3. AGC (Nivelador de voz automático)
                if (doAgc)
                {
                    float rL = MathF.Abs(pL), rR = MathF.Abs(pR);

                    // Ataque rápido / liberación lenta del seguidor de amplitud envolvente
                    if (rL > _envL) _envL += 0.002f * (rL - _envL);
                    else _envL += 0.00006f * (rL - _envL);

                    // At 44100 Hz the 0.002 attack coefficient gives a time constant of about 500
                    // samples (11 ms), and the 0.00006 release about 16700 samples (0.38 s).
                    if (rR > _envR) _envR += 0.002f * (rR - _envR);
                    else _envR += 0.00006f * (rR - _envR);

                    float driveClamp = Math.Clamp(AgcDrive, 0.4f, 2.5f);
                    // Target is 0.7 × drive divided by the envelope, clamped to 0.5..2.8; e.g.
                    // drive 1.3 with envelope 0.65 gives 1.4, while envelope 0.2 would give 4.55
                    // and is capped at 2.8. At an envelope of 0.02 or less the target is unity, so
                    // near-silence is not boosted.
                    float targetL = _envL > 0.02f ? Math.Clamp((0.7f * driveClamp) / _envL, 0.5f, 2.8f) : 1f;
                    float targetR = _envR > 0.02f ? Math.Clamp((0.7f * driveClamp) / _envR, 0.5f, 2.8f) : 1f;

                    // Gain moves 0.0002 of the way to its target per frame, a time constant of
                    // about 5000 frames, roughly 0.11 s at 44100 Hz.
                    _agcGainL += 0.0002f * (targetL - _agcGainL);
                    _agcGainR += 0.0002f * (targetR - _agcGainR);

                    pL *= _agcGainL;
                    pR *= _agcGainR;
                }

                // Aplicar preamplificación / master volume post-efectos
                pL *= gain_lin;
                // Gain is applied after AGC, so the AGC envelope never sees it.
                pR *= gain_lin;

                // 4. LIMITADOR DE PICO INSTANTÁNEO
                if (doLimiter)
                {
                    // Default ceiling of -0.5 dB gives a linear limit of about 0.944.
                    float limLin = MathF.Pow(10f, Math.Clamp(LimiterCeilingDb, -6f, -0.1f) / 20f);
                    float maxAbs = MathF.Max(MathF.Abs(pL), MathF.Abs(pR));
                    if (maxAbs > limLin)
                    {
                        // Both channels share one ratio, which keeps their balance; e.g. limit
                        // 0.944 with pL 1.2 and pR 0.6 gives ratio 0.787, so pL becomes 0.944 and
                        // pR 0.472.
                        float redux = limLin / maxAbs;
                        pL *= redux;
                        pR *= redux;
                    }
                }

                // Hard clip final de seguridad
                pL = Math.Clamp(pL, -0.999f, 0.999f);
                pR = Math.Clamp(pR, -0.999f, 0.999f);

                // 0.999 × 32767 truncates to 32734, so the conversion to short stays in range.
                short outL = (short)(pL * 32767f);
                short outR = (short)(pR * 32767f);

                // Written back little-endian over the input frame.
                buffer[i] = (byte)(outL & 0xFF);
                buffer[i + 1] = (byte)((outL >> 8) & 0xFF);
                buffer[i + 2] = (byte)(outR & 0xFF);
                buffer[i + 3] = (byte)((outR >> 8) & 0xFF);

                // The output meter reads the fully processed, clipped values.
                float outSampleAbsL = MathF.Abs(pL);
                float outSampleAbsR = MathF.Abs(pR);
                if (outSampleAbsL > outMaxL) outMaxL = outSampleAbsL;
                if (outSampleAbsR > outMaxR) outMaxR = outSampleAbsR;
            }

            // A block peak at or above the held value replaces it at once; otherwise the held
            // value drops by _decayRate, never below zero.
            if (currentMaxL >= _inCurrentPeakL) _inCurrentPeakL = currentMaxL;
            else _inCurrentPeakL = Math.Max(0f, _inCurrentPeakL - _decayRate);

            if (currentMaxR >= _inCurrentPeakR) _inCurrentPeakR = currentMaxR;
            else _inCurrentPeakR = Math.Max(0f, _inCurrentPeakR - _decayRate);

            if (outMaxL >= _outCurrentPeakL) _outCurrentPeakL = outMaxL;
            else _outCurrentPeakL = Math.Max(0f, _outCurrentPeakL - _decayRate);

            if (outMaxR >= _outCurrentPeakR) _outCurrentPeakR = outMaxR;
            else _outCurrentPeakR = Math.Max(0f, _outCurrentPeakR - _decayRate);

            // Anything at or below 0.001 (-60 dB) is reported as the -60 dB floor.
            float dbInL = _inCurrentPeakL > 0.001f ? (float)(20 * Math.Log10(_inCurrentPeakL)) : -60f;
            // Example: a held peak of 0.5 reads about -6.02 dB.
            float dbInR = _inCurrentPeakR > 0.001f ? (float)(20 * Math.Log10(_inCurrentPeakR)) : -60f;
            float dbOutL = _outCurrentPeakL > 0.001f ? (float)(20 * Math.Log10(_outCurrentPeakL)) : -60f;
            float dbOutR = _outCurrentPeakR > 0.001f ? (float)(20 * Math.Log10(_outCurrentPeakR)) : -60f;

            // Input clips at -0.5 dB, about 0.944 linear, and output at -0.6 dB, about 0.933; with
            // the default -0.5 dB limiter ceiling, a limited output peak of 0.944 already sets the
            // output flag.
            bool clipInL = dbInL >= -0.5f;
            bool clipInR = dbInR >= -0.5f;
            bool clipOutL = dbOutL >= -0.6f;
            bool clipOutR = dbOutR >= -0.6f;

            // Envía el buffer estéreo Int16 por PCM16 RAW directo. Sin bloqueos.
            try
            {
                // Audio is forwarded before the meters are raised; exceptions from either
                // subscriber are swallowed so they do not reach the capture callback.
                OnAudioDataAvailable?.Invoke(buffer, 0, byteCount);
            }
            catch { }

            try
            {
                // Linear peaks are capped at 1.0.
                LevelUpdated?.Invoke(this, new AudioLevelEventArgs
                {
                    InPeakL = Math.Min(1.0f, _inCurrentPeakL),
                    InPeakR = Math.Min(1.0f, _inCurrentPeakR),
                    InDbL = dbInL,
                    InDbR = dbInR,
                    InClipL = clipInL,
                    InClipR = clipInR,
                    OutPeakL = Math.Min(1.0f, _outCurrentPeakL),
                    OutPeakR = Math.Min(1.0f, _outCurrentPeakR),
                    OutDbL = dbOutL,
                    OutDbR = dbOutR,
                    OutClipL = clipOutL,
                    OutClipR = clipOutR
                });
            }
            catch { }
        }

        public void Dispose()
        {
            // Only stops capture; event subscribers stay attached.
            StopMonitoring();
        }
    }
}
