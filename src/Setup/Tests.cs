/*
 * Runs the setup's self-tests in one console pass and returns 1 if any check failed, otherwise 0.
 * Run makes a fresh temporary root, opens the log there, points Env.Home into it, and then calls
 * each test group in a fixed order. Every group reports through Check, which adds to two static
 * counters shared across the whole run. Discs writes right_id.iso under the root, and Payloads
 * packs a stub that Installs then installs, updates and uninstalls using that disc, so the order
 * of the groups matters. The finally block echoes the log's error lines when something failed,
 * deletes the test registry keys and removes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ChiliSetup
{
    // The setup's own tests. Run(iso) checks the player's disc as well when an
    // .iso is given; everything else is made up in a temporary folder.
    public static class Tests
    {
        /// <summary>
        /// Counters for the whole process: every Check adds to one of them, and Run's summary line
        /// and exit code read both after all groups have reported.
        /// </summary>
        static int passed, failed;

        /// <summary>
        /// Counts one result and prints one line for it. The detail text is printed only for a
        /// failure and only when one is given. Example: Check("x", false, "7") prints "FAIL x
        /// (7)", while Check("x", true, "7") prints just "PASS x".
        /// </summary>
        static void Check(string what, bool ok, string detail = null)
        {
            if (ok) passed++; else failed++;
            Console.WriteLine((ok ? "PASS " : "FAIL ") + what + ((ok || detail == null) ? "" : "  (" + detail + ")"));
        }

        // --- the file -------------------------------------------------------
        const string DefaultIni =
            "[Render]\nScale=2\n\n[Disc]\n; The game disc: your own copy.\n; Remove the line to be asked again.\n" +
            "; Path=C:\\Games\\Chili Con Carnage (USA).iso\n\n[Audio]\nBufferMs=80\n";

        // --- runner ---------------------------------------------------------
        public static int Run(string iso)
        {
            // Each run gets a folder of its own, named with the first eight hex digits of a new
            // Guid. This keeps it apart from other runs, and the finally block deletes only this
            // folder.
            string root = Path.Combine(Path.GetTempPath(), "ChiliSetupTest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            // The log lives inside the root, so Log.ThisRun can be searched for error lines when a
            // check fails.
            Log.Open(Path.Combine(root, "test.log"), "Setup tests");
            // Env.Home is set before any group runs, so everything placed relative to it stays
            // under the temporary root.
            Env.Home = Path.Combine(root, "home");
            try
            {
                // Discs has to run before Payloads: Installs, which Payloads calls at its end,
                // takes the right_id.iso that Discs writes under root as its disc.
                Packing();
                ManifestJson();
                CommandLine();
                SettingsFile();
                Discs(root, iso);
                Folders(root);
                MusicLoop();
                Payloads(root);
                Texts();
            }
            catch (Exception ex) { Check("no exception", false, ex.ToString()); }
            finally
            {
                // Only after a failure, each line of this run's log that contains "error" is
                // echoed. Splitting on '\n' leaves any '\r' at the line's end, and Trim removes
                // it.
                if (failed > 0)
                    foreach (string l in Log.ThisRun.Split('\n').Where(l => l.Contains("error")))
                        Console.WriteLine("  log: " + l.Trim());
                // The test's own keys under the current user are removed whatever happened. The
                // false argument makes a missing key no error, and any other exception is
                // swallowed so that cleanup cannot hide the summary.
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChiliConCarnagePC-Test", false); } catch { }
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\ChiliConCarnagePC\Test", false); } catch { }
                // Only the folder this run made for itself.
                try { Directory.Delete(root, true); } catch { }
            }
            // The summary comes after cleanup. The exit code is 1 as soon as one check failed.
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed > 0 ? 1 : 0;
        }

        // ---- the packing ----------------------------------------------------
        static void Packing()
        {
            // The fixed seed gives the same noise on every run, so a failure can be reproduced.
            Random rng = new Random(7);
            byte[] noise = new byte[300000];
            rng.NextBytes(noise);
            // 20,000 copies of a 57-character sentence make 1,140,000 bytes of highly repetitive
            // text.
            byte[] text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("Chili Con Carnage PC, a setup for the player's own disc. ", 20000)));
            // Three inputs cover the cases: random bytes that barely compress, long repeated text,
            // and a single byte as the smallest non-empty input.
            foreach (byte[] original in new byte[][] { noise, text, new byte[] { 1 } })
            {
                byte[] packed = Lzms.Pack(original);
                // Unpack fills a buffer the caller has sized, so the original length must be known
                // beforehand, as it is here.
                byte[] back = new byte[original.Length];
                Lzms.Unpack(packed, back);
                Check("LZMS gives back " + original.Length + " bytes (" + packed.Length + " packed)", back.SequenceEqual(original), null);
            }
            // The text must pack to under a twentieth of its size. For 1,140,000 bytes, that means
            // fewer than 57,000 packed bytes.
            Check("LZMS makes text smaller", Lzms.Pack(text).Length < text.Length / 20, null);
        }

        // ---- the manifest's JSON --------------------------------------------
        static void ManifestJson()
        {
            // One object carries a string that needs escapes (quote, backslash, newline), a long
            // beyond int range, a mixed list holding a null, and a nested object. It is written
            // and then read back.
            object back = Json.Read(Json.Write(new Dictionary<string, object>
            {
                { "a", "x\"y\\z\n" },
                { "n", 123456789012L },
                { "l", new List<object> { 1L, "two", true, null } },
                { "o", new Dictionary<string, object> { { "k", false } } }
            }));
            // Where it can, each accessor's default differs from the expected value: L defaults to
            // 0 against 123456789012, and B defaults to true against false. A lost key therefore
            // cannot pass through its fallback. A count of 4 shows that the null list element
            // survived.
            Check("JSON round trip",
                Json.S(back, "a", null) == "x\"y\\z\n" && Json.L(back, "n", 0L) == 123456789012L
                && Json.Arr(back, "l").Count == 4 && !Json.B(Json.Obj(back, "o"), "k", true), null);
        }

        // ---- the command line -----------------------------------------------
        static void CommandLine()
        {
            // Parse reports misuse through Problem rather than by throwing. Each of these three
            // inputs expects a non-null Problem.
            Check("--silent without --iso is refused", Args.Parse(new string[] { "--silent" }).Problem != null, null);
            Check("an unknown argument is refused", Args.Parse(new string[] { "--whatever" }).Problem != null, null);
            Check("--iso without a value is refused", Args.Parse(new string[] { "--iso" }).Problem != null, null);
            // Every silent-install option is given at once, to show that each one lands in its own
            // field and that none of them sets Problem.
            Args args = Args.Parse(new string[] { "--silent", "--iso", @"D:\x.iso", "--dir", @"D:\Games\CCC", "--no-hd-loading", "--no-desktop", "--no-start-menu", "--launch", "--log", @"D:\l.log" });
            Check("the silent arguments",
                args.Problem == null && args.Silent && args.Iso == @"D:\x.iso" && args.Dir == @"D:\Games\CCC"
                && args.NoHd && args.NoDesktop && args.NoStartMenu && args.Launch && args.Log == @"D:\l.log", null);
            // --pack with --package alone, without --out, is refused.
            Check("--pack needs --package and --out", Args.Parse(new string[] { "--pack", "--package", "x" }).Problem != null, null);
            // "2" parses to Scale 2, while a word in place of the number gives a Problem.
            Check("--scale takes a number",
                Args.Parse(new string[] { "--screenshot", "x", "--scale", "2" }).Scale == 2 && Args.Parse(new string[] { "--scale", "nine" }).Problem != null, null);
        }

        // ---- the settings file's [Disc] Path ---------------------------------
        static void SettingsFile()
        {
            // The commented "; Path=" example in [Disc] is replaced where it stands. The live Path
            // line takes its place, right after the comment line above it.
            string written = IniEdit.SetDiscPath(DefaultIni, @"D:\My Games\Chili.iso");
            Check("[Disc] Path is written over the commented example",
                written.Contains("\n; Remove the line to be asked again.\nPath=D:\\My Games\\Chili.iso\n") && !written.Contains("; Path=") && written.Contains("[Audio]\nBufferMs=80\n"), written);
            // Putting the example line back has to give DefaultIni exactly. This shows that
            // SetDiscPath changed that one line and nothing else.
            Check("nothing else of the file changes",
                written.Replace(@"Path=D:\My Games\Chili.iso", @"; Path=C:\Games\Chili Con Carnage (USA).iso") == DefaultIni, null);
            // With CRLF input, the regex finds no '\n' without a '\r' before it. The written Path
            // line therefore brings no bare LF into the file.
            string crlf = IniEdit.SetDiscPath(DefaultIni.Replace("\n", "\r\n"), @"E:\c.iso");
            Check("CRLF line ends are kept",
                crlf.Contains("\r\nPath=E:\\c.iso\r\n") && !System.Text.RegularExpressions.Regex.IsMatch(crlf, "[^\r]\n"), null);
            // When there is no [Disc] section, one is appended at the end, using the file's own
            // CRLF line ends.
            string added = IniEdit.SetDiscPath("[Render]\r\nScale=2\r\n", @"E:\c.iso");
            Check("a file without [Disc] gets one", added.EndsWith("\r\n[Disc]\r\nPath=E:\\c.iso\r\n"), added);
            // LiveDiscPath is true for the written text and false for DefaultIni, whose only Path
            // line is a comment.
            Check("a live Path is seen", Packer.LiveDiscPath(written) && !Packer.LiveDiscPath(DefaultIni), null);
            // Here [Disc] holds both the commented example and a live Path=mine.iso after it. The
            // expected result changes only the live line and keeps the comment.
            string mine = DefaultIni.Replace("\n\n[Audio]", "\nPath=mine.iso\n\n[Audio]");
            Check("a live Path is replaced, not added to",
                IniEdit.SetDiscPath(written, @"E:\c.iso") == written.Replace(@"D:\My Games\Chili.iso", @"E:\c.iso")
                && IniEdit.SetDiscPath(mine, "new.iso") == mine.Replace("mine.iso", "new.iso"), IniEdit.SetDiscPath(mine, "new.iso"));
            // A disc under the game folder is stored relative to it. For example,
            // C:\Games\CCC\disc\game.iso becomes disc\game.iso, while D:\x.iso on another drive
            // keeps its full path.
            Check("a disc inside the game's folder is written relative",
                IniEdit.DiscValue(@"C:\Games\CCC\disc\game.iso", @"C:\Games\CCC") == @"disc\game.iso"
                && IniEdit.DiscValue(@"D:\x.iso", @"C:\Games\CCC") == @"D:\x.iso", null);
        }

        // ---- the disc ---------------------------------------------------------
        static List<KeyValuePair<string, byte[]>> DiscFiles(string id, byte[] boot, bool complete)
        {
            // The made-up disc's file list. UMD_DATA.BIN begins with the given id followed by
            // '|'-separated fields, and BOOT.BIN holds the given bytes.
            List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>("UMD_DATA.BIN", Encoding.ASCII.GetBytes(id + "|0123456789ABCDEF|0001|G|")),
                new KeyValuePair<string, byte[]>("PSP_GAME/SYSDIR/BOOT.BIN", boot)
            };
            // complete adds the three USRDIR files. The Verdict test below shows that a missing
            // assets00.naz alone makes a disc Incomplete.
            if (complete)
            {
                files.Add(new KeyValuePair<string, byte[]>("PSP_GAME/USRDIR/assets00.naz", new byte[] { 1, 2, 3 }));
                files.Add(new KeyValuePair<string, byte[]>("PSP_GAME/USRDIR/configpsp.txt", new byte[] { 4 }));
                files.Add(new KeyValuePair<string, byte[]>("PSP_GAME/USRDIR/MODULE/psmf.prx", new byte[] { 5 }));
            }
            return files;
        }

        /// <summary>
        /// Runs Disc.Check on made-up images and folders under root, one verdict per case. It then
        /// calls Disc.Verdict directly with chosen sizes and hashes, and finally checks the
        /// player's own disc when iso is given.
        /// </summary>
        static void Discs(string root, string iso)
        {
            string dir = Path.Combine(root, "discs");
            Directory.CreateDirectory(dir);

            // This image has the right id and every file, but only a four-byte BOOT.BIN. The id
            // test passes, and it is the BOOT.BIN comparison that refuses it with the "modified"
            // sentence.
            File.WriteAllBytes(Path.Combine(dir, "right_id.iso"), Disc.MakeIso(DiscFiles("ULUS-10216", new byte[] { 1, 2, 3, 4 }, true), true));
            DiscResult r = Disc.Check(Path.Combine(dir, "right_id.iso"), false);
            Check("a made-up .iso with the right id and another BOOT.BIN: 'differs'",
                r.Verdict == DiscVerdict.OtherProgram && r.Message == "This copy of the game is modified; an unmodified USA disc is needed.", r.Verdict + " " + r.Message);

            // With an id other than ULUS-10216, the message names the id read from UMD_DATA.BIN.
            File.WriteAllBytes(Path.Combine(dir, "other.iso"), Disc.MakeIso(DiscFiles("ULES-00629", new byte[] { 1 }, true), true));
            r = Disc.Check(Path.Combine(dir, "other.iso"), false);
            Check("a made-up .iso of another game: its id is named",
                r.Verdict == DiscVerdict.WrongId && r.Message == "This is the disc ULES-00629, not Chili Con Carnage (USA, ULUS-10216).", r.Message);

            // When the id is made of control characters, the message falls back to the general
            // sentence instead of printing them.
            File.WriteAllBytes(Path.Combine(dir, "odd.iso"), Disc.MakeIso(DiscFiles("\u0001\u0002", new byte[] { 1 }, true), true));
            Check("an id that is not text: the general sentence",
                Disc.Check(Path.Combine(dir, "odd.iso"), false).Message == "This is not Chili Con Carnage (USA, ULUS-10216).", null);

            // The file is 40,000 bytes: the four ASCII letters CISO, then zeros. The Cso verdict
            // is expected for it.
            byte[] cso = new byte[40000];
            Encoding.ASCII.GetBytes("CISO").CopyTo(cso, 0);
            File.WriteAllBytes(Path.Combine(dir, "game.cso"), cso);
            Check("a CSO is refused with its own sentence", Disc.Check(Path.Combine(dir, "game.cso"), false).Verdict == DiscVerdict.Cso, null);

            // A zero-length file gets the "cannot be read as an .iso" sentence.
            File.WriteAllBytes(Path.Combine(dir, "empty.iso"), new byte[0]);
            Check("an empty file cannot be read as an .iso",
                Disc.Check(Path.Combine(dir, "empty.iso"), false).Message == "This file cannot be read as an .iso disc image.", null);

            // 81,920 zero bytes make 40 sectors of 2,048 bytes. That reaches past sector 16, where
            // ISO 9660 keeps its first volume descriptor, but every byte is zero, so NotIso is
            // expected.
            File.WriteAllBytes(Path.Combine(dir, "zeros.iso"), new byte[81920]);
            Check("a file without ISO 9660 cannot be read as an .iso", Disc.Check(Path.Combine(dir, "zeros.iso"), false).Verdict == DiscVerdict.NotIso, null);

            // A complete disc with its first entry, UMD_DATA.BIN, taken out. Without it, the image
            // is not taken as a PSP game disc.
            List<KeyValuePair<string, byte[]>> noUmd = DiscFiles("ULUS-10216", new byte[] { 1 }, true);
            noUmd.RemoveAt(0);
            File.WriteAllBytes(Path.Combine(dir, "no_umd.iso"), Disc.MakeIso(noUmd, true));
            Check("an .iso without UMD_DATA.BIN is not a PSP game disc", Disc.Check(Path.Combine(dir, "no_umd.iso"), false).Verdict == DiscVerdict.NotPspFile, null);

            // For a path that was never written, the message names only the file, not its folder.
            DiscResult missing = Disc.Check(Path.Combine(dir, "missing.iso"), false);
            Check("a missing file: 'was not found'", missing.Verdict == DiscVerdict.NotFound && missing.Message == "missing.iso was not found.", missing.Message);

            // the same disc, unpacked into a folder
            string unpacked = Path.Combine(dir, "unpacked");
            // The same layout as loose files, with '/' turned into the platform's separator.
            // BOOT.BIN is zero bytes here, so the folder is found but its program differs.
            foreach (KeyValuePair<string, byte[]> kv in DiscFiles("ULUS-10216", new byte[0], true))
                Write(Path.Combine(unpacked, kv.Key.Replace('/', Path.DirectorySeparatorChar)), kv.Value);
            r = Disc.Check(unpacked, false);
            Check("a disc folder with an empty BOOT.BIN: 'differs'", r.Verdict == DiscVerdict.OtherProgram && r.IsFolder, r.Verdict.ToString());
            // Pointing at PSP_GAME\SYSDIR still finds the disc. The result's Path is the folder
            // two levels up, compared without regard to case.
            r = Disc.Check(Path.Combine(unpacked, "PSP_GAME", "SYSDIR"), false);
            Check("SYSDIR names the disc folder above it",
                r.Verdict == DiscVerdict.OtherProgram && string.Equals(r.Path, unpacked, StringComparison.OrdinalIgnoreCase), r.Path);
            // The discs folder holds only the images and the unpacked folder, so there is no
            // PSP_GAME directly in it, and it is refused.
            Check("a folder without PSP_GAME is not a PSP game disc", Disc.Check(dir, false).Verdict == DiscVerdict.NotPspFolder, null);

            // the verdict on its own: id, BOOT.BIN's size and hash, and the files
            byte[] umd = Encoding.ASCII.GetBytes("ULUS-10216|X|");
            // Verdict takes the UMD_DATA.BIN bytes, BOOT.BIN's size and hash, and a predicate
            // saying whether a named disc file exists. This lets each input be varied without
            // building an image.
            DiscResult v = new DiscResult();
            Disc.Verdict(v, umd, 8616992L, 11640236387074600010UL, x => true);
            Check("the right id, size and hash with every file: accepted", v.Ok, null);
            v = new DiscResult();
            // The predicate reports only assets00.naz as absent, and the message names that file.
            Disc.Verdict(v, umd, 8616992L, 11640236387074600010UL, x => !x.EndsWith("assets00.naz"));
            Check("assets00.naz missing: 'incomplete'",
                v.Verdict == DiscVerdict.Incomplete && v.Message == "This disc is incomplete: assets00.naz is missing.", v.Message);
            v = new DiscResult();
            // The hash here differs from the accepted one only in its lowest bit (…010 against
            // …011), and that alone gives OtherProgram.
            Disc.Verdict(v, umd, 8616992L, 11640236387074600011UL, x => true);
            Check("one bit of BOOT.BIN's hash off: 'differs'", v.Verdict == DiscVerdict.OtherProgram, null);
            // This is a known FNV-1a 64 value: the single byte 'a' (97) hashes to
            // af63dc4c8601ec8c, written here in decimal.
            Check("FNV-1a 64 of 'a' is af63dc4c8601ec8c", Disc.Fnv1a64(new byte[] { 97 }, 1) == 12638187200555641996UL, null);

            // The player's disc is checked only when Run was given a path. Check is called with
            // true here, and the checks below then expect Icon0 and Pic1 to be filled.
            if (!string.IsNullOrEmpty(iso))
            {
                DiscResult own = Disc.Check(iso, true);
                Check("the player's disc is accepted (" + iso + ")", own.Ok, own.Verdict + " " + own.Message);
                Check("its BOOT.BIN is 8,616,992 bytes with FNV-1a 64 a18a6d5249286c4a",
                    own.BootSize == 8616992L && own.BootHash == 11640236387074600010UL, own.BootSize + " " + own.BootHash.ToString("x16"));
                Check("its two pictures are read into memory",
                    own.Icon0 != null && own.Pic1 != null && own.Icon0.Length != 0 && own.Pic1.Length != 0, null);
                // Returning here skips the note below, which is printed only when no disc was
                // given.
                return;
            }
            Console.WriteLine("(no --iso: the player's disc is not checked)");
        }

        // ---- the install folder ----------------------------------------------
        static void Folders(string root)
        {
            string dir = Path.Combine(root, "folders");
            Directory.CreateDirectory(dir);
            // The root of the temporary folder's drive comes back as Drive. Every call in this
            // group passes 1 byte as the size and true for the last two arguments.
            Check("a drive is refused", Folder.Check(Path.GetPathRoot(root), 1L, true, true).Verdict == FolderVerdict.Drive, null);

            string full = Path.Combine(dir, "full");
            Directory.CreateDirectory(full);
            // One stray file is enough to make a folder NotEmpty.
            File.WriteAllText(Path.Combine(full, "stray.txt"), "x");
            Check("a folder with a stray file is refused", Folder.Check(full, 1L, true, true).Verdict == FolderVerdict.NotEmpty, null);

            string empty = Path.Combine(dir, "empty");
            Directory.CreateDirectory(empty);
            Check("an empty folder is taken", Folder.Check(empty, 1L, true, true).Verdict == FolderVerdict.Ok, null);

            // This path lies two levels below anything that exists. Afterwards not even its first
            // level may be there, so anything Check creates while probing has to be removed again.
            FolderCheck fresh = Folder.Check(Path.Combine(dir, "new", "deeper"), 1L, true, true);
            Check("a folder that does not exist yet is taken and not left behind by the probe",
                fresh.Verdict == FolderVerdict.Ok && !Directory.Exists(Path.Combine(dir, "new")), fresh.Verdict.ToString());

            string earlier = Path.Combine(dir, "earlier");
            Directory.CreateDirectory(earlier);
            // ChiliConCarnage.exe in a folder makes it an Update, even though other.txt would
            // otherwise make it NotEmpty.
            File.WriteAllText(Path.Combine(earlier, "ChiliConCarnage.exe"), "x");
            File.WriteAllText(Path.Combine(earlier, "other.txt"), "x");
            Check("a folder with the game in it is an update", Folder.Check(earlier, 1L, true, true).Verdict == FolderVerdict.Update, null);
            // A path that names a file, not a folder, comes back as NotWritable.
            Check("a file is not a folder", Folder.Check(Path.Combine(full, "stray.txt"), 1L, true, true).Verdict == FolderVerdict.NotWritable, null);
            // The folder that was taken above with 1 byte gives NoSpace when the required size is
            // far beyond any disk's free space.
            Check("not enough free space", Folder.Check(empty, 2305843009213693951L, true, true).Verdict == FolderVerdict.NoSpace, null);
        }

        // ---- the music tool's buffers ---------------------------------------
        // The loop and the faders, on made-up data: the same buffers a second
        // time give the same buffers, across a loop point the tone comes round
        // exactly; a 20..60 loop; no loop, so the last decoded block is mixed
        // with the first; gain 50 after 1 s of a 2.5 s fade is 0.25 x 0.4; a
        // fade-out of 0.3 s reaches exactly 0; and behind another window the
        // music steps back and up, 0.3 s, to exactly 0.5 and exactly 1.
        static void MusicLoop()
        {
            // 1 second, 440 Hz, amplitude 8000: an exact number of periods, so
            // the second run of the tone is the first run, and a buffer that
            // crossed the loop point sees the same wrap as one that did not.
            int rate = 8000, n = rate;
            // Interleaved stereo with n frames: the left channel gets the sine and the right its
            // negation, so the two channels can be told apart.
            short[] tone = new short[n * 2];
            for (int i = 0; i < n; i++)
            {
                short v = (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / rate));
                tone[2 * i] = v; tone[2 * i + 1] = (short)-v;
            }
            // LoopEnd counts frames, not shorts. With LoopEnd = n, the test below expects 9 wraps
            // over ten seconds, which a count of 2n shorts would not give.
            Track track = new Track(); track.Samples = tone; track.Channels = 2; track.Rate = rate;
            track.LoopStart = 0; track.LoopEnd = n;

            // ---- the same buffers twice, across a loop point ----
            Looper loop = new Looper(track);
            // Ten seconds of stereo are filled 441 frames at a time. 8,000 is not a multiple of
            // 441 (8,000 / 441 is about 18.1), so some buffers straddle the loop point.
            short[] ten = new short[n * 2 * 10];
            // 882 shorts hold 441 stereo frames.
            short[] buf = new short[882];
            int at = 0;
            // k counts frames: at / 2 frames are already done, so the last call asks only for what
            // is left. Fill writes 2k shorts. For 80,000 frames there are 181 calls of 441 and one
            // last call of 179.
            while (at < ten.Length) { int k = Math.Min(441, ten.Length / 2 - at / 2); loop.Fill(buf, k); Array.Copy(buf, 0, ten, at, k * 2); at += k * 2; }
            bool same = true;
            // Each output short must equal the tone's short at the same index modulo 16,000, the
            // tone's length in shorts.
            for (int i = 0; i < ten.Length; i++) if (ten[i] != tone[i % tone.Length]) { same = false; break; }
            // The comparison is exact, and the buffers never line up with the
            // second of the tone, so this also says that a loop point does not
            // tear a single sample.
            Check("a 1 s tone looped 10 times equals 10 copies, with buffers that cross the loop point", same && loop.Wraps == 9, "wraps " + loop.Wraps);

            // ---- a loop of 20..60: prefix 0..59, then 20..59 round and round ----
            const int from = 20, to = 60;
            // Each sample's value equals its index, so every output value names the source sample
            // it came from.
            short[] ramp = new short[100]; for (int i = 0; i < 100; i++) ramp[i] = (short)i;
            Track rampTrack = new Track(); rampTrack.Samples = ramp; rampTrack.Channels = 1; rampTrack.Rate = 100; rampTrack.LoopStart = from; rampTrack.LoopEnd = to;
            Looper rampLoop = new Looper(rampTrack);
            // 150 mono samples: the 60 up to the loop end, then 90 more, which is the 40-sample
            // loop twice and 10 further.
            short[] got = new short[to + 90]; rampLoop.Fill(got, got.Length);
            bool ok = true;
            for (int i = 0; i < got.Length; i++)
            {
                // Below 60, the expected value is the index itself. From 60 on, it is 20 plus the
                // distance past 60 modulo 40. Example: i = 105 gives 20 + 45 % 40 = 25.
                int want = i < to ? i : from + (i - to) % (to - from);
                if (got[i] != want) { ok = false; break; }
            }
            Check("loop points 20..60: 0..59, then 20..59 round and round", ok, null);

            // ---- no loop points: the last block against the first, equal power ----
            short[] flat = new short[4000]; for (int i = 0; i < flat.Length; i++) flat[i] = 1000;
            // Four seconds of a constant 1,000 at 1,000 per second, with no loop points set.
            // Asking for 12,000 samples covers three lengths, hence at least 3 wraps.
            Track unlooped = new Track(); unlooped.Samples = flat; unlooped.Channels = 1; unlooped.Rate = 1000;
            Looper crossfaded = new Looper(unlooped);
            short[] mixed = new short[12000]; crossfaded.Fill(mixed, mixed.Length);
            // An equal-power crossfade of a constant signal with itself reaches about √2 times it
            // at the midpoint, about 1,414 here. 1,420 bounds it from above and 990 from below.
            bool bounded = mixed.All(x => x >= 990 && x <= 1420) && crossfaded.Wraps >= 3;
            Check("without loop points: an equal-power crossfade of 250 ms, no sample far off",
                bounded, "min " + mixed.Min() + " max " + mixed.Max() + " wraps " + crossfaded.Wraps);

            // ---- gain 50 after 1 s of a 2.5 s fade-in: 0.25 x 0.4 ----
            Gain gain = new Gain(); gain.Volume = 50; gain.Fade = 0;
            // Fade starts at 0 and FadeTo moves it toward 1 over 2.5 s, so one second of audio
            // brings it to 0.4.
            gain.FadeTo(1, 2.5);
            short[] samples = new short[1000]; for (int i = 0; i < samples.Length; i++) samples[i] = 10000;
            // 1,000 mono samples at 1,000 per second make one second. Volume 50 is expected to
            // count as 0.25, so the last sample should be about 10,000 × 0.25 × 0.4 = 1,000,
            // within 2.
            gain.Apply(samples, 1000, 1, 1000);
            Check("after 1 s of a 2.5 s fade-in at volume 50 the gain is 0.25 x 0.4",
                Math.Abs(samples[999] - 10000 * 0.25 * 0.4) <= 2 && Math.Abs(gain.Fade - 0.4) < 0.002, samples[999] + " fade " + gain.Fade);

            // ---- muted mutes ----
            gain.Muted = true;
            // The samples are refilled, because Apply changed them in place. With Muted set, every
            // sample must come out 0 even though Volume and Fade are non-zero.
            for (int i = 0; i < samples.Length; i++) samples[i] = 10000;
            gain.Apply(samples, 1000, 1, 1000);
            Check("muted is silence", samples.All(x => x == 0), null);
            // Volume is set back to full, so that the fade-out below starts from 10,000.
            gain.Muted = false; gain.Volume = 100;

            // ---- a fade-out of 0.3 s reaches silence, and then nothing more ----
            gain.Fade = 1; gain.FadeTo(0, 0.3);
            for (int i = 0; i < samples.Length; i++) samples[i] = 10000;
            // A 0.3 s fade at 1,000 per second spans 300 samples. Sample 0 is still above 9,900,
            // sample 299 is at most 40, and from 300 on every sample is 0.
            gain.Apply(samples, 1000, 1, 1000);
            Check("a fade-out over 0.3 s reaches silence and stays there",
                samples[299] <= 40 && samples.Skip(300).All(x => x == 0) && samples[0] > 9900, samples[0] + " " + samples[299]);

            // ---- behind another window: 0.3 s down to half, back up the same way ----
            Gain duck = new Gain(); duck.Volume = 100; duck.Fade = 1; duck.Target = 1;
            // DuckTo lowers the level to half over 0.3 s, while Fade stays at 1.
            duck.DuckTo(0.5, 0.3);
            for (int i = 0; i < samples.Length; i++) samples[i] = 10000;
            duck.Apply(samples, 1000, 1, 1000);
            // Halfway through, at sample 149, the gain is about 0.75, so the sample should be
            // about 7,500, within 40. From sample 300 on, it is exactly 5,000.
            bool down = samples[0] > 9900 && Math.Abs(samples[149] - 5000 - 2500) <= 40 && samples.Skip(300).All(x => x == 5000);
            // Ducking back to 1 starts from the 0.5 reached above, because duck keeps its state
            // between Apply calls.
            duck.DuckTo(1, 0.3);
            for (int i = 0; i < samples.Length; i++) samples[i] = 10000;
            duck.Apply(samples, 1000, 1, 1000);
            Check("behind another window the music steps back to half over 0.3 s, and up again",
                down && samples.Skip(300).All(x => x == 10000), samples[0] + " " + samples[999]);

            // ---- the output's own line ----
            long s1, s2, s3;
            // The "decoding" line before the result is skipped. The three outs are checked as loop
            // start 0, loop end 1,366,238 and a sample count of 1,366,238.
            Check("the music tool's line is read",
                TrackFile.ParseResult("decoding\nok channels=2 rate=44100 samples=1366238 loop=0,1366238\n", out s1, out s2, out s3) && s1 == 0 && s2 == 1366238 && s3 == 1366238, null);
            // With loop=none, the loop end comes back as 0 while the sample count is still 9.
            Check("loop=none means no loop points",
                TrackFile.ParseResult("ok channels=2 rate=44100 samples=9 loop=none", out s1, out s2, out s3) && s2 == 0 && s3 == 9, null);
            // A line without "ok" makes ParseResult return false.
            Check("a failure line is not 'ok'",
                TrackFile.ParseResult("error: SND0.AT3 is missing", out s1, out s2, out s3) == false, null);

            // ---- WAV round trip ----
            Track back = TrackFile.ReadWav(TrackFile.WriteWav(track));
            // The one-second stereo tone goes through WriteWav and ReadWav, and must keep its
            // channel count, its rate and every sample.
            Check("WAV round trip", back.Channels == 2 && back.Rate == rate && back.Samples.SequenceEqual(tone), null);

            // ---- the device: the tone really comes out, looping ----
            Track played = new Track();
            // 800 frames at 8,000 per second loop every 0.1 s, so 0.7 s of playback could wrap
            // about six times. The check asks for at least 3, to leave room for the device's
            // startup.
            played.Samples = tone.Take(800 * 2).ToArray(); played.Channels = 2; played.Rate = 8000;
            played.LoopStart = 0; played.LoopEnd = 800;
            using (Player player = new Player(played))
            {
                // Start returns false when no output device opens, and the test then skips instead
                // of failing.
                bool opened = player.Start(0, false, 0);
                if (!opened)
                {
                    // A machine, or the CI image, with no audio device: the conversion
                    // above is what was to be tested.
                    Console.WriteLine("SKIP waveOut: no audio device could be opened");
                    return;
                }
                // Wraps and Failed are read after the sleep, while the player is still playing,
                // before the using block disposes of it.
                Thread.Sleep(700);
                Check("waveOut plays at volume 0, the loop comes round (" + player.Wraps + " times in 0.7 s)",
                    !player.Failed && player.Wraps >= 3, null);
            }
        }

        // The stub is built once per test run; its damaged and changed copies are
        // the same bytes with one byte changed.
        static void Payloads(string root)
        {
            // stage is the package folder that Packer.Run reads. It is also changed later for the
            // package check.
            string dir = Path.Combine(root, "stage");
            // Seed 11 makes every run pack the same bytes.
            Random rng = new Random(11);
            // Random bytes in which every third byte is set to zero.
            Func<int, byte[]> data = delegate(int n) { byte[] b = new byte[n]; rng.NextBytes(b); for (int i = 0; i < n; i += 3) b[i] = 0; return b; };

            Write(Path.Combine(dir, "ChiliConCarnage.exe"), data(200000));
            Write(Path.Combine(dir, "ChiliConCarnageLauncher.exe"), data(50000));
            // The same dll bytes are also written into setupfiles below, which the blob-sharing
            // check relies on.
            byte[] dll = data(30000);
            Write(Path.Combine(dir, "avcodec-61.dll"), dll);
            Write(Path.Combine(dir, "msvcp140.dll"), data(9000));
            // The settings files are templates for a player's own copy.
            Write(Path.Combine(dir, "README.txt"), "the old readme");
            // Later this file is removed from a second payload's list, so that it plays a document
            // the next version no longer has.
            Write(Path.Combine(dir, "OLD_NOTES.txt"), "renamed in the next version");
            // A zero-length file, which is expected to get Blob -1 and no stored bytes.
            Write(Path.Combine(dir, "empty.txt"), new byte[0]);
            Write(Path.Combine(dir, "ChiliNative.ini"), DefaultIni);
            Write(Path.Combine(dir, "launcher.ini"), "; Chili Con Carnage launcher.\r\n\r\n[Launcher]\r\nGame=ChiliConCarnage.exe\r\n");
            Write(Path.Combine(dir, "mods", "README.md"), "mods");
            Write(Path.Combine(dir, "mods", "TEXTURES.md"), "textures");
            Write(Path.Combine(dir, "Chili Con Carnage settings.lnk"), "made by package.ps1");
            Write(Path.Combine(dir, "WHAT_CHANGED.txt"), "notes");

            // many small files
            for (int i = 0; i < 12; i++)
                Write(Path.Combine(dir, "tools", "tool" + i + ".py"), "print(" + i + ")");

            // Five HD pack pictures, named by 16 hex digits counting up from 1000000000000000.
            string hd = Path.Combine(root, "hd_loading");
            Write(Path.Combine(hd, "README.md"), "the pack");
            for (int i = 0; i < 5; i++)
                Write(Path.Combine(hd, "textures", (0x1000000000000000L + i).ToString("x16") + ".png"), data(4000 + i));
            string su = Path.Combine(root, "setupfiles");
            Write(Path.Combine(su, "ChiliSoundExport.exe"), data(3000));
            Write(Path.Combine(su, "avcodec-61.dll"), dll);

            string stub = Path.Combine(root, "TestSetup.exe");
            // Jobs = 2 and TextWriter.Null are passed. A result of 0 together with an existing Out
            // file counts as packed.
            int c = Packer.Run(new Packer.Input { Package = dir, HdLoading = hd, SetupFiles = su, Out = stub, Version = "9.8.7", Jobs = 2 }, TextWriter.Null);
            Check("a made-up payload is packed", c == 0 && File.Exists(stub), null);

            // Open reads the manifest back from the stub. The music tool's path lies under setup/,
            // the part built from setupfiles.
            Payload p = Payload.Open(stub);
            Check("its manifest is read back", p != null && p.Version == "9.8.7" && p.MusicTool == "setup/ChiliSoundExport.exe", null);
            Check("the settings files are templates, the notes and the old shortcut are left out",
                p.Files.Any(f => f.Path == "template/ChiliNative.ini") && p.Files.Any(f => f.Path == "template/launcher.ini")
                && !p.Files.Any(f => f.Path.EndsWith(".lnk") || f.Path == "WHAT_CHANGED.txt" || f.Path == "ChiliNative.ini"), null);
            // the same bytes in two places are stored once
            Check("the same bytes share one blob", p.Files.First(f => f.Path == "avcodec-61.dll").Blob == p.Files.First(f => f.Path == "setup/avcodec-61.dll").Blob, null);
            Check("an empty file has no blob", p.Files.First(f => f.Path == "empty.txt").Blob == -1, null);

            // and every file of it reads back byte for byte
            bool byteWise = true;
            foreach (PayloadFile f in p.Files)
            {
                // Each payload path is mapped back to its source file. The Substring lengths strip
                // each part's prefix: 16 characters for hd_loading (the length of
                // "mods/hd_loading/"), 6 for "setup/" and 9 for "template/". The font licence is
                // compared with the copy in Env.Temp.
                string src = f.Part == "hd_loading" ? Path.Combine(hd, f.Path.Substring(16).Replace('/', Path.DirectorySeparatorChar)) :
                    f.Part == "setup" ? Path.Combine(su, f.Path.Substring(6)) :
                    f.Part == "template" ? Path.Combine(dir, f.Path.Substring(9)) :
                    f.Path == "licenses/OFL-fonts.txt" ? Path.Combine(Env.Temp, "OFL-fonts.txt") :
                    Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                // Every file read through the payload must give the source bytes. Each path that
                // differs is printed, and the loop goes on with the rest.
                if (!p.Read(f).SequenceEqual(File.ReadAllBytes(src))) { byteWise = false; Console.WriteLine("  differs: " + f.Path); }
            }
            Check("every file comes back byte for byte", byteWise, null);

            // a damaged file: the same length, one byte wrong
            string damaged = Path.Combine(root, "Damaged.exe");
            byte[] bad = File.ReadAllBytes(stub);
            // One byte, 10 past the start of blob 0 in the exe, is XORed with 0x55 while the file
            // size stays the same. Opening the file and reading every entry must then throw
            // DamagedException.
            bad[(int)(p.Start + p.Blobs[0].Offset + 10)] ^= 0x55;
            File.WriteAllBytes(damaged, bad);
            bool caught = false;
            try { Payload q = Payload.Open(damaged); foreach (PayloadFile f in q.Files) q.Read(f); }
            catch (DamagedException) { caught = true; }
            Check("a changed byte is found", caught, null);

            // ...and the trailer's own check notices a change to the trailer
            bad = File.ReadAllBytes(stub);
            // A single bit 20 bytes before the end of the file is flipped. Here Open itself has to
            // throw.
            bad[bad.Length - 20] ^= 1;
            File.WriteAllBytes(damaged, bad);
            caught = false;
            try { Payload.Open(damaged); } catch (DamagedException) { caught = true; }
            Check("a changed trailer is found", caught, null);

            // ---- the package check --------------------------------------
            List<string> plan = new List<string>();
            // Three things a package must not hold: a save, a disc image and a second texture pack
            // under mods. Plan is expected to list exactly three complaints.
            Write(Path.Combine(dir, "saves", "PSP", "x.bin"), "made up");
            Write(Path.Combine(dir, "Chili.iso"), "made up");
            Write(Path.Combine(dir, "mods", "hd_hud", "textures", "0000000000000001.png"), "made up");
            // Plan puts its complaints into plan. Only Package is set for it.
            Packer.Plan(new Packer.Input { Package = dir }, plan, new List<string>());
            Check("a save folder, a disc image and another pack are refused", plan.Count == 3, string.Join(" / ", plan));
            // The three are deleted again, so that the next Plan call sees only the two changes
            // made for it.
            Directory.Delete(Path.Combine(dir, "saves"), true);
            File.Delete(Path.Combine(dir, "Chili.iso"));
            Directory.Delete(Path.Combine(dir, "mods", "hd_hud"), true);

            // A starter file with a game disc in it is refused: it would hide the
            // asking for the disc for the player who installs it. A launcher.ini
            // with [GameProbe] is refused too.
            plan.Clear();
            // The stage's ini now has a live disc path, and launcher.ini has a [GameProbe]
            // section. Each must produce its own complaint.
            Write(Path.Combine(dir, "ChiliNative.ini"), IniEdit.SetDiscPath(DefaultIni, "C:\\mine.iso"));
            Write(Path.Combine(dir, "launcher.ini"), "[Launcher]\r\n[GameProbe]\r\nStamp=1\r\n");
            Packer.Plan(new Packer.Input { Package = dir }, plan, new List<string>());
            Check("a live [Disc] Path and a [GameProbe] section are refused",
                plan.Any(x => x.Contains("[Disc] Path")) && plan.Any(x => x.Contains("[GameProbe]")), string.Join(" / ", plan));

            // Installs gets the payload and the stub that were packed before the stage was changed
            // for the package check.
            Installs(root, p, stub);
        }

        /// <summary>
        /// Creates the parent folders first, so a deep path can be written in one call.
        /// </summary>
        static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }
        /// <summary>
        /// The byte version of Write, also creating the parent folders first.
        /// </summary>
        static void Write(string file, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        // The install, and its update and uninstall, from the stub made above;
        // the current user's keys are this file's own, and are deleted again.
        static void Installs(string root, Payload p, string exe)
        {
            string dir = Path.Combine(Env.LocalAppData, "Programs", "Chili Con Carnage PC");
            string iso = Path.Combine(root, "discs", "right_id.iso");
            // Apart from Dir and Disc, the options are left at their defaults, which include the
            // HD pack and every shortcut, as the checks below expect.
            InstallResult r = new Installer(p, new InstallOptions { Dir = dir, Disc = iso }).Run();
            Check("install: done", r.Code == 0, r.Code + " " + r.Message);
            InstallRecord rec = InstallRecord.Load(dir);
            // Record entries of part setup-made are skipped. Every other entry must exist and
            // match the SHA-256 the record holds for it.
            Check("install: every file is there with its sha256", rec != null && rec.Files.Where(f => f.Part != "setup-made")
                .All(f => File.Exists(Path.Combine(dir, f.Path)) && Util.Sha256File(Path.Combine(dir, f.Path)) == f.Sha256), null);
            Check("install: the templates, the notes and the music tool are not installed",
                !Directory.Exists(Path.Combine(dir, "template")) && !Directory.Exists(Path.Combine(dir, "setup"))
                && !File.Exists(Path.Combine(dir, "WHAT_CHANGED.txt")), null);
            string ini = File.ReadAllText(Path.Combine(dir, "ChiliNative.ini"));
            // The installed ini must equal DefaultIni with the disc set by SetDiscPath, that is,
            // the template with only its Path line changed.
            Check("install: ChiliNative.ini has the disc and nothing else changed", ini == IniEdit.SetDiscPath(DefaultIni, iso), ini);
            Check("install: launcher.ini, Uninstall.exe, the settings shortcut, logs\\setup.log",
                File.Exists(Path.Combine(dir, "launcher.ini")) && File.Exists(Path.Combine(dir, "Uninstall.exe")) && File.Exists(Path.Combine(dir, "Chili Con Carnage settings.lnk")) && File.Exists(Path.Combine(dir, "logs", "setup.log")), null);
            // the uninstaller is this program with the payload cut away
            Check("install: Uninstall.exe is this program without the payload", new FileInfo(Path.Combine(dir, "Uninstall.exe")).Length == Payload.StubLength(exe) && Payload.Open(Path.Combine(dir, "Uninstall.exe")) == null, null);
            Check("install: the Start menu and desktop shortcuts",
                File.Exists(Path.Combine(Env.StartMenuFolder, "Chili Con Carnage.lnk")) && File.Exists(Path.Combine(Env.StartMenuFolder, "Chili Con Carnage settings.lnk"))
                && File.Exists(Path.Combine(Env.Desktop, "Chili Con Carnage.lnk")), null);
            // The Apps entry uses the -Test key that Run deletes in its finally block.
            // UninstallString is the uninstaller's path in double quotes.
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChiliConCarnagePC-Test"))
                Check("install: the Apps entry (test name)",
                    k != null && (string)k.GetValue("UninstallString") == "\"" + Path.Combine(dir, "Uninstall.exe") + "\"" && (string)k.GetValue("DisplayName") == "Chili Con Carnage PC (test)", null);
            // Five textures, the number written in Payloads.
            Check("install: the pack is there", Directory.GetFiles(Path.Combine(dir, "mods", "hd_loading", "textures")).Length == 5, null);
            Check("install: no stage folder left", !Directory.Exists(Path.Combine(dir, ".setup-stage")), null);

            // ---- an update keeps the player's own files, and the pack ----
            string[] mine = new string[]
            {
                @"saves\PSP\SAVEDATA\ULUS10216DATA00\made_up.txt",
                @"saves\PSP\SAVEDATA\ULUS10216DATA00\PARAM.SFO",
                @"art\logo.png",
                @"mods\my_pack\textures\0000000000000001.png",
                // the settings file: the update keeps its disc and its other settings
                "ChiliNative.ini"
            }.Select(x => x.Replace('\\', Path.DirectorySeparatorChar)).ToArray();
            // The player's own files are written after the install, so they are not among the
            // files it placed.
            Write(Path.Combine(dir, mine[0]), "a made-up save");
            Write(Path.Combine(dir, mine[1]), new byte[16]);
            Write(Path.Combine(dir, mine[2]), new byte[] { 137, 80, 78, 71 });
            Write(Path.Combine(dir, mine[3]), new byte[] { 1 });
            // ... and one of its own settings, so the update has something to keep
            File.WriteAllText(Path.Combine(dir, "ChiliNative.ini"), ini.Replace("BufferMs=80", "BufferMs=120"));
            // These hashes are compared after the update and, for the save, again after the
            // uninstall.
            List<string> sums = mine.Select(f => Util.Sha256File(Path.Combine(dir, f))).ToList();
            // The second payload is opened from the same stub and trimmed, while p is passed again
            // to the installs that follow.
            Payload q = Payload.Open(exe);
            // OLD_NOTES.txt is not in the new version, as a renamed document would not be
            q.Files.RemoveAll(f => f.Path == "OLD_NOTES.txt");
            // HdLoading and Desktop are turned off, so the update shows what happens to a pack and
            // a shortcut that are no longer chosen.
            r = new Installer(q, new InstallOptions { Dir = dir, Disc = iso, HdLoading = false, Desktop = false }).Run();
            Check("update: done", r.Code == 0 && r.Update, r.Code + " " + r.Message);
            Check("update: the save, the art, the player's pack and the changed settings are byte for byte the same",
                mine.Select(f => Util.Sha256File(Path.Combine(dir, f))).SequenceEqual(sums), null);
            Check("update: the renamed document is removed", !File.Exists(Path.Combine(dir, "OLD_NOTES.txt")), null);
            Check("update: the pack, not chosen this time, is left as it was", Directory.GetFiles(Path.Combine(dir, "mods", "hd_loading", "textures")).Length == 5, null);
            Check("update: the desktop shortcut not wanted this time is removed", !File.Exists(Path.Combine(Env.Desktop, "Chili Con Carnage.lnk")), null);
            Check("update: the desktop folder itself stays, even empty", Directory.Exists(Env.Desktop), null);
            rec = InstallRecord.Load(dir);
            // Six hd_loading entries: the five textures and README.md. HdLoading is false for this
            // update, yet the files stay listed so that they can still be removed on uninstall.
            Check("update: the record still names the pack's files, so that the uninstaller knows them",
                rec.Files.Count(f => f.Part == "hd_loading") == 6 && !rec.HdLoading, null);

            // ---- a failure before the commit leaves the old one as it was ----
            List<string> before = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x).Select(x => x + Util.Sha256File(x)).ToList();
            // FailAfterStage makes the run fail after staging. Every path and its hash must then
            // equal the listing taken just before the run.
            Installer failing = new Installer(p, new InstallOptions { Dir = dir, Disc = iso });
            failing.FailAfterStage = "made-up failure";
            r = failing.Run();
            Check("a failure before the commit leaves the earlier installation as it was",
                r.Code != 0 && Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x).Select(x => x + Util.Sha256File(x)).SequenceEqual(before), r.Code + " " + r.Message);
            // In a fresh folder with Cancel set before Run, the result has to be Code 1 and leave
            // no folder behind.
            Installer cancelled = new Installer(p, new InstallOptions { Dir = Path.Combine(root, "cancelled", "Chili Con Carnage PC"), Disc = iso });
            cancelled.Cancel = true;
            r = cancelled.Run();
            Check("a cancel of a fresh install leaves no folder", r.Code == 1 && !Directory.Exists(Path.Combine(root, "cancelled", "Chili Con Carnage PC")), null);

            // ---- uninstall, with and without the saves ----
            UninstallResult ur = Uninstaller.Run(dir, false, null);
            // Paths relative to dir, each with the separator after dir cut off, and sorted for
            // comparison.
            List<string> left = Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Select(x => x.Substring(dir.Length + 1)).OrderBy(x => x).ToList();
            // the folder is kept for the player's own files
            string[] want = new string[] { "art", @"art\logo.png", "ChiliNative.ini", "launcher.ini", "logs", @"logs\setup.log", "mods", @"mods\my_pack", @"mods\my_pack\textures", @"mods\my_pack\textures\0000000000000001.png", "saves", @"saves\PSP", @"saves\PSP\SAVEDATA", @"saves\PSP\SAVEDATA\ULUS10216DATA00", @"saves\PSP\SAVEDATA\ULUS10216DATA00\made_up.txt", @"saves\PSP\SAVEDATA\ULUS10216DATA00\PARAM.SFO" }
                .Select(x => x.Replace('\\', Path.DirectorySeparatorChar)).ToArray();
            // Compared without regard to case, with both sides sorted. launcher.ini and
            // logs\setup.log are expected to stay along with the player's files.
            Check("uninstall: only the player's files are left", ur.Code == 0 && left.SequenceEqual(want.OrderBy(x => x), StringComparer.OrdinalIgnoreCase), string.Join(", ", left));
            Check("uninstall: the save is byte for byte the same", Util.Sha256File(Path.Combine(dir, mine[0])) == sums[0], null);
            // The Start menu folder itself must be gone, not only its shortcuts.
            Check("uninstall: the shortcuts and the Apps entry are gone", !Directory.Exists(Env.StartMenuFolder) && Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChiliConCarnagePC-Test") == null, null);

            // and again, with everything to go (a disc image left in the folder is
            // the player's file, and stays)
            r = new Installer(p, new InstallOptions { Dir = dir, Disc = iso }).Run();
            // A disc image is placed in the folder before the uninstall that also removes the
            // saves.
            Write(Path.Combine(dir, "my copy.iso"), new byte[] { 1 });
            // With true, the saves, the art, the settings and the player's pack go as well, and
            // only the disc image stays.
            ur = Uninstaller.Run(dir, true, null);
            left = Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Select(x => x.Substring(dir.Length + 1)).OrderBy(x => x).ToList();
            Check("uninstall with saves: everything but a disc image goes", r.Code == 0 && ur.Code == 0 && left.SequenceEqual(new string[] { "my copy.iso" }, StringComparer.OrdinalIgnoreCase), string.Join(", ", left));
        }

        // Every sentence the setup says, drawn and checked: the render has to be
        // inside its width.
        static void Texts()
        {
            // The faces are loaded before any rendering or width measurement.
            Faces.Load();
            List<string> drawn = new List<string>();
            // Overflow is set to a list before rendering and gathers the texts the view reports as
            // too wide. It is set back to null right after.
            SetupView.Overflow = new List<string>();
            // Each screen state from Shots.All is rendered at scale 1, and every text drawn is
            // added to drawn.
            foreach (Shots.State s in Shots.All(null)) Shots.Render(s, 1, drawn);
            List<string> code = SetupView.Overflow.Distinct().ToList();
            SetupView.Overflow = null;

            // every sentence must be a single line, have no forbidden word, and use
            // a bracket only for "(USA, ULUS-10216)"
            List<string> bad = drawn.Where(t => t.Contains("\n") || System.Text.RegularExpressions.Regex.IsMatch(t, @"\b(emulator|emulation|port|ported|wizard|click here|simply|please)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || (t.Contains("(") && !t.Contains("(USA")))
                .Distinct().ToList();
            // The word boundaries in the pattern count only whole words, so "report" or
            // "important" do not match "port".
            Check("every text is one line, with no forbidden word and no bracketed explanation (" + drawn.Distinct().Count() + " texts)", bad.Count == 0, string.Join(" | ", bad));
            Check("every instruction and verdict line fits its width, nothing is cut short", code.Count == 0, string.Join(" | ", code));
            // Every refusal is measured with Faces.Label and 16, and must come to at most 646.
            Check("the refusals a player can meet fit too", new string[] {
                "This copy of the game is modified; an unmodified USA disc is needed.",
                "A compressed .cso image must be converted to a plain .iso first.",
                "This file cannot be read as an .iso disc image.",
                "This file is not a PSP game disc.",
                "This folder is not a PSP game disc.",
                "This is not Chili Con Carnage (USA, ULUS-10216).",
                "This is the disc ULES-00629, not Chili Con Carnage (USA, ULUS-10216).",
                "This folder is not empty; choose an empty one.",
                "This folder cannot be written.",
                "Not enough free space.",
                "Choose a folder, not a drive.",
                "An earlier installation is here; saves, settings and mods are kept."
            }.All(x => ChiliLauncher.Tx.Width(x, Faces.Label, 16) <= 646), null);
            // A new SetupModel has RemoveAll off, the choice Uninstaller.Run gets as false in the
            // first uninstall above.
            Check("the uninstaller's switch is off by default", !new SetupModel().RemoveAll, null);
            // The HD pack is on by default in both SetupModel and InstallOptions. The first
            // install relies on this when it finds the five textures without asking for them.
            Check("the HD loading pictures are on by default", new SetupModel().HdLoading && new InstallOptions().HdLoading, null);
        }
    }
}
