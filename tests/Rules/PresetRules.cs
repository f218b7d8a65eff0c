/*
 * Checks UserPreset text files, which hold a header line and then one value per slot, and the
 * MasterPreset library. Save writes all 55 values but writes slots 5 and 12 as defaults. Load
 * takes a file only if it is whole and valid, leaves the target's slots 5 and 12 alone and fills
 * slots missing from the file from MasterEngine.Defaults. A library preset writes only the slots
 * it defines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static ArkMaster.Tests.Support;

namespace ArkMaster.Tests
{
    public class PresetRules
    {
        /// <summary>
        /// The first line every preset file must carry; a file with a different version number is
        /// refused.
        /// </summary>
        private const string Header = "ARK MASTER PRESET 1";

        [Fact]
        public void SaveAndLoadRoundTripKeepsSlots5And12Out()
        {
            var source = Open(8000, out var a);
            // Each slot gets its own value, (i+1)/64, so a misplaced line would show;
            // sixty-fourths are exact in float.
            for (int i = 0; i < 55; i++) a.Set(i, (i + 1) / 64f);
            var path = Path.GetTempFileName();
            try
            {
                UserPreset.Save(path, source);
                var lines = File.ReadAllLines(path);
                // One header line plus 55 values.
                Assert.Equal(56, lines.Length);
                Assert.Equal(Header, lines[0]);
                Assert.Equal("0", lines[1 + 5]);  // defaults, not 6/64 and 13/64
                Assert.Equal("0", lines[1 + 12]);
                var target = Open(8000, out var b);
                // These two slots are set before loading to prove the loaded file leaves them
                // alone.
                b.Set(5, 1); b.Set(12, 1);
                UserPreset.Load(path, target);
                for (int i = 0; i < 55; i++) Assert.Equal(i == 5 || i == 12 ? 1f : (i + 1) / 64f, b.Get(i));
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData(Header, 44, "0.5", 0, true)]  // 44 values: the rest go to defaults
        [InlineData("ARK MASTER PRESET 2", 44, "0.5", 0, false)]
        [InlineData(Header, 43, "0.5", 0, false)]
        [InlineData(Header, 56, "0.5", 0, false)]
        [InlineData(Header, 44, "1.5", 0, false)]
        [InlineData(Header, 44, "-0.1", 0, false)]
        [InlineData(Header, 44, "NaN", 0, false)]
        [InlineData(Header, 44, "0.5", 400, false)] // valid values padded past 16 KiB
        public void LoadTakesOnlyAValidFileWhole(string header, int count, string value, int pad, bool accepted)
        {
            var plugin = Open(8000, out var host);
            for (int i = 0; i < 55; i++) host.Set(i, .25f);
            // One header line, then count lines of value; with pad 400 each line is 404 bytes, so
            // 44 lines come to 17776 bytes, past 16 KiB.
            var text = header + "\n" + string.Concat(Enumerable.Repeat(value + new string(' ', pad) + "\n", count));
            var path = Temp(System.Text.Encoding.UTF8.GetBytes(text));
            try
            {
                if (accepted) UserPreset.Load(path, plugin);
                else Assert.Throws<InvalidDataException>(() => UserPreset.Load(path, plugin));
                for (int i = 0; i < 55; i++)
                    Assert.Equal(!accepted || i == 5 || i == 12 ? .25f : i < 44 ? .5f : MasterEngine.Defaults[i], host.Get(i));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void MasterPresetWritesItsScaledValuesOnly()
        {
            var plugin = Open(8000, out var host);
            // Every slot starts at .9, so any slot the preset leaves alone still reads .9.
            for (int i = 0; i < 55; i++) host.Set(i, .9f);
            // Hip-hop: bass .35, mid .25, air -.15, 16 %, width 100, de-ess 14 %, 6500 Hz, -13 LUFS, -1 dB, sub.
            MasterPreset.Library[2].Apply(plugin);
            var expected = new Dictionary<int, float>
            {
                [0] = .5f, [1] = 3.35f / 6, [2] = 2.85f / 6, [3] = .16f, [4] = .8f, [6] = 1, [7] = 3.25f / 6,
                [8] = .5f, [11] = 1, [25] = .14f, [26] = 2500f / 6000, [27] = 11f / 18,
            };
            // Slots missing from the map must still read .9; the rest match to five decimals.
            for (int i = 0; i < 55; i++) Assert.Equal(expected.TryGetValue(i, out var v) ? v : .9f, host.Get(i), 5);
        }
    }
}
