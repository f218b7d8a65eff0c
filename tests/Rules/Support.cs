/*
 * Helpers shared by the rule tests. Open hands back the hosted plug-in and its instance from one
 * setup. Sine, Temp, Params and Wav build inputs: audio, files on disk, full parameter arrays and
 * in-memory WAV bytes. Run sends audio through host.Process block by block and collects the left
 * output.
 */
using System;
using System.IO;

namespace ArkMaster.Tests
{
    /// <summary>Shared fixtures: a hosted plug-in, sines, block processing and WAV bytes.</summary>
    internal static unsafe class Support
    {
        internal static VstPlugin Open(int rate, out ArkHost.Plugin host)
        {
            // Both the host and the returned instance come from this single Open call.
            host = PluginJobTests.Open(rate);
            return PluginJobTests.Instance(host);
        }

        internal static float[] Sine(double amplitude, double hz, int rate, int frames)
        {
            var s = new float[frames];
            // Sample i is amplitude·sin(2π·hz·i/rate) and starts at 0; for example, 1000 Hz at an
            // 8000 Hz rate repeats every 8 frames.
            for (int i = 0; i < frames; i++) s[i] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / rate));
            return s;
        }

        /// <summary>Runs the same signal on both main inputs in 512-frame blocks; returns the left output.</summary>
        internal static float[] Run(ArkHost.Plugin host, float[] input)
        {
            var output = new float[input.Length];
            for (int at = 0; at < input.Length; at += 512)
            {
                // The last block is shorter when the length is not a multiple of 512; for example,
                // 1000 frames run as 512 and then 488.
                int n = Math.Min(512, input.Length - at);
                var block = new float[n];
                Array.Copy(input, at, block, 0, n);
                var outs = new[] { new float[n], new float[n] };
                // The input array has ten channel slots: the same block goes in the first two and
                // the other eight are null. Only output 0 is copied back.
                host.Process(new[] { block, block, null, null, null, null, null, null, null, null }, outs, n);
                Array.Copy(outs[0], 0, output, at, n);
            }
            return output;
        }

        internal static float[] Params(params (int index, float value)[] sets)
        {
            // The defaults are cloned so no test can change the shared Defaults array.
            var p = (float[])MasterEngine.Defaults.Clone();
            foreach (var s in sets) p[s.index] = s.value;
            return p;
        }

        internal static string Temp(byte[] bytes)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// A WAV with interleaved samples; tag 0xFFFE writes the extensible form whose subformat is
        /// float when floatData is set. odd puts a 3-byte chunk and its pad byte before "fmt ".
        /// </summary>
        internal static byte[] Wav(int tag, int bits, int valid, int channels, bool floatData, bool odd, float[] samples)
        {
            var data = new MemoryStream();
            var d = new BinaryWriter(data);
            foreach (var s in samples)
            {
                if (floatData) { d.Write(s); continue; }
                // A PCM sample is scaled by 2^(bits-1), rounded and clamped to the signed range,
                // so at 16 bits +1.0 becomes 32767 and -1.0 becomes -32768. It is then written low
                // byte first in bits/8 bytes.
                long full = 1L << (bits - 1), q = Math.Max(-full, Math.Min(full - 1, (long)Math.Round(s * (double)full)));
                for (int b = 0; b < bits / 8; b++) d.Write((byte)(q >> (8 * b)));
            }
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            bool ext = tag == 0xFFFE;
            // The RIFF size is written as 0 here and patched once the whole length is known.
            w.Write(0x46464952); w.Write(0); w.Write(0x45564157);
            // The chunk declares 3 bytes but writes 4; the extra byte is the pad that keeps the
            // next chunk at an even offset.
            if (odd) { w.Write(0x6B6E756A); w.Write(3); w.Write(new byte[4]); }
            w.Write(0x20746D66); w.Write(ext ? 40 : 16);
            // The rate is fixed at 8000, and byte rate and block align follow from channels and
            // bits; for example, 2 channels at 16 bits give 32000 and 4.
            w.Write((short)tag); w.Write((short)channels); w.Write(8000); w.Write(8000 * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            if (ext)
            {
                // The extension holds 22 more bytes: the valid bits, a zero channel mask and then
                // the subformat GUID.
                w.Write((short)22); w.Write((short)valid); w.Write(0);
                w.Write(new Guid(floatData ? "00000003-0000-0010-8000-00AA00389B71" : "00000001-0000-0010-8000-00AA00389B71").ToByteArray());
            }
            w.Write(0x61746164); w.Write((int)data.Length); w.Write(data.ToArray());
            var bytes = file.ToArray();
            // The RIFF size counts every byte after the first 8.
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            return bytes;
        }
    }
}
