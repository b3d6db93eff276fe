using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ChiliSetup
{
    // The disc's music as the music tool exported it: interleaved 16-bit
    // samples, and the loop points in frames (none when LoopEnd is not past
    // LoopStart).
    public sealed class Track
    {
        public short[] Samples;
        public int Channels, Rate;
        public long LoopStart, LoopEnd;

        public long Frames { get { return Channels > 0 ? Samples.Length / Channels : 0; } }
    }

    // Plays a track without end: 0..LoopEnd once, then LoopStart..LoopEnd round
    // and round. A track without loop points loops whole, its last 250 ms
    // crossfaded at equal power into its first, so the seam is not heard.
    public sealed class Looper
    {
        readonly Track track;
        readonly long start, end, fade;
        long at;
        public int Wraps;    // how often the play went back to the loop start

        public Looper(Track t)
        {
            track = t;
            long frames = t.Frames;
            end = Math.Min(t.LoopEnd, frames);
            start = t.LoopStart;
            if (start < 0 || end <= start)
            {
                fade = Math.Min(t.Rate / 4, frames / 2);
                start = fade;
                end = frames;
            }
        }

        public void Fill(short[] buffer, int frames)
        {
            int channels = track.Channels;
            if (end <= 0)
            {
                Array.Clear(buffer, 0, frames * channels);
                return;
            }
            short[] s = track.Samples;
            long fadeFrom = end - fade;
            for (int f = 0; f < frames; f++)
            {
                if (at >= end)
                {
                    at = start;
                    Wraps++;
                }
                long from = at * channels;
                if (at < fadeFrom)
                    Array.Copy(s, from, buffer, f * channels, channels);
                else
                {
                    // The tail fades out as the head fades in; cos² + sin² = 1
                    // keeps the loudness.
                    double x = (at - fadeFrom) * Math.PI / 2 / fade;
                    double outGain = Math.Cos(x), inGain = Math.Sin(x);
                    long head = (at - fadeFrom) * channels;
                    for (int c = 0; c < channels; c++)
                    {
                        double v = s[from + c] * outGain + s[head + c] * inGain;
                        buffer[f * channels + c] = (short)Math.Max(-32768, Math.Min(32767, Math.Round(v)));
                    }
                }
                at++;
            }
        }
    }

    // The music tool's answer and the WAV file it writes.
    public static class TrackFile
    {
        // The tool's line "ok channels=2 rate=44100 samples=N loop=A,B", where
        // N counts frames and "loop=none" means no loop points. False when the
        // tool said no such line.
        public static bool ParseResult(string output, out long loopStart, out long loopEnd, out long frames)
        {
            loopStart = loopEnd = frames = 0;
            if (output == null) return false;
            foreach (string raw in output.Split('\n'))
            {
                string[] words = raw.Trim().Split(' ');
                if (words[0] != "ok") continue;
                foreach (string word in words)
                {
                    if (word.StartsWith("samples="))
                        long.TryParse(word.Substring(8), NumberStyles.None, CultureInfo.InvariantCulture, out frames);
                    else if (word.StartsWith("loop=") && word != "loop=none")
                    {
                        string[] ab = word.Substring(5).Split(',');
                        if (ab.Length == 2)
                        {
                            long.TryParse(ab[0], NumberStyles.None, CultureInfo.InvariantCulture, out loopStart);
                            long.TryParse(ab[1], NumberStyles.None, CultureInfo.InvariantCulture, out loopEnd);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        // A 16-bit PCM WAV file.
        public static Track ReadWav(byte[] wav)
        {
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new InvalidDataException("the track is not a WAV file");
            Track t = null;
            int at = 12;
            while (at + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4);
                int body = at + 8;
                if (size < 0 || size > wav.Length - body) size = wav.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    int format = BitConverter.ToUInt16(wav, body);
                    if ((format != 1 && format != 0xFFFE) || BitConverter.ToUInt16(wav, body + 14) != 16)
                        throw new InvalidDataException("the track is not 16-bit PCM");
                    t = new Track { Channels = BitConverter.ToUInt16(wav, body + 2), Rate = BitConverter.ToInt32(wav, body + 4) };
                }
                else if (id == "data")
                {
                    if (t == null || t.Channels == 0) throw new InvalidDataException("the track's data comes before its format");
                    t.Samples = new short[size / 2];
                    Buffer.BlockCopy(wav, body, t.Samples, 0, t.Samples.Length * 2);
                    return t;
                }
                at = body + size + (size & 1);
            }
            throw new InvalidDataException("the WAV file has no data");
        }

        public static byte[] WriteWav(Track t)
        {
            int data = t.Samples.Length * 2;
            MemoryStream m = new MemoryStream(44 + data);
            BinaryWriter w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + data);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((ushort)1);
            w.Write((ushort)t.Channels);
            w.Write(t.Rate);
            w.Write(t.Rate * t.Channels * 2);
            w.Write((ushort)(t.Channels * 2));
            w.Write((ushort)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data);
            byte[] bytes = new byte[data];
            Buffer.BlockCopy(t.Samples, 0, bytes, 0, data);
            w.Write(bytes);
            w.Flush();
            return m.ToArray();
        }
    }
}
