/*
 * Checks the hosted plug-in's edge rules: state chunks are accepted only at the exact value count
 * for their id, Set clamps and drops NaN, offline rendering turns off the level-matched compare,
 * Magia works on Drive through a capture, apply and undo sequence, and non-finite or extreme input
 * is cleaned. Each test opens a fresh 8 kHz instance through Support.Open, sets slots with
 * host.Set and plays audio with Run in 512-frame blocks. The Magia tests must call StartMagic
 * before the audio and ApplyMagic after it.
 */
using System;
using System.IO;
using Xunit;
using static ArkMaster.Tests.Support;
using static ArkMaster.Tests.PluginJobTests;

namespace ArkMaster.Tests
{
    public class PluginRules
    {
        /// <summary>
        /// Builds a chunk as a 4-byte id followed by count floats of 4 bytes each, in the
        /// platform's byte order; for example, count 6 gives 28 bytes.
        /// </summary>
        private static byte[] Chunk(int id, int count, float value)
        {
            var bytes = new byte[4 + count * 4];
            BitConverter.GetBytes(id).CopyTo(bytes, 0);
            for (int i = 0; i < count; i++) BitConverter.GetBytes(value).CopyTo(bytes, 4 + i * 4);
            return bytes;
        }

        [Theory]
        [InlineData(0x41524D01, 6)]
        [InlineData(0x41524D02, 10)]
        [InlineData(0x41524D03, 25)]
        [InlineData(0x41524D04, 28)]
        [InlineData(0x41524D05, 44)]
        [InlineData(0x41524D06, 55)]
        public void ChunkLoadsItsIdOnlyAtItsSize(int id, int count)
        {
            Open(8000, out var host);
            // All 55 slots start at .75, so a refused chunk can be seen to change nothing.
            for (int i = 0; i < 55; i++) host.Set(i, .75f);
            // A chunk one value too long or too short for its id must be refused, and the loop
            // that follows checks that both refusals left every slot alone.
            Assert.False(host.LoadState(Chunk(id, count + 1, .25f)));
            Assert.False(host.LoadState(Chunk(id, count - 1, .25f)));
            for (int i = 0; i < 55; i++) Assert.Equal(.75f, host.Get(i));
            Assert.True(host.LoadState(Chunk(id, count, .25f)));
            // An accepted chunk sets its first count slots and resets the rest to
            // MasterEngine.Defaults rather than keeping .75; at count 55 no slot falls back to a
            // default.
            for (int i = 0; i < 55; i++) Assert.Equal(i < count ? .25f : MasterEngine.Defaults[i], host.Get(i));
        }

        [Fact]
        public void ChunkShorterThanAnIdIsRefused()
        {
            Open(8000, out var host);
            // Three bytes cannot hold a 4-byte id, so the load fails and slot 3 keeps its default.
            Assert.False(host.LoadState(new byte[] { 6, 0x4D, 0x52 }));
            Assert.Equal(MasterEngine.Defaults[3], host.Get(3));
        }

        [Fact]
        public void MatchedCompareIsOffWhenTheHostRendersOffline()
        {
            Open(8000, out var host);
            host.Set(0, .75f); host.Set(12, 1); // +6 dB, level-matched A/B
            // The test name ties this Level value to offline rendering, under which the compare
            // must not pull the +6 dB back down.
            host.Level = 4;
            // The expected peak is the 0.1 sine times 1.99526, which is +6 dB, read from frame
            // 28000 on so the gain has settled.
            Assert.Equal(.1f * 1.99526f, Peak(Run(host, Sine(.1, 440, 8000, 32000)), 28000), 3);
        }

        [Fact]
        public void SetClampsAndIgnoresNaN()
        {
            Open(8000, out var host);
            host.Set(3, 1.4f); Assert.Equal(1f, host.Get(3));
            host.Set(3, -3f); Assert.Equal(0f, host.Get(3));
            // Infinity clamps to 1 like any value above the range, while the NaN that follows is
            // ignored, so the slot keeps that 1.
            host.Set(3, float.PositiveInfinity); Assert.Equal(1f, host.Get(3));
            host.Set(3, float.NaN); Assert.Equal(1f, host.Get(3));
        }

        /// <summary>Starts the Magia and plays a 1 kHz sine into it.</summary>
        private static VstPlugin Capture(out ArkHost.Plugin host, double amplitude, double seconds)
        {
            // Magia hears only audio played after StartMagic; seconds times 8000 gives the frame
            // count, so 3.5 s is 28000 frames.
            var plugin = Open(8000, out host);
            plugin.StartMagic();
            Run(host, Sine(amplitude, 1000, 8000, (int)(8000 * seconds)));
            return plugin;
        }

        [Theory]
        [InlineData(.1, 2.9)]  // shorter than 3 s
        [InlineData(0, 4)]     // silent
        [InlineData(.001, 4)]  // -60 LUFS, under -55
        public void MagiaRefusesShortOrSilentCapture(double amplitude, double seconds)
        {
            var plugin = Capture(out var host, amplitude, seconds);
            Assert.StartsWith("Reproduza pelo menos 3 s", plugin.ApplyMagic());
            // Every refusal leaves Drive, slot 0, at its starting .5.
            Assert.Equal(.5f, host.Get(0));
        }

        [Fact]
        public void MagiaCountsOnlyWhatItsMeterHeardSinceAResume()
        {
            var plugin = Capture(out var host, .5, 2.9);
            // This Dispatch call stands for the resume in the test name and must clear the
            // capture, so the loud 2.9 s before it no longer count and the 0.6 s after it is too
            // short.
            host.Dispatch(12, 0, (IntPtr)1);
            Run(host, Sine(.01, 1000, 8000, 4800));
            Assert.StartsWith("Reproduza pelo menos 3 s", plugin.ApplyMagic());
        }

        [Theory]
        [InlineData(.01, .75f)]    // -40 LUFS asks +26 dB: capped at +6
        [InlineData(.5, .16667f)]  // -6 LUFS, -6 dBTP: target -14 asks -8 dB, under the peak room of 7
        public void MagiaSetsDriveTowardTheTarget(double amplitude, float drive)
        {
            var plugin = Capture(out var host, amplitude, 3.5);
            plugin.ApplyMagic();
            // The expected values fit 24 dB per unit around .5: .75 is +6 dB and .16667 is -8 dB.
            Assert.Equal(drive, host.Get(0), 3);
        }

        [Fact]
        public void UndoRestoresTheDriveBeforeMagiaButKeepsAManualEdit()
        {
            var plugin = Capture(out var host, .01, 3.5);
            plugin.ApplyMagic();
            plugin.ApplyMagic(); // a repeated apply keeps the first previous Drive
            Assert.Equal(.75f, host.Get(0));
            // Undo restores the Drive saved before the first apply, which is .5.
            Assert.Equal("Drive restaurado.", plugin.UndoMagic());
            Assert.Equal(.5f, host.Get(0));

            // A new capture starts from nothing; 28000 frames is 3.5 s at 8 kHz.
            plugin.StartMagic();
            Run(host, Sine(.01, 1000, 8000, 28000));
            plugin.ApplyMagic();
            // After a manual edit, Undo reports the edit and keeps .6 instead of restoring.
            plugin.Edit(0, .6f);
            Assert.Equal("Drive editado manualmente e preservado.", plugin.UndoMagic());
            Assert.Equal(.6f, host.Get(0));
        }

        [Fact]
        public void NonFiniteAndTinyInputIsCleaned()
        {
            // In Original mode the output is the input 40 frames later.
            Open(8000, out var host);
            // Setting slot 5 to 1 selects the Original mode named above.
            host.Set(5, 1);
            // Silent blocks fill the delay first, so each output frame of the next run is the
            // input from 40 frames before.
            Run(host, new float[4096]);
            var input = new float[512];
            new[] { float.NaN, float.PositiveInfinity, float.NegativeInfinity, 1e-30f, 2e6f, -2e6f, .25f }.CopyTo(input, 0);
            var output = Run(host, input);
            // NaN, both infinities and 1e-30 all come out as 0.
            for (int i = 0; i < 4; i++) Assert.Equal(0f, output[40 + i]);
            // 2e6 and -2e6 come out clamped to plus and minus 1e6.
            Assert.Equal(1e6, output[44], 10.0);
            Assert.Equal(-1e6, output[45], 10.0);
            Assert.Equal(.25, output[46], 1e-4);
        }
    }
}
