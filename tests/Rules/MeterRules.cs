using Xunit;
using static ArkMaster.Tests.Support;

namespace ArkMaster.Tests
{
    public class MeterRules
    {
        private static void Push(MasterMeter meter, float[] samples) { foreach (var s in samples) meter.Push(s, s); }

        [Fact]
        public void SineGivesMomentaryShortTermAndGatedIntegrated()
        {
            // A 1 kHz sine of 0.1 on both channels reads -20 LUFS; the updates run every block.
            var meter = new MasterMeter(48000, 1);
            Push(meter, Sine(.1, 1000, 48000, 139200));
            Assert.Equal(-20f, meter.Momentary, 1);
            Assert.Equal(float.NegativeInfinity, meter.ShortTerm); // 2.9 s: fewer than 30 blocks
            Push(meter, Sine(.1, 1000, 48000, 4800));
            Assert.Equal(-20f, meter.ShortTerm, 1);
            Push(meter, Sine(.001, 1000, 48000, 96000));
            Assert.Equal(-60f, meter.Momentary, 1);
            // The -60 blocks fall under the relative gate (ungated mean -22.2, gate -32.2); 27 blocks
            // of -20 and the fading blocks of -21.25, -23 and -26 remain: -20.22.
            Assert.Equal(-20.22f, meter.Integrated, 1);
        }

        [Fact]
        public void ResetForgetsEverything()
        {
            var meter = new MasterMeter(48000, 1);
            Push(meter, Sine(.1, 1000, 48000, 48000));
            meter.Reset();
            Assert.Equal(float.NegativeInfinity, meter.Momentary);
            Assert.Equal(float.NegativeInfinity, meter.Integrated);
            Assert.Equal(float.NegativeInfinity, meter.TruePeak);
            Push(meter, Sine(.01, 1000, 48000, 24000));
            Assert.Equal(-40f, meter.Momentary, 1);
            Assert.Equal(-40f, meter.Integrated, 1);
        }

        [Fact]
        public void FlushCatchesThePeakBetweenTheLastSamples()
        {
            // Two samples of 0.5 (-6.02 dBFS): their interpolated peak lies between them and is
            // only reconstructed once the flush moves them to the filter's centre.
            var meter = new MasterMeter(48000);
            meter.Push(.5f, .5f);
            meter.Push(.5f, .5f);
            Assert.True(meter.CurrentPeak < -30);
            meter.FlushTruePeak();
            Assert.InRange(meter.TruePeak, -4.5f, -3.5f);
        }
    }
}
