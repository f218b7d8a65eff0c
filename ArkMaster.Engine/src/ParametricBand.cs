/*
 * Applies one smoothed bell equalizer band to a stereo pair using a state-variable filter per
 * channel. Configure turns frequency, gain and Q into goal coefficients, but only when one of them
 * changes. Process glides the live coefficients toward those goals on every sample and adds a
 * scaled band output to the input.
 */
using System;

namespace ArkMaster
{
    internal sealed class ParametricBand
    {
        private readonly double rate;
        private readonly double step;
        private double g, delta, goalG, goalDelta;
        private double leftBand, leftLow, rightBand, rightLow;
        private float previousHz, previousDb, previousQ;
        private double damping = 1.0, goalDamping = 1.0;

        internal ParametricBand(double rate)
        {
            this.rate = rate;
            // Gives the coefficient glides a 25 ms time constant.
            step = 1.0 - Math.Exp(-1.0 / (0.025 * rate));
        }

        internal void Configure(float hz, float db, float q)
        {
            if (hz == previousHz && db == previousDb && q == previousQ) return;
            previousHz = hz; previousDb = db; previousQ = q;
            double amp = Math.Pow(10.0, db / 40.0);
            goalG = Math.Tan(Math.PI * Math.Min(rate * 0.44, hz) / rate);
            goalDamping = 1.0 / (q * amp);
            // Example: 6 dB at Q 1 gives amp ≈ 1.413, damping ≈ 0.708 and delta ≈ 0.705; 0 dB
            // gives delta 0.
            goalDelta = (amp * amp - 1.0) * goalDamping;
        }

        private static float Apply(float input, double a1, double a2, double g, double delta, ref double bandMemory, ref double lowMemory)
        {
            double high = input - lowMemory;
            double band = a1 * bandMemory + a2 * high;
            double low = lowMemory + a2 * bandMemory + g * a2 * high;
            // Each memory advances as twice the new value minus the old one.
            bandMemory = 2.0 * band - bandMemory;
            lowMemory = 2.0 * low - lowMemory;
            return input + (float)(delta * band);
        }

        internal void Process(ref float left, ref float right)
        {
            // Once the goal is flat and delta has decayed, the state is zeroed and the
            // coefficients snap to their goals, so a later boost starts from clean memories.
            if (goalDelta == 0.0 && Math.Abs(delta) < 0.000001)
            {
                delta = leftBand = leftLow = rightBand = rightLow = 0.0;
                g = goalG; damping = goalDamping;
                return;
            }

            g += (goalG - g) * step;
            damping += (goalDamping - damping) * step;
            delta += (goalDelta - delta) * step;
            double a1 = 1.0 / (1.0 + (g * (g + damping)));
            double a2 = g * a1;
            left = Apply(left, a1, a2, g, delta, ref leftBand, ref leftLow);
            right = Apply(right, a1, a2, g, delta, ref rightBand, ref rightLow);
        }
    }
}
