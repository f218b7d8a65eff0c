/*
 * Splits a stereo signal into low, middle and high bands using two smoothed one-pole crossovers,
 * and lets each band be compressed and widened, adding only each band's change back to the dry
 * sample. Configure reads the crossover, amount, threshold and width settings from the shared
 * settings array and decides whether any processing is active. Process then runs once per stereo
 * sample. Publish turns the per-band peaks and envelopes into the values read through GetReduction
 * and GetLevel. When everything turns inactive, filter and band state are cleared so the next
 * activation starts from silence.
 */
using System;

namespace ArkMaster
{
    internal sealed class BandDynamics
    {
        private readonly double rate;
        /// <summary>
        /// Per-sample coefficient with a 20 ms time constant, used to glide crossover changes
        /// instead of jumping.
        /// </summary>
        private readonly double crossoverSmoothing;
        private readonly Band[] bands;
        private float lowStep, highStep, targetLowStep, targetHighStep;
        /// <summary>
        /// Lowpass states per channel: lowL and lowR follow the low crossover, highL and highR
        /// follow the high one.
        /// </summary>
        private float lowL, lowR, highL, highR;
        private float previousLow, previousHigh;
        private bool active, previousActive;

        internal BandDynamics(double rate)
        {
            this.rate = rate;
            this.crossoverSmoothing = Step(rate, 20.0);
            // Attack and release in milliseconds: the low band reacts slowest (32/180) and the
            // high band fastest (6/75).
            this.bands = new Band[] { new Band(rate, 32.0, 180.0), new Band(rate, 18.0, 120.0), new Band(rate, 6.0, 75.0) };
        }

        internal void Configure(float[] settings, bool monitor = false)
        {
            float lowCrossover = MasterEngine.Value(MasterEngine.LowCrossover, settings[MasterEngine.LowCrossover]);
            float highCrossover = MasterEngine.Value(MasterEngine.HighCrossover, settings[MasterEngine.HighCrossover]);
            if (lowCrossover != previousLow)
            {
                previousLow = lowCrossover;
                // One-pole lowpass coefficient; at 48000 Hz a 100 Hz crossover gives 1 -
                // exp(-0.01309) ≈ 0.0130.
                targetLowStep = (float)(1.0 - Math.Exp(-2.0 * Math.PI * lowCrossover / rate));
            }
            if (highCrossover != previousHigh)
            {
                previousHigh = highCrossover;
                // The high crossover is capped at 0.44 of the sample rate, e.g. 21120 Hz at 48000
                // Hz.
                targetHighStep = (float)(1.0 - Math.Exp(-2.0 * Math.PI * Math.Min(highCrossover, rate * 0.44) / rate));
            }
            // A zero step means no glide has started yet, so it takes the target at once rather
            // than gliding up from 0.
            if (lowStep == 0f) lowStep = targetLowStep;
            if (highStep == 0f) highStep = targetHighStep;

            active = monitor;
            for (int i = 0; i < bands.Length; i++)
            {
                // Each band owns three settings starting at 46: amount, threshold through
                // MasterEngine.Value, and width as the raw setting doubled, so 0.5 gives width 1.
                int index = MasterEngine.BandStart + i * 3;
                bands[i].Configure(settings[index], MasterEngine.Value(index + 1, settings[index + 1]), settings[index + 2] * 2f);
                active |= bands[i].Active;
            }
            // On the switch from active to inactive, crossover and band state are wiped so stale
            // envelopes and gains do not carry into a later activation.
            if (!active && previousActive)
            {
                lowL = lowR = highL = highR = 0f;
                for (int i = 0; i < bands.Length; i++) bands[i].Clear();
            }
            previousActive = active;
        }

        internal void Process(ref float left, ref float right)
        {
            if (!active) return;
            lowStep = Glide(lowStep, targetLowStep, crossoverSmoothing);
            highStep = Glide(highStep, targetHighStep, crossoverSmoothing);
            lowL += (left - lowL) * lowStep;
            lowR += (right - lowR) * lowStep;
            highL += (left - highL) * highStep;
            highR += (right - highR) * highStep;
            // Output starts as the dry input, and each band adds only its processed-minus-original
            // difference, so an untouched band leaves the sample unchanged.
            float outL = left, outR = right;
            // Band 0 is the low lowpass, band 1 is the difference of the two lowpasses, and band 2
            // is the input minus the high lowpass, so the three parts sum exactly back to the
            // input.
            bands[0].AddDifference(lowL, lowR, ref outL, ref outR);
            bands[1].AddDifference(highL - lowL, highR - lowR, ref outL, ref outR);
            bands[2].AddDifference(left - highL, right - highR, ref outL, ref outR);
            left = outL; right = outR;
        }

        internal void Publish(float decay)
        {
            if (!active) return;
            for (int i = 0; i < bands.Length; i++) bands[i].Publish(decay * 0.1f);
        }

        /// <summary>
        /// Reduction holds the largest 1 - gain, so 1 - Reduction is the lowest gain seen; its
        /// MasterEngine.Db value is negated.
        /// </summary>
        internal float GetReduction(int band) { return -MasterEngine.Db(1f - bands[band].Reduction); }
        internal float GetLevel(int band) { return bands[band].Level; }

        private static double Step(double rate, double milliseconds) { return 1.0 - Math.Exp(-1.0 / (rate * milliseconds * 0.001)); }
        private static float Glide(float current, float target, double step)
        {
            // Moves a fraction step of the remaining distance and snaps to the target within
            // 0.000001, or once the step is too small to change a float, so exact tests such as
            // width != 1f in Active can become false.
            float next = current + (float)((target - current) * step);
            return Math.Abs(target - current) < 0.000001f || next == current ? target : next;
        }

        private sealed class Band
        {
            private readonly double attack, release, smoothing;
            private double envelope;
            private float threshold, thresholdPower, targetAmount, amount, maximum;
            private float targetWidth = 1f, width = 1f, gain = 1f;
            internal volatile float Reduction;
            internal volatile float Level = -160f;
            internal Band(double rate, double attackMs, double releaseMs)
            { attack = Step(rate, attackMs); release = Step(rate, releaseMs); smoothing = Step(rate, 18.0); }
            /// <summary>
            /// A band stays active while amount or width is off neutral, or while its gain has not
            /// yet glided back to 1.
            /// </summary>
            internal bool Active { get { return amount != 0f || targetAmount != 0f || width != 1f || targetWidth != 1f || gain != 1f; } }
            internal void Configure(float amount, float threshold, float width)
            {
                // The thresholdPower == 0 test forces the first conversion even when the threshold
                // equals the field's default of 0.
                if (threshold != this.threshold || thresholdPower == 0f)
                {
                    this.threshold = threshold;
                    // Threshold expressed as mean power, 10^(threshold/10), to match the
                    // squared-sample envelope.
                    thresholdPower = (float)Math.Pow(10.0, threshold / 10f);
                }
                targetAmount = amount;
                targetWidth = width;
            }
            internal void Publish(float decay)
            {
                // Peak hold: shows this interval's largest reduction, or the previous value
                // lowered by decay, whichever is higher.
                Reduction = Math.Max(maximum, Reduction - decay);
                Level = MasterEngine.Db(Math.Sqrt(envelope));
                maximum = 0f;
            }
            internal void AddDifference(float left, float right, ref float outputL, ref float outputR)
            {
                amount = Glide(amount, targetAmount, smoothing);
                width = Glide(width, targetWidth, smoothing);
                // Mean square of both channels; attack applies while power rises above the
                // envelope and release while it falls.
                double power = (((double)left * left) + ((double)right * right)) * 0.5;
                envelope += (power - envelope) * (power > envelope ? attack : release);
                if (envelope < 0.0000000000000000000001) envelope = 0.0;
                float targetGain = 0f;
                if (amount > 0f && envelope > thresholdPower)
                    targetGain = Math.Min(6f, amount * 0.5f * ((float)(10.0 * Math.Log10(envelope)) - threshold));
                gain = Glide(gain, targetGain > 0f ? MasterEngine.Gain(-targetGain) : 1f, smoothing);
                maximum = Math.Max(maximum, 1f - gain);
                // side is half the channel difference scaled by width - 1: it is zero at width 1,
                // and otherwise is added to left and subtracted from right.
                float side = (left - right) * 0.5f * (width - 1f);
                outputL += (left + side) * gain - left;
                outputR += (right - side) * gain - right;
            }
            /// <summary>
            /// Gain and meters return to idle values, while the amount and width targets are kept.
            /// </summary>
            internal void Clear() { gain = 1f; envelope = 0.0; maximum = 0f; Reduction = 0f; Level = -160f; }
        }
    }
}
