/*
 * Tests the audio meter by feeding made-up 16-bit PCM straight into its private capture handler
 * through reflection. It then checks the levels reported through LevelUpdated and the bytes handed
 * to OnAudioDataAvailable. Square builds the input signal, and Samples turns captured bytes back
 * into shorts for comparison. A separate test drives BiquadFilter directly with a constant and a 1
 * kHz sine.
 */
using System.Reflection;
using CydeTec.Services;
using NAudio.Wave;
using Xunit;

namespace CydeTec.Tests
{
    public class AudioMeterTests
    {
        /// <summary>
        /// The capture device exists only on Windows, so the test calls the handler NAudio calls.
        /// </summary>
        private static void Capture(AudioMeterService meter, object? sender, byte[] buffer) =>
            typeof(AudioMeterService).GetMethod("OnDataAvailable", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(meter, new[] { sender, new WaveInEventArgs(buffer, buffer.Length) });

        /// <summary>
        /// 16-bit PCM of a 1 kHz square wave at 44.1 kHz, the same sample on each channel.
        /// </summary>
        private static byte[] Square(int frames, int channels, short level)
        {
            // Each sample takes two bytes, and each frame holds one sample per channel, so 2205
            // stereo frames make 8820 bytes.
            var buffer = new byte[frames * channels * 2];
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < channels; c++)
                    BitConverter.TryWriteBytes(buffer.AsSpan((f * channels + c) * 2), (f % 44 < 22) ? level : (short)-level);
            return buffer;
        }

        /// <summary>
        /// Reads the bytes back in the same machine byte order that BitConverter.TryWriteBytes
        /// used, so the round trip is exact.
        /// </summary>
        private static short[] Samples(byte[] pcm) => Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray();

        [Fact]
        public void FullScaleInputLightsTheInputClipAndTheLimiterHoldsTheOutput()
        {
            using var meter = new AudioMeterService();
            AudioLevelEventArgs? levels = null;
            byte[]? sent = null;
            meter.LevelUpdated += (_, e) => levels = e;
            meter.OnAudioDataAvailable = (buffer, offset, count) => sent = buffer.AsSpan(offset, count).ToArray();
            // 2205 frames is 50 ms at 44.1 kHz, about 50 full-scale square periods.
            byte[] input = Square(2205, 2, short.MaxValue);

            Capture(meter, null, input);

            // -0.5 dB as a linear amplitude, about 0.944. Every output sample must stay within
            // that fraction of 32767, plus one step for rounding.
            float ceiling = MathF.Pow(10f, -0.5f / 20f);
            Assert.True(levels!.InClipL && levels.InClipR);
            Assert.InRange(levels.InPeakL, 0.99f, 1f);
            Assert.InRange(levels.OutPeakL, 0.1f, ceiling + 0.001f);
            Assert.InRange(levels.OutPeakR, 0.1f, ceiling + 0.001f);
            // The output has the same byte length as the stereo input.
            Assert.Equal(input.Length, sent!.Length);
            Assert.All(Samples(sent), s => Assert.InRange(Math.Abs((int)s), 0, (int)(ceiling * 32767) + 1));
        }

        [Fact]
        public void MonoDeviceBufferIsSentAsStereo()
        {
            using var meter = new AudioMeterService();
            byte[]? sent = null;
            meter.OnAudioDataAvailable = (buffer, offset, count) => sent = buffer.AsSpan(offset, count).ToArray();
#pragma warning disable CS0618 // NAudio 3 renamed WaveInEvent, which the service still uses
            // The sender carries a one-channel format, so the handler can see that the device is
            // mono.
            var monoDevice = new WaveInEvent { WaveFormat = new WaveFormat(44100, 16, 1) };
#pragma warning restore CS0618

            Capture(meter, monoDevice, Square(1000, 1, 10000));

            short[] stereo = Samples(sent!);
            // 1000 mono frames come out as 1000 stereo frames, which is 2000 shorts, with left
            // equal to right.
            Assert.Equal(2000, stereo.Length);
            for (int i = 0; i < stereo.Length; i += 2) Assert.Equal(stereo[i], stereo[i + 1]);
            Assert.Contains(stereo, s => s != 0);
        }

        [Fact]
        public void FlatPresetPassesTheAudioThroughUnprocessed()
        {
            using var meter = new AudioMeterService();
            byte[]? sent = null;
            meter.OnAudioDataAvailable = (buffer, offset, count) => sent = buffer.AsSpan(offset, count).ToArray();
            var flat = PresetManager.Instance.GetAllPresets().Single(p => p.IsFactory && p.Name.Contains("Plano"));
            // The flat preset turns off the high-pass, EQ, AGC and limiter, so the output should
            // match the input within one rounding step.
            meter.ApplyPreset(flat);
            // The expected values come from a fresh, identical buffer, so they hold even if the
            // handler changes the captured buffer in place.
            short[] input = Samples(Square(2205, 2, 12000));

            Capture(meter, null, Square(2205, 2, 12000));

            short[] output = Samples(sent!);
            for (int i = 0; i < input.Length; i++) Assert.InRange(output[i], input[i] - 1, input[i] + 1);
        }

        [Fact]
        public void HighPassRemovesAConstantAndPassesAToneAboveItsCorner()
        {
            var constant = new BiquadFilter();
            var tone = new BiquadFilter();
            constant.SetHighPass(30f, 44100f);
            tone.SetHighPass(30f, 44100f);
            float constantOut = 0f, tonePeak = 0f;

            // The test runs one second of samples. The tone's peak is taken only from the second
            // half, after the filter's start-up transient has passed.
            for (int n = 0; n < 44100; n++)
            {
                constantOut = constant.Process(0.5f);
                float y = tone.Process(0.5f * MathF.Sin(2f * MathF.PI * 1000f * n / 44100f));
                if (n > 22050) tonePeak = MathF.Max(tonePeak, MathF.Abs(y));
            }

            // A 30 Hz high-pass blocks DC, so the constant 0.5 decays to near zero. The 1 kHz
            // tone, far above the corner, keeps its 0.5 amplitude within 4%.
            Assert.InRange(constantOut, -0.001f, 0.001f);
            Assert.InRange(tonePeak, 0.48f, 0.52f);
        }
    }
}
