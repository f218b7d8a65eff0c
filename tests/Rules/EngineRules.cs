/*
 * Checks MasterEngine directly, without the plug-in host. The tests cover display texts and units
 * for each range, the limiter ceiling with and without true peak, the delayed original crossfade,
 * the dither step and the loudness-matched compare. Each audio test builds an engine at 8000 Hz,
 * configures it from index and value pairs, feeds it a sine sample by sample and measures the
 * output after it settles.
 */
using System;
using Xunit;
using static ArkMaster.Tests.Support;
using static ArkMaster.Tests.PluginJobTests;

namespace ArkMaster.Tests
{
    public class EngineRules
    {
        [Theory]
        [InlineData(13, .75f, "6.0", "dB")]      // stem gain -12..+12
        [InlineData(14, 1f, "3.0", "dB")]        // stem tone -3..+3
        [InlineData(24, .5f, "50.0", "%")]       // stem compression
        [InlineData(40, .25f, "50 L", "")]       // balances as pan percent
        [InlineData(41, .5f, "Centro", "")]
        [InlineData(43, 1f, "100 R", "")]
        [InlineData(46, .5f, "50.0", "%")]       // band compression
        [InlineData(47, .5f, "-24.0", "dB")]     // band limit -48..0
        [InlineData(54, .75f, "150.0", "%")]     // band width 0..200
        [InlineData(38, .004f, "Off", "Hz")]     // bass mono below 0.005 is off
        [InlineData(38, .5f, "125.0", "Hz")]
        [InlineData(9, .2f, "Off", "")]          // dither labels
        [InlineData(9, .25f, "24 bit", "")]
        [InlineData(9, .75f, "16 bit", "")]
        [InlineData(11, .5f, "On", "")]
        [InlineData(4, .8f, "-1.0", "dBFS")]
        [InlineData(26, .35f, "6.1", "kHz")]
        [InlineData(27, .5555556f, "-14.0", "LUFS")]
        [InlineData(35, 1f, "75.0", "ms")]
        [InlineData(0, .75f, "6.0", "dB")]
        public void DisplayAndUnitFollowEachRange(int index, float normalized, string display, string unit)
        {
            // Display and Unit are static, so no engine is built.
            Assert.Equal(display, MasterEngine.Display(index, normalized));
            Assert.Equal(unit, MasterEngine.Unit(index));
        }

        [Fact]
        public void LimiterHoldsTheCeilingAndKeepsTheReserveWithTruePeak()
        {
            // Ceiling -1 dBFS is 0.8913; +12 dB of drive pushes a 0.5 sine to about 2.
            float ceiling = MasterEngine.Gain(-1);
            foreach (var truePeak in new[] { 0f, 1f })
            {
                var engine = new MasterEngine(8000);
                // Drive at 1, +12 dB, with true peak first off and then on.
                engine.Configure(Params((0, 1f), (11, truePeak)), false);
                var input = Sine(.5, 100, 8000, 8000);
                var output = new float[input.Length];
                for (int i = 0; i < input.Length; i++) engine.Process(input[i], input[i], input[i], input[i], out output[i], out _);
                // True peak keeps a further 0.3 dB of reserve: 0.8913 × 0.966 ≈ 0.861.
                float target = truePeak > 0 ? ceiling * MasterEngine.Gain(-.3f) : ceiling;
                // The peak is taken over the second half, after the limiter has settled, and may
                // exceed the target by at most 0.01 %.
                Assert.InRange(Peak(output, 4000), target * .99f, target * 1.0001f);
            }
        }

        [Fact]
        public void OriginalCrossfadeIsTheOriginalDelayedByLatency()
        {
            var engine = new MasterEngine(8000);
            Assert.Equal(40, engine.Latency); // 5 ms
            // Parameter 5 at 1 selects the original.
            engine.Configure(Params((5, 1f)), false);
            var input = Sine(.3, 440, 8000, 6000);
            var original = Sine(.2, 97, 8000, 6000);
            var output = new float[input.Length];
            // The third and fourth inputs carry the original, a different sine, so the output
            // cannot match the processed input by chance.
            for (int i = 0; i < input.Length; i++) engine.Process(input[i], input[i], original[i], original[i], out output[i], out _);
            // Once the crossfade has ended, exactly the original, one frame off would differ.
            for (int i = 4000; i < input.Length; i++) Assert.Equal(original[i - 40], output[i]);
        }

        [Theory]
        [InlineData(1f, 32768)]    // 16 bit
        [InlineData(.5f, 8388608)] // 24 bit
        public void DitherQuantizesToTheStep(float dither, double steps)
        {
            var engine = new MasterEngine(8000);
            // 1 selects 16 bit and 0.5 selects 24 bit.
            engine.Configure(Params((9, dither)), false);
            var input = Sine(.3, 440, 8000, 2000);
            int odd = 0; // odd multiples show the step is not a coarser one
            foreach (var x in input)
            {
                engine.Process(x, x, x, x, out var l, out var r);
                // Each sample times the step count must be a whole number: 32768 is 2^15 and
                // 8388608 is 2^23.
                foreach (var y in new[] { l * steps, r * steps }) Assert.Equal(Math.Round(y), y);
                if (Math.Round(l * steps) % 2 != 0) odd++;
            }
            // A coarser step would make every multiple even; more than 500 odd ones out of 2000
            // rule that out.
            Assert.True(odd > 500);
        }

        [Theory]
        [InlineData(.75f, 0f, 1f)]     // wet 6 dB louder: wet turned down to dry level
        [InlineData(.75f, 1f, 1f)]     // Original while wet is louder: dry untouched
        [InlineData(.25f, 1f, .5012f)] // Original while wet is 6 dB quieter: dry turned down
        public void MatchedCompareTurnsDownOnlyTheLouderSide(float drive, float original, float ratio)
        {
            var engine = new MasterEngine(8000);
            // Parameter 12 turns on the matched compare. Drive 0.75 is +6 dB and 0.25 is -6 dB.
            var p = Params((0, drive), (5, original), (12, 1f));
            var input = Sine(.1, 440, 8000, 32000);
            double inPower = 0, outPower = 0;
            for (int i = 0; i < input.Length; i++)
            {
                // Configure is called again every 256 frames with the same values.
                if (i % 256 == 0) engine.Configure(p, false);
                engine.Process(input[i], input[i], input[i], input[i], out var l, out _);
                // Power is summed over the last 4000 frames only.
                if (i >= 28000) { inPower += input[i] * input[i]; outPower += l * l; }
            }
            // The RMS ratio of output to input must lie within 2 % of the expected ratio, where
            // 0.5012 is -6 dB.
            Assert.InRange(Math.Sqrt(outPower / inPower), ratio * .98, ratio * 1.02);
        }
    }
}
