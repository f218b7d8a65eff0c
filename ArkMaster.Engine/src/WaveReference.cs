/*
 * Reads a mono or stereo WAV file and measures it for use as a reference. Analyze walks the RIFF
 * chunks to find the format and data chunks, and rejects anything other than 16/24/32-bit PCM or
 * 32-bit float. It then streams the samples in blocks into a MasterMeter, a TonalProfile and a
 * LoudnessRange, while tracking sample peak, channel means and full-scale frames. The private
 * constructor gathers the finished results into read-only fields. LoudnessRange keeps a gated
 * histogram of short-term loudness and reports the spread between its 10th and 95th percentiles.
 */
using System;
using System.IO;
using System.Threading;

namespace ArkMaster
{
    internal sealed class WaveReference
    {
        internal readonly float Integrated, TruePeak, SamplePeak, DynamicRange, MeanLeft, MeanRight;
        internal readonly float[] Balance;
        internal readonly bool HasBalance;
        internal readonly double Seconds;
        internal readonly int Rate, Channels, Bits, FormatCode;
        internal readonly long FullScaleFrames;
        private const uint Riff = 0x46464952, Wave = 0x45564157, Format = 0x20746D66, Data = 0x61746164;
        private static readonly Guid Pcm = new Guid("00000001-0000-0010-8000-00AA00389B71");
        private static readonly Guid Float = new Guid("00000003-0000-0010-8000-00AA00389B71");

        private WaveReference(MasterMeter meter, TonalProfile tone, LoudnessRange range,
            double seconds, int rate, int channels, int bits, int format, long fullScaleFrames,
            float samplePeak, float meanLeft, float meanRight)
        {
            // CurrentPeak is read after Analyze has called FlushTruePeak.
            Integrated = meter.Integrated; TruePeak = meter.CurrentPeak;
            Seconds = seconds; Rate = rate; Channels = channels; Bits = bits;
            FormatCode = format; FullScaleFrames = fullScaleFrames;
            SamplePeak = MasterEngine.Db(samplePeak);
            DynamicRange = range.Measure();
            // Each mean is the average sample value of its channel, which shows any DC offset.
            MeanLeft = meanLeft; MeanRight = meanRight;
            Balance = new float[TonalProfile.Names.Length];
            // Publish flushes the last partial hop; HasBalance stays false for a silent file.
            tone.Publish(); HasBalance = tone.Read(Balance);
        }

        internal static WaveReference Analyze(string path, CancellationToken token)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (stream.Length < 12 || reader.ReadUInt32() != Riff) throw Unsupported();
                // The end is the declared RIFF size plus its 8-byte header, capped at the real
                // file length.
                long end = Math.Min(stream.Length, (long)reader.ReadUInt32() + 8);
                if (reader.ReadUInt32() != Wave) throw Unsupported();
                long position = -1, length = 0;
                int format = 0, channels = 0, container = 0, align = 0, validBits = 0;
                uint rate = 0;
                while (stream.Position + 8 <= end)
                {
                    token.ThrowIfCancellationRequested();
                    uint id = reader.ReadUInt32();
                    long size = reader.ReadUInt32();
                    long chunk = stream.Position;
                    // A chunk larger than the bytes left before the end is reported as an
                    // incomplete file.
                    if (size > end - chunk) throw new InvalidDataException("O WAV está incompleto.");
                    // Only the first format chunk of at least 16 bytes is used: format tag,
                    // channels, sample rate, skipped byte rate, block align and
                    // container bits.
                    if (id == Format && size >= 16 && format == 0)
                    {
                        format = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = reader.ReadUInt32();
                        reader.ReadUInt32();
                        align = reader.ReadUInt16();
                        container = reader.ReadUInt16();
                        validBits = container;
                        // In the extensible form with an extension of at least 22 bytes, the valid
                        // bits and the subformat GUID decide the real type; an unknown GUID leaves
                        // format 0, which fails validation.
                        if (format == 0xFFFE && size >= 40 && reader.ReadUInt16() >= 22)
                        {
                            int valid = reader.ReadUInt16();
                            reader.ReadUInt32();
                            Guid guid = new Guid(reader.ReadBytes(16));
                            if (valid > 0 && valid <= container)
                            {
                                validBits = valid;
                                // Float is only accepted when the valid bits fill the whole
                                // container.
                                format = guid == Pcm ? 1 : guid == Float && valid == container ? 3 : 0;
                            }
                        }
                    }
                    else if (id == Data && position < 0)
                    {
                        position = chunk;
                        length = size;
                    }
                    // Chunks are padded to even sizes, so an odd size skips one extra byte.
                    stream.Position = chunk + size + (size & 1);
                }
                // Requires 1 or 2 channels, 8000–384000 Hz, PCM 16/24/32 or float 32, a block
                // align of channels times bytes per sample, and data holding at least one frame
                // and no partial frame.
                if ((channels != 1 && channels != 2) || rate < 8000 || rate > 384000 ||
                    !((format == 1 && (container == 16 || container == 24 || container == 32)) ||
                    (format == 3 && container == 32)) || align != channels * (container / 8) ||
                    position < 0 || length < align || length % align != 0) throw Unsupported();
                stream.Position = position;
                MasterMeter meter = new MasterMeter(rate, 1);
                TonalProfile tone = new TonalProfile(rate);
                LoudnessRange range = new LoudnessRange();
                // One short-term loudness reading goes into the range every tenth of a second of
                // frames.
                int rangeFrames = (int)Math.Round(rate / 10.0), rangeCount = 0;
                long fullScale = 0, frames = length / align;
                double leftSum = 0.0, rightSum = 0.0;
                float peak = 0;
                // Full-scale limit: for 16-bit PCM it is 1 - 2^-15 = 32767/32768, the largest
                // positive sample; float uses 1.
                float full = format == 3 ? 1f : (float)(1.0 - Math.Pow(2.0, 1 - validBits));
                // Reads 2048 frames at a time; because the data length is a whole number of
                // frames, every block is too, so a frame is never split.
                byte[] chunkBuffer = new byte[2048 * align];
                int bytes = container / 8;
                long remaining = length;
                while (remaining > 0)
                {
                    token.ThrowIfCancellationRequested();
                    int count = (int)Math.Min(remaining, chunkBuffer.Length), read = 0, portion;
                    while (read < count)
                    {
                        portion = stream.Read(chunkBuffer, read, count - read);
                        if (portion == 0) throw new EndOfStreamException("O WAV está incompleto.");
                        read += portion;
                    }
                    int offset = 0;
                    while (offset < count)
                    {
                        float left = Sample(chunkBuffer, offset, format, container);
                        // For mono input, right is 0, so it never raises the peak or the
                        // full-scale count.
                        float right = channels == 2 ? Sample(chunkBuffer, offset + bytes, format, container) : 0;
                        meter.Push(left, right);
                        tone.Push(left, right);
                        peak = Math.Max(peak, Math.Max(Math.Abs(left), Math.Abs(right)));
                        leftSum += left; rightSum += right;
                        // Counts frames in which either channel reaches negative or positive full
                        // scale.
                        if (left <= -1f || right <= -1f || left >= full || right >= full) fullScale++;
                        if (++rangeCount == rangeFrames) { range.Push(meter.ShortTerm); rangeCount = 0; }
                        offset += align;
                    }
                    remaining -= count;
                }
                meter.FlushTruePeak();
                // frames is at least 1 after validation; Bits receives validBits.
                return new WaveReference(meter, tone, range, frames / (double)rate, (int)rate, channels,
                    validBits, format, fullScale, peak, (float)(leftSum / frames), (float)(rightSum / frames));
            }
        }

        private static float Sample(byte[] buffer, int index, int format, int bits)
        {
            if (format == 3)
            {
                float value = BitConverter.ToSingle(buffer, index);
                // Non-finite floats become 0, and all other floats are clamped to ±1000000.
                return float.IsNaN(value) || float.IsInfinity(value) ? 0f :
                    Math.Max(-1000000f, Math.Min(1000000f, value));
            }
            if (bits == 16) return BitConverter.ToInt16(buffer, index) / 32768f;
            if (bits == 32) return BitConverter.ToInt32(buffer, index) / 2147483648f;
            // Assembles a little-endian 24-bit sample; casting the top byte to sbyte carries the
            // sign.
            int sample = buffer[index] | (buffer[index + 1] << 8) | ((sbyte)buffer[index + 2] << 16);
            return sample / 8388608f;
        }

        private static InvalidDataException Unsupported()
        {
            return new InvalidDataException("Escolha um WAV mono ou estéreo em PCM 16/24/32 bits ou float 32 bits.");
        }
    }

    internal sealed class LoudnessRange
    {
        private const double AbsoluteGate = -70.0;
        /// <summary>
        /// 1801 bins of 0.1 each, starting at -70; the last bin collects everything from +110
        /// upward.
        /// </summary>
        private readonly int[] histogram = new int[1801];
        private double power;
        private long frames;

        internal void Push(float loudness)
        {
            if (loudness < AbsoluteGate || float.IsNaN(loudness) || float.IsInfinity(loudness)) return;
            // Example: -23.0 lands in bin (-23 + 70) * 10 = 470.
            int index = Math.Min(histogram.Length - 1, (int)Math.Floor((loudness - AbsoluteGate) * 10.0));
            histogram[index]++;
            power += Math.Pow(10.0, loudness / 10f);
            frames++;
        }

        internal float Measure()
        {
            if (frames < 2) return float.NaN;
            // The relative gate sits 20 below the mean power in decibels and is never below -70.
            double relative = Math.Max(AbsoluteGate, 10.0 * Math.Log10(power / frames) - 20.0);
            int start = Math.Max(0, Math.Min(histogram.Length - 1, (int)Math.Ceiling((relative - AbsoluteGate) * 10.0)));
            long count = 0;
            for (int i = start; i < histogram.Length; i++) count += histogram[i];
            if (count < 2) return float.NaN;
            // Returns the distance between the 95th and 10th percentile bins, times 0.1.
            return (float)((Quantile(start, count, 0.95) - Quantile(start, count, 0.10)) * 0.1);
        }

        private int Quantile(int start, long count, double fraction)
        {
            // Target index into the sorted gated values: a count of 11 and a fraction of 0.10 give
            // target 1, the second lowest; bins are walked until the target is used up.
            long target = (long)Math.Round(fraction * (count - 1));
            for (int i = start; i < histogram.Length; i++)
            {
                target -= histogram[i];
                if (target < 0) return i;
            }
            return histogram.Length - 1;
        }
    }
}
