/*
 * Unit tests for four setup parts, each checked against hand-built input: the JSON reader and
 * writer, the WAV reader and the loop-result parser, the looping player's crossfade, and the .lnk
 * writer. The shortcut tests write real files under a per-instance temporary folder, which Dispose
 * removes. They then read the files back with a small byte-level parser of the shell link format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ChiliSetup
{
    public class JsonTests
    {
        [Fact]
        public void Reads_nesting_escapes_and_numbers()
        {
            object o = Json.Read(" { \"a\" : [ 12, -3, 2.5e1, { \"b\" : null, \"c\" : true } ],\n \"s\" : \"q\\\"\\\\\\/\\u00e9\\n\" } ");
            List<object> a = Json.Arr(o, "a");
            Assert.Equal(new object[] { 12L, -3L, 25.0 }, a.Take(3));
            Assert.True(Json.B(a[3], "c", false) && ((Dictionary<string, object>)a[3])["b"] == null);
            Assert.Equal("q\"\\/\u00e9\n", Json.S(o, "s", null));
            // What is not there, or of another type, gives the fallback.
            Assert.Equal(7L, Json.L(o, "s", 7));
            // "a" holds a list, not an object, so Obj gives null.
            Assert.Null(Json.Obj(o, "a"));
            Assert.Equal("{\"t\":\"\\u0001\\t\",\"l\":[1,0.5,false,null]}",
                Json.Write(new Dictionary<string, object> { { "t", "\u0001\t" }, { "l", new List<object> { 1L, 0.5, false, null } } }));
        }

        [Fact]
        public void Refuses_what_is_not_json()
        {
            // In order: empty input, a missing value, a trailing comma, an unclosed string, an
            // unquoted key, two values, an unknown escape and a lone minus sign.
            foreach (string bad in new[] { "", "{\"a\":}", "[1,]", "\"open", "{a:1}", "1 2", "[\"\\x\"]", "-" })
                Assert.Throws<FormatException>(() => Json.Read(bad));
        }
    }

    public class TrackTests
    {
        [Fact]
        public void A_wav_is_read_past_other_chunks_and_only_16_bit_pcm()
        {
            Track t = new Track { Samples = new short[] { 1, -2, 300, -32768 }, Channels = 2, Rate = 22050 };
            // The offsets below assume the written file has the canonical layout: a 12-byte RIFF
            // header and a 24-byte format chunk put the data chunk at 36 and the bits-per-sample
            // field at 34.
            List<byte> wav = TrackFile.WriteWav(t).ToList();
            // A LIST chunk of odd length, padded, between the format and the data.
            wav.InsertRange(36, Encoding.ASCII.GetBytes("LIST").Concat(BitConverter.GetBytes(3)).Concat(new byte[] { 1, 2, 3, 0 }));
            Track back = TrackFile.ReadWav(wav.ToArray());
            Assert.Equal(t.Samples, back.Samples);
            // Four samples over two channels make two frames.
            Assert.Equal(2, back.Frames);
            Assert.Equal(22050, back.Rate);

            wav[34] = 8;   // 8 bits a sample
            Assert.Throws<InvalidDataException>(() => TrackFile.ReadWav(wav.ToArray()));
            // A RIFF file whose form type is not WAVE is refused as well.
            Assert.Throws<InvalidDataException>(() => TrackFile.ReadWav(Encoding.ASCII.GetBytes("RIFF....AVI LIST")));
        }

        [Fact]
        public void The_ok_line_is_found_among_the_tools_words()
        {
            long start, end, frames;
            // The tool's other output lines are skipped; loop=10,400 gives the start and end, and
            // samples=500 gives the frame count.
            Assert.True(TrackFile.ParseResult("reading SND0.AT3\r\nok channels=1 rate=32000 samples=500 loop=10,400\r\n", out start, out end, out frames));
            Assert.Equal(new[] { 10L, 400L, 500L }, new[] { start, end, frames });
            // A line that merely begins with the letters ok does not count.
            Assert.False(TrackFile.ParseResult("okay channels=1", out start, out end, out frames));
        }

        [Fact]
        public void Without_loop_points_the_last_250_ms_fade_into_the_first()
        {
            // 2 s at 1000 Hz: the head 1000, the tail 2000, the middle 0.
            short[] s = new short[2000];
            for (int i = 0; i < s.Length; i++) s[i] = (short)(i < 250 ? 1000 : i >= 1750 ? 2000 : 0);
            // At 1000 Hz, 250 ms is 250 samples, so the tail fades out over indices 1750 to 1999
            // while the head's first 250 samples fade in.
            Looper l = new Looper(new Track { Samples = s, Channels = 1, Rate = 1000 });
            short[] got = new short[2001];
            l.Fill(got, got.Length);
            // The first pass starts at the head with no fade.
            Assert.Equal(1000, got[0]);
            Assert.Equal(2000, got[1750]);
            // Halfway through: both at cos 45°, so the power stays.
            Assert.Equal(Math.Round(3000 * Math.Sqrt(0.5)), got[1875]);
            // Near the fade's end the head's 1000 has almost all the weight, and the tail's 2000
            // adds a little.
            Assert.InRange(got[1999], 1000, 1020);
            // Round again where the head's fade ended.
            Assert.Equal(0, got[2000]);
            Assert.Equal(1, l.Wraps);
        }
    }

    public class ShortcutTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "ChiliShortcut-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // The parts of a .lnk file a shell reads: flags, the LinkInfo's local
        // path, and the strings in their order.
        static void Read(byte[] b, out int flags, out string target, out List<string> strings)
        {
            // A shell link begins with its header size, 0x4C, and its class identifier; this
            // reader takes the LinkInfo block to follow the 76-byte header directly.
            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
            flags = BitConverter.ToInt32(b, 20);
            // The int at LinkInfo offset 28 points to the UTF-16 local path, which is read up to
            // its two-byte zero terminator.
            int info = 76, wide = info + BitConverter.ToInt32(b, info + 28);
            int end = wide;
            while (b[end] != 0 || b[end + 1] != 0) end += 2;
            target = Encoding.Unicode.GetString(b, wide, end - wide);
            strings = new List<string>();
            // The strings start after LinkInfo, whose first int is its size; each is a 16-bit
            // count of UTF-16 units followed by those units, and the loop stops at a zero count
            // among the last four bytes.
            for (int at = info + BitConverter.ToInt32(b, info); BitConverter.ToUInt16(b, at) != 0 || at + 4 < b.Length;)
            {
                int n = BitConverter.ToUInt16(b, at);
                strings.Add(Encoding.Unicode.GetString(b, at + 2, n * 2));
                at += 2 + n * 2;
            }
        }

        [Fact]
        public void Names_its_target_arguments_and_working_folder()
        {
            string link = Path.Combine(dir, "Start Menu", "Chili Con Carnage settings.lnk"), exe = @"C:\Games\Chili Con Carnage PC\ChiliConCarnageLauncher.exe";
            Shortcut.Create(link, exe, "--settings", @"C:\Games\Chili Con Carnage PC", exe, "Chili Con Carnage: settings");
            int flags; string target; List<string> strings;
            Read(File.ReadAllBytes(link), out flags, out target, out strings);
            // 0xF6 here and 0xD6 below differ only in bit 0x20, the flag that goes with the
            // arguments string.
            Assert.Equal(0xF6, flags);
            Assert.Equal(exe, target);
            // The strings come in file order: description, working folder, arguments, icon
            // location.
            Assert.Equal(new[] { "Chili Con Carnage: settings", @"C:\Games\Chili Con Carnage PC", "--settings", exe }, strings);

            // Without arguments there is no such string, and its flag is off.
            Shortcut.Create(link, exe, "", @"C:\Games", exe, "Chili Con Carnage");
            Read(File.ReadAllBytes(link), out flags, out target, out strings);
            Assert.Equal(0xD6, flags);
            Assert.Equal(new[] { "Chili Con Carnage", @"C:\Games", exe }, strings);
        }
    }
}
