/*
 * Stand-in VST 2 host, not a real one: the start of Ark Master where no host runs.
 *   render ENTRADA.wav SAIDA.wav [Voz=A.wav Bateria=B.wav Baixo=C.wav Instrumentos=D.wav]
 *          [--load ESTADO] [--save ESTADO] [INDICE=VALOR ...]
 *     renders offline to a 32-bit float WAV and prints every parameter's name, display and label.
 *   window ENTRADA.wav [stems as above]
 *     opens the editor in a window and plays the WAV (and stems) in a loop in real time, the output
 *     discarded, so the meters, the Magia and the reference comparison have signal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ArkHost
{
    internal static unsafe class Program
    {
        private const int Block = 512;
        private static readonly string[] Stems = { "Voz", "Bateria", "Baixo", "Instrumentos" };

        private static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "render" || args.Length < 3) && args[0] != "window")
            {
                Console.Error.WriteLine("uso: arkhost render ENTRADA.wav SAIDA.wav [Stem=arquivo.wav] [--load ESTADO] [--save ESTADO] [INDICE=VALOR]\n     arkhost window ENTRADA.wav [Stem=arquivo.wav]");
                return 2;
            }
            bool render = args[0] == "render";
            Wave song = Wave.Read(args[1]);
            // Inputs 0 and 1 are the mix; stem i plays on inputs 2+2i and 3+2i.
            float[][] inputs = new float[2 + Stems.Length * 2][];
            inputs[0] = song.Left; inputs[1] = song.Right;
            string load = null, save = null;
            List<string[]> settings = new List<string[]>();
            Plugin plugin = new Plugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArkMaster.dll"));
            if (plugin.Effect == null) { Console.Error.WriteLine("O plug-in não abriu."); return 1; }
            plugin.Level = render ? 4 : 2;
            plugin.Dispatch(10, 0, IntPtr.Zero, IntPtr.Zero, song.Rate);
            plugin.Dispatch(11, 0, (IntPtr)Block);
            plugin.Dispatch(12, 0, (IntPtr)1);
            for (int a = render ? 3 : 2; a < args.Length; a++)
            {
                if (args[a] == "--load" || args[a] == "--save")
                {
                    if (args[a] == "--load") load = args[++a]; else save = args[++a];
                    continue;
                }
                string[] pair = args[a].Split(new[] { '=' }, 2);
                int stem = Array.IndexOf(Stems, pair[0]);
                if (stem >= 0)
                {
                    Wave part = Wave.Read(pair[1]);
                    inputs[2 + stem * 2] = Fit(part.Left, song.Left.Length);
                    inputs[3 + stem * 2] = Fit(part.Right, song.Left.Length);
                }
                else settings.Add(pair);
            }
            // Unconnected stem pins get silence, as a host gives a pin with nothing routed to it.
            for (int i = 2; i < inputs.Length; i++) if (inputs[i] == null) inputs[i] = new float[song.Left.Length];
            if (load != null && !plugin.LoadState(File.ReadAllBytes(load))) { Console.Error.WriteLine("Estado recusado: " + load); return 1; }
            foreach (string[] pair in settings) plugin.Set(int.Parse(pair[0], CultureInfo.InvariantCulture), float.Parse(pair[1], CultureInfo.InvariantCulture));
            if (render) Render(plugin, inputs, song.Rate, args[2], save);
            else Play(plugin, inputs, song.Rate);
            plugin.Dispatch(1);
            return 0;
        }

        private static float[] Fit(float[] samples, int length)
        {
            Array.Resize(ref samples, length);
            return samples;
        }

        private static void Render(Plugin plugin, float[][] inputs, int rate, string output, string save)
        {
            int parameters = plugin.Effect->Parameters;
            for (int i = 0; i < parameters; i++)
                Console.WriteLine("{0,2} {1,-8} {2} {3}", i, plugin.Text(8, i), plugin.Text(7, i), plugin.Text(6, i));
            // The look-ahead delays the output by Delay frames: the input is padded with silence for
            // that long and the same number of leading frames is dropped.
            int delay = plugin.Effect->Delay, length = inputs[0].Length, total = length + delay;
            float[] left = new float[total], right = new float[total];
            float[][] block = new float[inputs.Length][];
            for (int i = 0; i < block.Length; i++) block[i] = new float[Block];
            float[][] result = { new float[Block], new float[Block] };
            for (int start = 0; start < total; start += Block)
            {
                int frames = Math.Min(Block, total - start);
                for (int i = 0; i < block.Length; i++)
                    for (int s = 0; s < frames; s++) block[i][s] = start + s < length ? inputs[i][start + s] : 0;
                plugin.Process(block, result, frames);
                Array.Copy(result[0], 0, left, start, frames);
                Array.Copy(result[1], 0, right, start, frames);
            }
            Wave.Write(output, rate, left, right, delay, length);
            if (save != null) File.WriteAllBytes(save, plugin.SaveState());
            Console.WriteLine("{0}: {1} quadros, atraso {2}", output, length, delay);
        }

        private static void Play(Plugin plugin, float[][] inputs, int rate)
        {
            IntPtr bounds;
            plugin.Dispatch(13, 0, IntPtr.Zero, (IntPtr)(&bounds));
            // top, left, bottom, right
            short* rect = (short*)bounds;
            Application.EnableVisualStyles();
            Form window = new Form { Text = "Ark Master", ClientSize = new Size(rect[3] - rect[1], rect[2] - rect[0]), FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false };
            bool playing = true;
            Thread audio = new Thread(() =>
            {
                float[][] block = new float[inputs.Length][];
                for (int i = 0; i < block.Length; i++) block[i] = new float[Block];
                float[][] discarded = { new float[Block], new float[Block] };
                Stopwatch clock = Stopwatch.StartNew();
                long played = 0;
                int length = inputs[0].Length;
                while (Volatile.Read(ref playing))
                {
                    for (int s = 0; s < Block; s++, played++)
                        for (int i = 0; i < block.Length; i++) block[i][s] = inputs[i][played % length];
                    plugin.Process(block, discarded, Block);
                    // Blocks are paced by the system clock with Thread.Sleep rather than requested
                    // by a sound card, as a real host's audio callback would request them, so they
                    // can arrive late or in bursts and nothing reaches an audio device.
                    int ahead = (int)(played * 1000 / rate - clock.ElapsedMilliseconds);
                    if (ahead > 0) Thread.Sleep(ahead);
                }
            }) { IsBackground = true };
            window.Shown += delegate
            {
                plugin.Dispatch(14, 0, IntPtr.Zero, window.Handle);
                audio.Start();
            };
            window.FormClosing += delegate
            {
                Volatile.Write(ref playing, false);
                audio.Join();
                plugin.Dispatch(15);
            };
            Application.Run(window);
        }
    }

    /// <summary>
    /// A WAV file as two channels of floats: 16 and 24-bit PCM or 32-bit float, mono or stereo, in
    /// and 32-bit float stereo out.
    /// </summary>
    internal sealed class Wave
    {
        internal float[] Left, Right;
        internal int Rate;

        internal static Wave Read(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                bool riff = reader.ReadUInt32() == 0x46464952;
                reader.ReadUInt32();
                if (!riff || reader.ReadUInt32() != 0x45564157) throw new InvalidDataException(path + ": não é um WAV.");
                int format = 0, channels = 0, rate = 0, bits = 0;
                byte[] data = null;
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    uint id = reader.ReadUInt32();
                    int size = reader.ReadInt32();
                    byte[] body = reader.ReadBytes(size);
                    if ((size & 1) != 0 && reader.BaseStream.Position < reader.BaseStream.Length) reader.ReadByte();
                    if (id == 0x20746D66)
                    {
                        format = BitConverter.ToUInt16(body, 0); channels = BitConverter.ToUInt16(body, 2);
                        rate = BitConverter.ToInt32(body, 4); bits = BitConverter.ToUInt16(body, 14);
                        // The extensible form keeps the real format tag at the start of its subformat.
                        if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(body, 24);
                    }
                    else if (id == 0x61746164) data = body;
                }
                if (data == null || channels < 1 || channels > 2 || !(format == 1 && (bits == 16 || bits == 24) || format == 3 && bits == 32))
                    throw new InvalidDataException(path + ": use PCM 16/24 bits ou float 32 bits, mono ou estéreo.");
                int bytes = bits / 8, frames = data.Length / (bytes * channels);
                Wave wave = new Wave { Rate = rate, Left = new float[frames] };
                wave.Right = channels == 2 ? new float[frames] : wave.Left;
                for (int f = 0; f < frames; f++)
                    for (int c = 0; c < channels; c++)
                    {
                        int at = (f * channels + c) * bytes;
                        float sample = format == 3 ? BitConverter.ToSingle(data, at) : bits == 16 ? BitConverter.ToInt16(data, at) / 32768f
                            : (data[at] | data[at + 1] << 8 | (sbyte)data[at + 2] << 16) / 8388608f;
                        (c == 0 ? wave.Left : wave.Right)[f] = sample;
                    }
                return wave;
            }
        }

        /// <summary>
        /// Writes frames start to start+length of the two channels.
        /// </summary>
        internal static void Write(string path, int rate, float[] left, float[] right, int start, int length)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x46464952); writer.Write(36 + length * 8); writer.Write(0x45564157);
                writer.Write(0x20746D66); writer.Write(16); writer.Write((short)3); writer.Write((short)2);
                writer.Write(rate); writer.Write(rate * 8); writer.Write((short)8); writer.Write((short)32);
                writer.Write(0x61746164); writer.Write(length * 8);
                for (int f = start; f < start + length; f++) { writer.Write(left[f]); writer.Write(right[f]); }
            }
        }
    }
}
