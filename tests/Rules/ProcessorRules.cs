using System;
using System.Linq;
using Xunit;
using static ArkMaster.Tests.Support;
using static ArkMaster.Tests.PluginJobTests;

namespace ArkMaster.Tests
{
    public class ProcessorRules
    {
        // Stem 1 (Bateria) reads 16..18 and balance 41. DC of 0.5 on both channels for 0.5 s.
        [Theory]
        [InlineData(16, .5f, 1f, 1f)]         // neutral: passes unchanged
        [InlineData(16, .75f, 1.99526f, 1.99526f)] // +6 dB
        [InlineData(17, 1f, .7f, .7f)]        // tone +3 adds 0.3*(high-low); DC is all low
        [InlineData(18, 1f, .4472f, .4472f)]  // energy 0.25: 13.98 dB over the knee, half cut
        [InlineData(41, .75f, .5f, 1f)]       // balance +0.5 halves left only
        [InlineData(41, .25f, 1f, .5f)]
        public void StemChannelActsOnlyWhenSet(int index, float value, float left, float right)
        {
            var stem = new StemChannel(8000);
            stem.Configure(Params((index, value)), 16);
            float l = 0, r = 0;
            for (int i = 0; i < 4000; i++) { l = r = 0; stem.Add(.5f, .5f, ref l, ref r); }
            Assert.Equal(.5f * left, l, 4);
            Assert.Equal(.5f * right, r, 4);
        }

        // DC goes wholly into the low band; 1 s at 8 kHz.
        [Theory]
        [InlineData(0, .5f, false, .5f, 1f)]      // all neutral: inactive
        [InlineData(0, .5f, true, .5f, 1f)]       // active for the meters, bands untouched
        [InlineData(46, 1f, false, .5f, .5012f)]  // low band at -6 dB, far over -48: 6 dB cap
        [InlineData(48, 1f, false, -.5f, 2f)]     // low band width 200% doubles the side
        public void BandDynamicsActsOnlyWhenSet(int index, float value, bool monitor, float right, float ratio)
        {
            var bands = new BandDynamics(8000);
            bands.Configure(Params((index, value)), monitor);
            float l = 0, r = 0;
            for (int i = 0; i < 8000; i++) { l = .5f; r = right; bands.Process(ref l, ref r); }
            Assert.Equal(.5f * ratio, l, 4);
            Assert.Equal(right * ratio, r, 4);
        }

        [Fact]
        public void BandDynamicsReturnsExactlyToTheInputOnceNeutralAgain()
        {
            var bands = new BandDynamics(48000);
            float l = 0, r = 0;
            for (int i = 0; i < 144000; i++)
            {
                // A second of full compression at 200% width, then two of neutral settings.
                if (i % 512 == 0) bands.Configure(i < 48000 ? Params((46, 1f), (48, 1f)) : Params());
                l = .5f; r = -.25f; bands.Process(ref l, ref r);
            }
            Assert.Equal((.5f, -.25f), (l, r));
        }

        [Theory]
        [InlineData(0f, 1f)]
        [InlineData(6f, 1.99526f)] // a bell's centre gain is its dB setting
        [InlineData(-6f, .5012f)]
        public void ParametricBandGainAtItsCentre(float db, float gain)
        {
            var band = new ParametricBand(8000);
            band.Configure(1000, db, 1);
            var input = Sine(.25, 1000, 8000, 8000);
            var output = new float[input.Length];
            for (int i = 0; i < input.Length; i++) { float l = input[i], r = -input[i]; band.Process(ref l, ref r); output[i] = l; Assert.Equal(-l, r); }
            Assert.Equal(.25f * gain, Peak(output, 7000), 3);
            if (db == 0) Assert.Equal(input, output);
        }

        [Theory]
        [InlineData(0f, 6000, 1f, 0f)]       // off: untouched
        [InlineData(1f, 6000, .5012f, 6f)]   // sibilant sine at the centre: full cut, 6 dB
        [InlineData(1f, 200, 1f, 0f)]        // low content stays
        public void DeEsserCutsOnlySibilance(float amount, int hz, float gain, float reduction)
        {
            var deEsser = new DeEsser(48000);
            deEsser.Configure(amount, 6000);
            var input = Sine(.3, hz, 48000, 24000);
            var output = new float[input.Length];
            for (int i = 0; i < input.Length; i++) { float l = input[i], r = input[i]; deEsser.Process(ref l, ref r); output[i] = l; }
            Assert.InRange(Peak(output, 19200), .3f * gain * .99f, .3f * gain * 1.01f);
            Assert.Equal(reduction, deEsser.Reduction, 1);
            if (amount == 0) Assert.Equal(input, output);
        }

        [Theory]
        [InlineData(40, 0)]
        [InlineData(300, 1)]
        [InlineData(1500, 2)]
        [InlineData(10000, 3)]
        public void TonalProfileNamesTheBandOfASine(int hz, int band)
        {
            var tone = new TonalProfile(48000);
            var shares = new float[4];
            for (int i = 0; i < 4800; i++) tone.Push(0, 0);
            Assert.False(tone.Read(shares)); // silence publishes nothing
            foreach (var s in Sine(.3, hz, 48000, 9600)) tone.Push(s, s);
            Assert.True(tone.Read(shares));
            Assert.Equal(band, Array.IndexOf(shares, shares.Max()));
            tone.Reset();
            Assert.False(tone.Read(shares));
        }
    }
}
