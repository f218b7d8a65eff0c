/*
 * Loads the built plug-in library through the test host's Plugin wrapper and checks what a host
 * sees. This covers the effect record returned by the entry point, audio processing, parameter
 * texts, saved state chunks and answers to host queries. Open prepares a plug-in the way a host
 * does before processing, and Instance recovers the managed object behind the record. Inputs,
 * Outputs and Peak build ten-pin sine signals and stereo buffers and take peak readings, and the
 * editor and engine tests import them too.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ArkHost;
using Xunit;

namespace ArkMaster.Tests
{
    /// <summary>
    /// One test a job of the plug-in's host side, each through the entry and its effect record as a
    /// host drives them.
    /// </summary>
    public unsafe class PluginJobTests
    {
        /// <summary>
        /// The library is expected in the test output folder.
        /// </summary>
        internal static readonly string Library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArkMaster.dll");

        /// <summary>
        /// A plug-in at the given rate, resumed, as a host prepares one before processing.
        /// </summary>
        internal static Plugin Open(float rate = 44100)
        {
            Plugin plugin = new Plugin(Library);
            // The rate goes in the float argument first, and the record's look-ahead delay follows
            // it: 240 frames at 48 kHz in the load test.
            plugin.Dispatch(10, 0, IntPtr.Zero, IntPtr.Zero, rate);
            plugin.Dispatch(11, 0, (IntPtr)512);
            // Resumed last, after the rate and the block size of 512 are set.
            plugin.Dispatch(12, 0, (IntPtr)1);
            return plugin;
        }

        /// <summary>
        /// The record's Instance slot holds a GCHandle, which is turned back into the managed
        /// object that keeps the plug-in's private state.
        /// </summary>
        internal static VstPlugin Instance(Plugin plugin) => (VstPlugin)GCHandle.FromIntPtr(plugin.Effect->Instance).Target;

        /// <summary>
        /// Ten input pins of a sine at the given amplitude on the pins listed, silence elsewhere.
        /// </summary>
        internal static float[][] Inputs(int frames, float amplitude, params int[] pins)
        {
            // Always ten pins, matching the record's ten inputs. Pins not listed stay zero.
            float[][] inputs = new float[10][];
            for (int i = 0; i < inputs.Length; i++) inputs[i] = new float[frames];
            foreach (int pin in pins)
                for (int s = 0; s < frames; s++) inputs[pin][s] = amplitude * (float)Math.Sin(2 * Math.PI * 440 * s / 44100.0);
            return inputs;
        }

        /// <summary>
        /// Two channels, matching the record's two outputs.
        /// </summary>
        internal static float[][] Outputs(int frames) => new[] { new float[frames], new float[frames] };

        internal static float Peak(float[] samples, int from = 0)
        {
            float peak = 0;
            // Largest absolute sample from index from to the end. Returns 0 for an empty or silent
            // range.
            for (int s = from; s < samples.Length; s++) peak = Math.Max(peak, Math.Abs(samples[s]));
            return peak;
        }

        /// <summary>
        /// Passed between domains by reference, so Open runs in the other domain and only the long
        /// result comes back.
        /// </summary>
        public sealed class Isolated : MarshalByRefObject
        {
            /// <summary>
            /// Calls VstEntry with 1 as the host argument and returns the pointer as a number,
            /// which is 0 when no record is given.
            /// </summary>
            public long Open(string library) => ((IntPtr)Assembly.LoadFrom(library).GetType("Module", true).GetMethod("VstEntry").Invoke(null, new object[] { (IntPtr)1 })).ToInt64();
        }

        [Fact]
        public void LoadGivesTheRecordOnlyToAHostThatAnswersWithTheEngineBeside()
        {
            Plugin plugin = Open(48000);
            Plugin.Record record = *plugin.Effect;
            // The 55 parameters and 10 inputs match the chunk length and pin counts used in the
            // other tests. 600 also comes back from opcode 49 in the query test.
            Assert.Equal((0x56737450, 55, 10, 2, 1 | 16 | 32, 0x41524D53, 600), (record.Magic, record.Parameters, record.Inputs, record.Outputs, record.Flags, record.Id, record.Version));
            // 5 ms of look-ahead at 48 kHz.
            Assert.Equal(240, record.Delay);
            // Closes this plug-in before the refused loads below.
            plugin.Dispatch(1);
            // A Plugin created with 0 as its second argument gets no record.
            Assert.True(new Plugin(Library, 0).Effect == null);
            // An IntPtr.Zero host argument makes the entry return IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, Assembly.LoadFrom(Library).GetType("Module").GetMethod("VstEntry").Invoke(null, new object[] { IntPtr.Zero }));
            // Without ArkMaster.Engine.bin beside ArkMaster.dll, in a domain that has loaded neither.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(Library, Path.Combine(folder, "ArkMaster.dll"));
            // The new domain's base folder holds only the copied library.
            AppDomain domain = AppDomain.CreateDomain("sem motor", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                Isolated isolated = (Isolated)domain.CreateInstanceFromAndUnwrap(typeof(Isolated).Assembly.Location, typeof(Isolated).FullName);
                // Even with a nonzero host argument, the entry answers 0 in that domain.
                Assert.Equal(0, isolated.Open(Path.Combine(folder, "ArkMaster.dll")));
            }
            finally
            {
                // Unloaded first, then the folder and the copied library are removed.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ProcessingRendersUnderTheCeilingAndTheAddingProcessAddsTheSameRender()
        {
            const int frames = 44100;
            // Two plug-ins with identical settings, so the adding call can be compared with the
            // replacing one.
            Plugin replacing = Open(), adding = Open();
            foreach (Plugin plugin in new[] { replacing, adding }) plugin.Set(0, 1f);
            float[][] inputs = Inputs(frames, 0.5f, 0, 1), rendered = Outputs(frames), added = Outputs(frames);
            // The adding buffers start at 0.25, so a sum can be told apart from an overwrite.
            for (int s = 0; s < frames; s++) added[0][s] = added[1][s] = 0.25f;
            replacing.Process(inputs, rendered, frames);
            // The false argument selects the adding call, which sums into the outputs instead of
            // replacing them.
            adding.Process(inputs, added, frames, false);
            // Drive +12 dB on a 0.5 sine: the limiter holds it at the -1 dBFS ceiling, and the
            // look-ahead delays it by Delay frames.
            Assert.InRange(Peak(rendered[0]), 0.85f, 0.8913f);
            // The frame just before the delay ends is still silent.
            Assert.Equal(0, rendered[1][replacing.Effect->Delay - 1]);
            // Every 97th frame, the adding output equals the replacing render plus the 0.25
            // already there, to five decimals.
            for (int s = 0; s < frames; s += 97) Assert.Equal(rendered[1][s] + 0.25f, added[1][s], 5);
        }

        [Fact]
        public void StemsMixInOnlyWhenParameterTenIsOn()
        {
            const int frames = 8192;
            Plugin plugin = Open();
            // Bateria on pins 4 and 5, the mix silent.
            float[][] output = Outputs(frames);
            plugin.Process(Inputs(frames, 0.3f, 4, 5), output, frames);
            // With parameter 10 at 0, the stems are ignored and the silent mix gives silence.
            Assert.Equal(0, Peak(output[0]));
            plugin.Set(10, 1);
            plugin.Process(Inputs(frames, 0.3f, 4, 5), output, frames);
            // Peak over the second half only, well past the look-ahead delay.
            float full = Peak(output[0], frames / 2);
            // Around the 0.3 stem amplitude, so the stem reaches the output at about unity.
            Assert.InRange(full, 0.25f, 0.35f);
            // Bateria's gain at -12 dB.
            plugin.Set(16, 0);
            plugin.Process(Inputs(frames, 0.3f, 4, 5), output, frames);
            // -12 dB is a factor of about 0.251, hence the 0.2 to 0.3 range.
            Assert.InRange(Peak(output[0], frames / 2) / full, 0.2f, 0.3f);
        }

        [Fact]
        public void ParametersReadBackWithNameLabelAndDisplay()
        {
            Plugin plugin = Open();
            plugin.Set(0, 0.75f);
            Assert.Equal(0.75f, plugin.Get(0));
            // Opcodes 8, 6 and 7 give the name, unit and display text, so index 0 at 0.75 reads as
            // Drive, dB, 6.0.
            Assert.Equal(("Drive", "dB", "6.0"), (plugin.Text(8, 0), plugin.Text(6, 0), plugin.Text(7, 0)));
            plugin.Set(11, 1);
            // With parameter 11 on, the ceiling's unit reads dBTP. The engine rules show dBFS for
            // it.
            Assert.Equal(("Teto", "dBTP", "-1.0"), (plugin.Text(8, 4), plugin.Text(6, 4), plugin.Text(7, 4)));
            // Opcode 26 answers 1 for the last parameter, 54, and 0 for 55, one past the 55
            // parameters.
            Assert.Equal((IntPtr)1, plugin.Dispatch(26, 54));
            Assert.Equal(IntPtr.Zero, plugin.Dispatch(26, 55));
        }

        [Fact]
        public void AChunkSavedIsRestoredAndAnUnknownOneRefused()
        {
            Plugin plugin = Open();
            plugin.Set(3, 0.4f);
            plugin.Set(54, 0.9f);
            byte[] state = plugin.SaveState();
            // A 4-byte header plus one 4-byte float for each of the 55 parameters makes 224 bytes.
            Assert.Equal(4 + 55 * 4, state.Length);
            // The header is read back as the first Int32 of the chunk.
            Assert.Equal(0x41524D06, BitConverter.ToInt32(state, 0));
            plugin.Set(3, 0);
            plugin.Set(54, 0);
            Assert.True(plugin.LoadState(state));
            Assert.Equal((0.4f, 0.9f), (plugin.Get(3), plugin.Get(54)));
            // Flipping bits of the header's first byte makes the header unknown.
            state[0] ^= 0x7F;
            plugin.Set(3, 0);
            Assert.False(plugin.LoadState(state));
            // A refused chunk leaves the parameters as they were.
            Assert.Equal(0, plugin.Get(3));
        }

        [Fact]
        public void HostQueriesAreAnswered()
        {
            Plugin plugin = Open();
            // 128 bytes on the stack. The tests read a name at offset 0, an int at 64 and a short
            // name at 72.
            byte* pin = stackalloc byte[128];
            // Input pin 5 is Bateria R, the right side of the stem on pins 4 and 5.
            Assert.Equal((IntPtr)1, plugin.Dispatch(33, 5, IntPtr.Zero, (IntPtr)pin));
            Assert.Equal(("Bateria R", 1, "Bater R"), (Marshal.PtrToStringAnsi((IntPtr)pin), *(int*)(pin + 64), Marshal.PtrToStringAnsi((IntPtr)(pin + 72))));
            Assert.Equal((IntPtr)1, plugin.Dispatch(34, 0, IntPtr.Zero, (IntPtr)pin));
            Assert.Equal(("Master L", 3), (Marshal.PtrToStringAnsi((IntPtr)pin), *(int*)(pin + 64)));
            // Output index 2 is past the two outputs and is refused.
            Assert.Equal(IntPtr.Zero, plugin.Dispatch(34, 2, IntPtr.Zero, (IntPtr)pin));
            Assert.Equal(("Master", "Master", "Ark Master", "BRASATO Softwares", "Ark Master"), (plugin.Text(5), plugin.Text(29), plugin.Text(45), plugin.Text(47), plugin.Text(48)));
            Assert.Equal((1, 600, 220, 2400, 1, 1), ((int)plugin.Dispatch(35), (int)plugin.Dispatch(49), (int)plugin.Dispatch(52), (int)plugin.Dispatch(58), (int)plugin.Dispatch(71), (int)plugin.Dispatch(72)));
            // Unmanaged ANSI strings for the two capability queries, freed afterwards.
            IntPtr bypass = Marshal.StringToHGlobalAnsi("bypass"), other = Marshal.StringToHGlobalAnsi("sendVstEvents");
            // Only bypass is claimed; the other capability answers 0.
            Assert.Equal(((IntPtr)1, IntPtr.Zero), (plugin.Dispatch(51, 0, IntPtr.Zero, bypass), plugin.Dispatch(51, 0, IntPtr.Zero, other)));
            Marshal.FreeHGlobal(bypass);
            Marshal.FreeHGlobal(other);
            // Soft bypass passes the input through, delayed by the look-ahead, even with Drive up.
            plugin.Set(0, 1);
            Assert.Equal((IntPtr)1, plugin.Dispatch(44, 0, (IntPtr)1));
            float[][] inputs = Inputs(44100, 0.5f, 0, 1), output = Outputs(44100);
            plugin.Process(inputs, output, 44100);
            // Frame 40000 equals the input 220 frames earlier to four decimals, untouched by Drive
            // at full.
            Assert.Equal(inputs[0][40000 - 220], output[0][40000], 4);
            // Closing answers 1.
            Assert.Equal((IntPtr)1, plugin.Dispatch(1));
        }
    }
}
