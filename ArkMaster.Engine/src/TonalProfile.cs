/*
 * Measures how stereo signal energy splits across four bands: below 120 Hz, 120–700 Hz, 700–3500
 * Hz and above 3500 Hz. Push filters each sample and adds the squared band outputs to running
 * energies that only Reset clears, so every published value covers everything since the last
 * Reset. Publish converts each band's share of the total to decibels. A version counter that is
 * odd during writes lets Read detect a torn copy and return false.
 */
using System;
using System.Threading;

namespace ArkMaster
{
    internal sealed class TonalProfile
    {
        internal static readonly string[] Names = { "Grave", "Corpo", "Presença", "Agudo" };
        private static readonly double[] Edges = { 120.0, 700.0, 3500.0 };
        private readonly int hop;
        private readonly double[] alpha = new double[Edges.Length];
        /// <summary>
        /// Four states per edge: two cascaded one-pole stages for the left channel, then two for
        /// the right.
        /// </summary>
        private readonly double[] memory = new double[Edges.Length * 4];
        private readonly double[] energy = new double[Names.Length];
        private readonly float[] published = new float[Names.Length];
        private int samples, version, available;

        internal TonalProfile(double rate)
        {
            // Publishes every tenth of a second, e.g. every 4800 samples at 48000 Hz.
            hop = (int)Math.Round(rate / 10.0);
            for (int i = 0; i < Edges.Length; i++)
                alpha[i] = 1.0 - Math.Exp(-2.0 * Math.PI * Edges[i] / rate);
        }

        internal void Reset()
        {
            Interlocked.Increment(ref version);
            Array.Clear(memory, 0, memory.Length);
            Array.Clear(energy, 0, energy.Length);
            Volatile.Write(ref available, 0);
            samples = 0;
            Interlocked.Increment(ref version);
        }

        internal void Push(float left, float right)
        {
            double previousLeft = 0.0, previousRight = 0.0;
            for (int i = 0; i < Edges.Length; i++)
            {
                int index = i * 4;
                double a = alpha[i];
                memory[index] += (left - memory[index]) * a;
                memory[index + 1] += (memory[index] - memory[index + 1]) * a;
                memory[index + 2] += (right - memory[index + 2]) * a;
                memory[index + 3] += (memory[index + 2] - memory[index + 3]) * a;
                // Each band is this edge's lowpass minus the previous edge's lowpass; the first
                // edge subtracts zero.
                double bandLeft = memory[index + 1] - previousLeft, bandRight = memory[index + 3] - previousRight;
                energy[i] += bandLeft * bandLeft + bandRight * bandRight;
                previousLeft = memory[index + 1]; previousRight = memory[index + 3];
            }
            double leftHigh = left - previousLeft, rightHigh = right - previousRight;
            // The top band is the input minus the highest lowpass.
            energy[3] += leftHigh * leftHigh + rightHigh * rightHigh;
            if (++samples >= hop) Publish();
        }

        internal void Publish()
        {
            double total = energy[0] + energy[1] + energy[2] + energy[3];
            // Near-silence publishes nothing and keeps the previous values.
            if (total > 0.00000001)
            {
                Interlocked.Increment(ref version);
                for (int i = 0; i < published.Length; i++)
                    Volatile.Write(ref published[i], (float)(10.0 * Math.Log10(Math.Max(0.000001, energy[i] / total))));
                Volatile.Write(ref available, 1);
                Interlocked.Increment(ref version);
            }
            samples = 0;
        }

        internal bool Read(float[] target)
        {
            int first = Volatile.Read(ref version);
            if ((first & 1) != 0 || Volatile.Read(ref available) == 0) return false;
            for (int i = 0; i < published.Length; i++) target[i] = Volatile.Read(ref published[i]);
            // target may be partly overwritten when the result is false, so it is only valid on
            // true.
            return first == Volatile.Read(ref version);
        }
    }
}
