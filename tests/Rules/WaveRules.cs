using System;
using System.IO;
using System.Threading;
using Xunit;
using static ArkMaster.Tests.Support;

namespace ArkMaster.Tests
{
    public class WaveRules
    {
        /// <summary>
        /// 0.1 s at 8 kHz. Left: -1, +full scale, then 0.5; right: -0.25.
        /// </summary>
        private static byte[] Build(int tag, int bits, int valid, int channels, bool floatData, bool odd)
        {
            var samples = new float[800 * channels];
            for (int f = 0; f < 800; f++)
            {
                samples[f * channels] = f == 0 ? -1 : f == 1 ? 1 : .5f;
                if (channels == 2) samples[f * 2 + 1] = -.25f;
            }
            return Wav(tag, bits, valid, channels, floatData, odd, samples);
        }

        private static WaveReference Analyze(byte[] bytes)
        {
            var path = Temp(bytes);
            try { return WaveReference.Analyze(path, CancellationToken.None); }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData(1, 16, 0, 2, false, 1, 16)]
        [InlineData(1, 24, 0, 1, true, 1, 24)]       // mono, behind an odd chunk and its pad byte
        [InlineData(1, 32, 0, 2, false, 1, 32)]
        [InlineData(3, 32, 0, 2, false, 3, 32)]
        [InlineData(0xFFFE, 24, 20, 2, false, 1, 20)] // extensible PCM: the valid bits count
        [InlineData(0xFFFE, 32, 32, 2, false, 3, 32)] // extensible float
        public void ReadsEachSampleFormat(int tag, int bits, int valid, int channels, bool odd, int format, int reported)
        {
            var wave = Analyze(Build(tag, bits, valid, channels, format == 3, odd));
            Assert.Equal(format, wave.FormatCode);
            Assert.Equal(reported, wave.Bits);
            Assert.Equal(channels, wave.Channels);
            Assert.Equal(8000, wave.Rate);
            Assert.Equal(.1, wave.Seconds, 6);
            Assert.Equal(0f, wave.SamplePeak, 4);
            Assert.Equal(2L, wave.FullScaleFrames); // -1 and the largest positive code
            Assert.Equal(.49875, wave.MeanLeft, 1e-6);
            Assert.Equal(channels == 2 ? -.25f : 0, wave.MeanRight, 6);
        }

        [Theory]
        [InlineData(0, (byte)'X')]  // not RIFF
        [InlineData(8, (byte)'X')]  // not WAVE
        [InlineData(20, (byte)2)]   // format tag 2 (ADPCM)
        [InlineData(40, (byte)0x7E)] // data size 3200 cut to 3198: a partial 4-byte frame
        [InlineData(-1, (byte)0)]   // file cut short of its data chunk
        public void RefusesWhatItCannotRead(int offset, byte patch)
        {
            var bytes = Build(1, 16, 0, 2, false, false);
            if (offset < 0) Array.Resize(ref bytes, bytes.Length - 10);
            else bytes[offset] = patch;
            var error = Assert.Throws<InvalidDataException>(() => Analyze(bytes));
            Assert.Equal(offset < 0, error.Message.Contains("incompleto"));
        }

        [Fact]
        public void ExtensibleWithUnknownSubformatIsRefused()
        {
            var bytes = Build(0xFFFE, 16, 16, 2, false, false);
            bytes[44] = 9; // first byte of the subformat GUID
            Assert.Throws<InvalidDataException>(() => Analyze(bytes));
        }

        [Fact]
        public void LoudnessRangeSpansTheGatedPercentiles()
        {
            var range = new LoudnessRange();
            range.Push(-20);
            Assert.True(float.IsNaN(range.Measure())); // fewer than two values
            for (int i = 21; i <= 30; i++) range.Push(-i);
            // Mean power of all is -24.95, so the relative gate at -44.95 drops the -60s; -80 is
            // under the absolute gate and non-finite values are ignored.
            foreach (var l in new[] { -60f, -60f, -60f, -80f, float.NaN, float.NegativeInfinity }) range.Push(l);
            // 11 values from -30 to -20: the 10th percentile is the second lowest (-29), the
            // 95th the highest (-20).
            Assert.Equal(9f, range.Measure(), 4);
        }
    }
}
