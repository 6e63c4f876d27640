/*
 * Implements a single second-order IIR section. A Set method computes five coefficients from
 * frequency, sample rate, gain and q, dividing every one by a0 so the leading feedback term is
 * implicitly 1, and Process then filters one sample at a time. Each setter calls Reset, so the
 * two-sample history starts from silence after any coefficient change. An instance keeps the
 * history of one signal, so each channel needs its own instance. A setter must run before Process,
 * because all coefficients start at zero and the output is then zero.
 */
using System;

namespace CydeTec.Services
{
    /// <summary>
    /// Filtro IIR Biquad de segundo orden para equalización digital en tiempo real.
    /// Soporta Low Shelf, High Shelf, High Pass y Peaking EQ.
    /// </summary>
    public class BiquadFilter
    {
        /// <summary>
        /// Feed-forward (_b*) and feedback (_a*) coefficients, already divided by a0.
        /// </summary>
        private float _b0, _b1, _b2;
        private float _a1, _a2;
        /// <summary>
        /// The previous two inputs and outputs, with _x1 and _y1 the newest; Reset sets all four to
        /// zero.
        /// </summary>
        private float _x1, _x2;
        private float _y1, _y2;

        /// <summary>
        /// High-Pass Filter (HPF).
        /// </summary>
        public void SetHighPass(float freq, float sampleRate, float q = 0.7071f)
        {
            // Normalized angular frequency in radians per sample; for example, 1000 Hz at a 48000
            // Hz sample rate gives about 0.131.
            float w0 = 2.0f * MathF.PI * freq / sampleRate;
            float cosW0 = MathF.Cos(w0);
            float alpha = MathF.Sin(w0) / (2.0f * q);

            float a0divider = 1.0f + alpha;
            _b0 = ((1.0f + cosW0) / 2.0f) / a0divider;
            _b1 = (-(1.0f + cosW0)) / a0divider;
            _b2 = ((1.0f + cosW0) / 2.0f) / a0divider;
            _a1 = (-2.0f * cosW0) / a0divider;
            _a2 = (1.0f - alpha) / a0divider;

            Reset();
        }

        /// <summary>
        /// Low Shelf Filter para graves.
        /// </summary>
        public void SetLowShelf(float freq, float sampleRate, float gainDb, float q = 0.7071f)
        {
            // A is the square root of the linear gain: +6 dB gives 10^0.15, about 1.41, and 0 dB
            // gives exactly 1.
            float A = MathF.Pow(10.0f, gainDb / 40.0f);
            float w0 = 2.0f * MathF.PI * freq / sampleRate;
            float cosW0 = MathF.Cos(w0);
            float sinW0 = MathF.Sin(w0);
            // With q = 1 the term 1/q - 1 vanishes and the value under the root is exactly 2.
            float alpha = sinW0 / 2.0f * MathF.Sqrt((A + 1.0f / A) * (1.0f / q - 1.0f) + 2.0f);
            float tws = 2.0f * MathF.Sqrt(A) * alpha;

            float a0 = A + 1.0f + (A - 1.0f) * cosW0 + tws;
            _b0 = A * ((A + 1.0f) - (A - 1.0f) * cosW0 + tws) / a0;
            _b1 = 2.0f * A * ((A - 1.0f) - (A + 1.0f) * cosW0) / a0;
            _b2 = A * ((A + 1.0f) - (A - 1.0f) * cosW0 - tws) / a0;
            _a1 = -2.0f * ((A - 1.0f) + (A + 1.0f) * cosW0) / a0;
            _a2 = ((A + 1.0f) + (A - 1.0f) * cosW0 - tws) / a0;

            Reset();
        }

        /// <summary>
        /// High Shelf Filter para agudos.
        /// </summary>
        public void SetHighShelf(float freq, float sampleRate, float gainDb, float q = 0.7071f)
        {
            float A = MathF.Pow(10.0f, gainDb / 40.0f);
            float w0 = 2.0f * MathF.PI * freq / sampleRate;
            float cosW0 = MathF.Cos(w0);
            float sinW0 = MathF.Sin(w0);
            float alpha = sinW0 / 2.0f * MathF.Sqrt((A + 1.0f / A) * (1.0f / q - 1.0f) + 2.0f);
            float tws = 2.0f * MathF.Sqrt(A) * alpha;

            float a0 = (A + 1.0f) - (A - 1.0f) * cosW0 + tws;
            _b0 = A * ((A + 1.0f) + (A - 1.0f) * cosW0 + tws) / a0;
            _b1 = -2.0f * A * ((A - 1.0f) + (A + 1.0f) * cosW0) / a0;
            _b2 = A * ((A + 1.0f) + (A - 1.0f) * cosW0 - tws) / a0;
            _a1 = 2.0f * ((A - 1.0f) - (A + 1.0f) * cosW0) / a0;
            _a2 = ((A + 1.0f) - (A - 1.0f) * cosW0 - tws) / a0;

            Reset();
        }

        /// <summary>
        /// Filtro Peaking EQ parametrizable.
        /// </summary>
        public void SetPeaking(float freq, float sampleRate, float gainDb, float q = 1.0f)
        {
            // At 0 dB, A = 1, so the numerator and denominator coefficients match and the filter
            // passes the signal unchanged.
            float A = MathF.Pow(10.0f, gainDb / 40.0f);
            float w0 = 2.0f * MathF.PI * freq / sampleRate;
            float cosW0 = MathF.Cos(w0);
            float alpha = MathF.Sin(w0) / (2.0f * q);

            float b0 = 1.0f + alpha * A;
            float b1 = -2.0f * cosW0;
            float b2 = 1.0f - alpha * A;
            float a0 = 1.0f + alpha / A;
            float a1 = -2.0f * cosW0;
            float a2 = 1.0f - alpha / A;

            _b0 = b0 / a0;
            _b1 = b1 / a0;
            _b2 = b2 / a0;
            _a1 = a1 / a0;
            _a2 = a2 / a0;

            Reset();
        }

        public float Process(float inSample)
        {
            float outSample = _b0 * inSample + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;

            // The history shifts only after the output is computed; doing it first would feed the
            // current sample back in as x[n-1].
            _x2 = _x1;
            _x1 = inSample;
            _y2 = _y1;
            _y1 = outSample;

            return outSample;
        }

        public void Reset()
        {
            _x1 = _x2 = 0.0f;
            _y1 = _y2 = 0.0f;
        }
    }
}
