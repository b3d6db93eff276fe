/*
 * Builds a self-extracting installer: the stub program followed by packed data. Plan gathers files
 * from a staging folder and from optional texture-pack and music-tool folders, and any forbidden
 * file refuses the whole run. Run hashes the files, lets files with equal SHA-256 share one blob,
 * and compresses the blobs in parallel. It then writes the blobs, a JSON index and a fixed footer
 * to a .part file and renames that file into place. Finally it opens the result with Payload and
 * reads each listed file back before reporting success.
 */
namespace ChiliSetup
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    // --pack: the maker's tool. Gathers the staging folder and, if given, the HD Loading pack's textures and the music tool's
    // folder into one payload appended behind the stub, every file packed with LZMS or stored as it is. The result is checked
    // by reading every file back.
    public static class Packer
    {
        /// <summary>
        /// Exact file names, compared lowercased; one of these anywhere in the staging folder makes
        /// Plan refuse the run.
        /// </summary>
        static readonly string[] gameNames = { "boot.bin", "eboot.bin", "umd_data.bin", "icon0.png", "icon1.pmf", "pic0.png", "pic1.png",
                                               "snd0.at3", "param.sfo", "configpsp.txt" };
        /// <summary>
        /// Extensions, with the dot, that Plan refuses anywhere in the staging folder.
        /// </summary>
        static readonly string[] gameExtensions = { ".iso", ".cso", ".naz", ".at3", ".pmf", ".prx", ".sfo", ".texture_psp", ".wav" };
        /// <summary>
        /// Top-level folders of the staging folder that Plan refuses, matched against the
        /// lowercased first segment of each file's path.
        /// </summary>
        static readonly string[] playerFolders = { "saves", "art", "textures", "texture_dump", "logs", "captures" };

        /// <summary>
        /// Settings for one pack run. Stub falls back to the running program when null. MusicArgs
        /// is written into the index as given, placeholders and all.
        /// </summary>
        public sealed class Input
        {
            public string Package, HdLoading, SetupFiles, Out, Stub;
            public string Version = "0.9.0", Publisher = "Chili Con Carnage PC project", MusicTool = "setup/ChiliSoundExport.exe",
                          MusicArgs = "\"{disc}\" \"{wav}\"";
            /// <summary>
            /// The most blobs compressed at once; Run treats zero or less as one.
            /// </summary>
            public int Jobs = 3;
        }

        /// <summary>
        /// When Plan reports any problem, Run prints the notes and every problem, writes nothing
        /// and returns Exit.BadArguments. Otherwise it returns Exit.Done once the output exists and
        /// has been read back.
        /// </summary>
        public static int Run(Input input, TextWriter output)
        {
            var problems = new List<string>();
            var notes = new List<string>();
            var files = Plan(input, problems, notes);
            foreach (var note in notes) output.WriteLine("[pack] " + note);
            if (problems.Count > 0)
            {
                foreach (var p in problems) output.WriteLine("[pack] REFUSED: " + p);
                return Exit.BadArguments;
            }
            var timer = Stopwatch.StartNew();
            var entries = new List<PayloadFile>();
            var blobOf = new Dictionary<string, int>(); // sha256 -> blob index
            var blobSources = new List<string>();
            foreach (var pair in files)
            {
                var info = new FileInfo(pair.Value);
                string hash = Util.Sha256File(pair.Value);
                var e = new PayloadFile { Path = pair.Key, Part = PartOf(pair.Key), Raw = info.Length, Sha256 = hash };
                if (info.Length > 0)
                {
                    int index;
                    // A file whose hash is already here gets the earlier file's blob index, so
                    // identical content is stored once. Zero-length files are hashed and listed
                    // but get no blob index assigned here.
                    if (!blobOf.TryGetValue(hash, out index))
                    {
                        index = blobSources.Count;
                        blobOf[hash] = index;
                        blobSources.Add(pair.Value);
                    }
                    e.Blob = index;
                }
                entries.Add(e);
            }
            byte[][] packed = new byte[blobSources.Count][];
            string[] algorithms = new string[blobSources.Count];
            long[] raws = new long[blobSources.Count];
            // Blob indices ordered by source file size, largest first, so the biggest blobs start
            // before the small ones.
            var order = Enumerable.Range(0, blobSources.Count).OrderByDescending(i => new FileInfo(blobSources[i]).Length).ToList();
            int done = 0;
            // Each worker writes only its own slot i of packed, algorithms and raws, so those
            // arrays need no lock. Blobs are later written in index order, not in the order they
            // finish.
            Parallel.ForEach(order,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, input.Jobs) }, (i) =>
                {
                    byte[] raw = File.ReadAllBytes(blobSources[i]);
                    raws[i] = raw.Length;
                    byte[] compressed = null;
                    try { compressed = Lzms.Pack(raw); } catch { compressed = null; }
                    // A blob stays compressed only when that is strictly smaller than the raw
                    // bytes. If Lzms.Pack throws or gains nothing, the raw bytes are stored; for
                    // example, 1,000 raw bytes that pack to 1,000 are stored.
                    if (compressed != null && compressed.Length < raw.Length) { packed[i] = compressed; algorithms[i] = "lzms"; }
                    else { packed[i] = raw; algorithms[i] = "store"; }
                    // prove the blob inflates: the last thing that would be a shame at release time
                    if (algorithms[i] == "lzms")
                    {
                        var back = new byte[raw.Length];
                        Lzms.Unpack(packed[i], back);
                        // The throw ends Parallel.ForEach, which rethrows it wrapped in an
                        // AggregateException, so no output file is started.
                        if (!back.SequenceEqual(raw)) throw new InvalidDataException("LZMS did not give " + blobSources[i] + " back");
                    }
                    // Interlocked gives each finished blob its own counter value, and the lock
                    // keeps lines from different workers from mixing on the shared writer.
                    int n = Interlocked.Increment(ref done);
                    lock (output) output.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "[pack] {0,3}/{1}  {2,12:N0} -> {3,12:N0}  {4}", n, blobSources.Count, raw.Length, packed[i].Length, blobSources[i]));
                });

            string stub = input.Stub ?? Env.SelfPath;
            // Only the stub's first stubLength bytes, as measured by Payload.StubLength, are
            // copied; a read that ends early throws.
            long stubLength = Payload.StubLength(stub);
            string outFull = Path.GetFullPath(input.Out);
            Directory.CreateDirectory(Path.GetDirectoryName(outFull));
            // Everything is written to outFull plus .part. The real name is replaced only after
            // the stream is closed, by deleting any old file and moving the .part file onto its
            // name.
            string tmp = outFull + ".part";
            var blobMeta = new List<object>();
            using (var outStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                using (var stubStream = new FileStream(stub, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] copy = new byte[1 << 20];
                    long remaining = stubLength;
                    while (remaining > 0)
                    {
                        int read = stubStream.Read(copy, 0, (int)Math.Min(copy.Length, remaining));
                        if (read <= 0) throw new IOException("the stub is cut short");
                        outStream.Write(copy, 0, read);
                        remaining -= read;
                    }
                }
                // Blob offsets in the index count from here, the first byte after the stub. For
                // example, if the first blob is 4,000 bytes long, the second has offset 4,000
                // whatever the stub's size.
                long dataStart = outStream.Position;
                for (int i = 0; i < packed.Length; i++)
                {
                    // Each blob entry records the packed length, the original length and the
                    // algorithm. Its SHA-256 is of the bytes as stored, which for an lzms blob is
                    // the compressed data.
                    blobMeta.Add(new Dictionary<string, object> {
                        { "offset", outStream.Position - dataStart }, { "length", (long)packed[i].Length },
                        { "raw", raws[i] }, { "algorithm", algorithms[i] }, { "sha256", Util.Sha256(packed[i], -1) } });
                    outStream.Write(packed[i], 0, packed[i].Length);
                }
                var compression = new Dictionary<string, object>();
                // For each part, the number of files and their total original size, counting every
                // listed file, even files that share a blob.
                foreach (var group in entries.GroupBy(f => f.Part))
                    compression[group.Key] = new Dictionary<string, object> { { "files", (long)group.Count() }, { "rawBytes", group.Sum(f => f.Raw) } };
                var index = new Dictionary<string, object> {
                    { "format", 1L }, { "product", "Chili Con Carnage PC" }, { "version", input.Version }, { "publisher", input.Publisher },
                    { "built", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) }, { "parts", compression }
                };
                // The music entry is written only when both a music-tool folder and a tool path
                // were given.
                if (!String.IsNullOrEmpty(input.SetupFiles) && !String.IsNullOrEmpty(input.MusicTool))
                    index["music"] = new Dictionary<string, object> { { "tool", input.MusicTool }, { "args", input.MusicArgs } };
                // Each file entry names its blob by index into the blobs list. Its sha256 is of
                // the file's original content, unlike the blob's.
                index["files"] = entries.Select(f => (object)new Dictionary<string, object> { { "path", f.Path }, { "part", f.Part },
                    { "raw", f.Raw }, { "sha256", f.Sha256 }, { "blob", (long)f.Blob } }).ToList();
                index["blobs"] = blobMeta;
                byte[] indexBytes = Encoding.UTF8.GetBytes(Json.Write(index));
                long indexOffset = outStream.Position;
                outStream.Write(indexBytes, 0, indexBytes.Length);
                byte[] sha;
                using (var sha256 = SHA256.Create()) sha = sha256.ComputeHash(indexBytes);
                // Footer, 72 bytes at the very end of the file. A 12-byte ASCII tag ending in a
                // zero byte comes first. Then three 8-byte integers in the machine's byte order,
                // at 12, 20 and 28: data start, index offset and index length. The index's 32-byte
                // SHA-256 sits at 36, and bytes 68 to 71 stay zero.
                var footer = new byte[72];
                Encoding.ASCII.GetBytes("CHILISETUP1\0").CopyTo(footer, 0);
                BitConverter.GetBytes(dataStart).CopyTo(footer, 12);
                BitConverter.GetBytes(indexOffset).CopyTo(footer, 20);
                BitConverter.GetBytes((long)indexBytes.Length).CopyTo(footer, 28);
                sha.CopyTo(footer, 36);
                outStream.Write(footer, 0, footer.Length);
            }
            if (File.Exists(outFull)) File.Delete(outFull);
            File.Move(tmp, outFull);

            // prove it: read every file back from the result
            var readBack = Payload.Open(outFull);
            // Each listed file is read through Payload from the finished file; Run reaches
            // Exit.Done only after all these reads return.
            foreach (var file in readBack.Files) readBack.Read(file);
            readBack.Forget();
            long outLength = new FileInfo(outFull).Length;
            foreach (var group in entries.GroupBy(f => f.Part))
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "[pack] part {0}: {1} files, {2:N0} bytes", group.Key, group.Count(), group.Sum(f => f.Raw)));
            output.WriteLine(string.Format(CultureInfo.InvariantCulture, "[pack] wrote {0} ({1:N0} bytes, stub {2:N0}) in {3:0.0} s; every file read back and checked",
                outFull, outLength, stubLength, timer.Elapsed.TotalSeconds));
            output.WriteLine("[pack] sha256 " + Util.Sha256File(outFull));
            return Exit.Done;
        }

        // Which folder a package file belongs in, by where it is.
        static string PartOf(string path)
        {
            // Prefixes are checked in this order. For example, mods/hd_loading/textures/x.png
            // gives hd_loading, setup/tool.dll gives setup, and bin/a.dll gives program.
            if (path.StartsWith("mods/hd_loading/", StringComparison.OrdinalIgnoreCase)) return "hd_loading";
            if (path.StartsWith("setup/", StringComparison.OrdinalIgnoreCase)) return "setup";
            if (path.StartsWith("template/", StringComparison.OrdinalIgnoreCase)) return "template";
            return "program";
        }

        // The files that go into the payload, from where they are, checked for what must never go in them.
        // Problems go into problems; notes names what was set aside.
        public static List<KeyValuePair<string, string>> Plan(Input input, List<string> problems, List<string> notes)
        {
            var found = new List<KeyValuePair<string, string>>(); // package path -> full path on disk
            // The trailing backslash is trimmed so that Substring(package.Length + 1) below drops
            // exactly one separator.
            string package = Path.GetFullPath(input.Package).TrimEnd('\\');
            if (!Directory.Exists(package))
            {
                problems.Add("No staging folder: " + package);
                return found;
            }
            // the package itself: a player's folder in there, a game file, a player's run's own file: refuse; what a player or the
            // staging script leave about should only not be shipped
            foreach (string file in Directory.GetFiles(package, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Package paths use forward slashes relative to the staging folder; with package
                // C:\stage, the file C:\stage\docs\a.txt becomes docs/a.txt.
                string rel = file.Substring(package.Length + 1).Replace('\\', '/');
                string lower = rel.ToLowerInvariant();
                string name = Path.GetFileName(lower);
                // top is the lowercased first folder of the path, or empty for a file at the root.
                // So only top-level folders are matched against playerFolders and mods.
                string top = lower.Contains('/') ? lower.Substring(0, lower.IndexOf('/')) : "";
                if (Array.IndexOf(playerFolders, top) >= 0) { problems.Add("A player's folder is in the staging folder: " + rel); continue; }
                // mods are packs, not the launcher's business: only the two files README keeps at the mods root; anything else is refused
                if (top == "mods" && lower != "mods/readme.md" && lower != "mods/textures.md") {
                    problems.Add("A mod is in the staging folder (packs come only through -HdLoading): " + rel); continue; }
                // Name and extension are both compared lowercased, so BOOT.BIN, or a .ISO at any
                // depth, is refused.
                if (Array.IndexOf(gameNames, name) >= 0 || Array.IndexOf(gameExtensions, Path.GetExtension(name)) >= 0)
                { problems.Add("A file of the game is in the staging folder: " + rel); continue; }
                // Any file ending in .log counts, at any depth.
                if (name == "chilinative.gpucache" || name == "launcher_error.log" || name.EndsWith(".log"))
                { problems.Add("A file of a player's run is in the staging folder: " + rel); continue; }
                if (name.EndsWith(".previous.exe")) { problems.Add("An earlier program is in the staging folder: " + rel); continue; }
                // Matched only at the staging root. Skipped files go into notes rather than
                // problems, so they never block the run.
                if (lower == "what_changed.txt") { notes.Add("skipped WHAT_CHANGED.txt (private notes; CHANGELOG.md is the public one)"); continue; }
                if (name.EndsWith(".lnk")) { notes.Add("skipped " + rel + " (Setup makes the shortcuts itself)"); continue; }
                // Only the two settings files at the staging root are taken, and each ships under
                // template/ rather than at its own path. The required-file check below looks for
                // those template names.
                if (lower == "chilinative.ini")
                {
                    // the release's ONLY settings file is a template with empty paths: a player's own, dev values or a draft
                    // package's leftovers must never ship
                    if (LiveDiscPath(File.ReadAllText(file)))
                        problems.Add("ChiliNative.ini has a live [Disc] Path line: the release's settings must be the defaults");
                    else found.Add(new KeyValuePair<string, string>("template/ChiliNative.ini", file));
                    continue;
                }
                if (lower == "launcher.ini")
                {
                    if (File.ReadAllText(file).IndexOf("[GameProbe]", StringComparison.OrdinalIgnoreCase) >= 0)
                        problems.Add("launcher.ini has a [GameProbe] section: use the three-line file package.ps1 writes");
                    else found.Add(new KeyValuePair<string, string>("template/launcher.ini", file));
                    continue;
                }
                // Anything not refused or skipped keeps its staging path as its package path.
                found.Add(new KeyValuePair<string, string>(rel, file));
            }
            // the font licence: if the staging folder lacks it, the copy among this program's resources goes in
            if (!found.Any(p => String.Equals(p.Key, "licenses/OFL-fonts.txt", StringComparison.OrdinalIgnoreCase)))
            {
                // The OFL.txt resource is written to a temporary file so it can be packed like any
                // other file. If the resource is absent, nothing is added and no problem is
                // raised.
                string licenseFile = Path.Combine(Env.Temp, "OFL-fonts.txt");
                using (Stream s = typeof(Packer).Assembly.GetManifestResourceStream("OFL.txt"))
                    if (s != null)
                    {
                        using (var f = File.Create(licenseFile)) s.CopyTo(f);
                        found.Add(new KeyValuePair<string, string>("licenses/OFL-fonts.txt", licenseFile));
                    }
            }
            // Checked after the mapping above, so the settings files are looked for under
            // template/ and reported without that prefix.
            foreach (string needed in new[] { "ChiliConCarnage.exe", "ChiliConCarnageLauncher.exe", "template/ChiliNative.ini", "template/launcher.ini" })
                if (!found.Any(p => String.Equals(p.Key, needed, StringComparison.OrdinalIgnoreCase))) problems.Add("Missing in the staging folder: " + needed.Replace("template/", ""));
            // the HD Loading pack: its README and its textures, named by sixteen hex digits, go under mods/hd_loading
            if (!String.IsNullOrEmpty(input.HdLoading))
            {
                string hd = Path.GetFullPath(input.HdLoading).TrimEnd('\\');
                if (!Directory.Exists(Path.Combine(hd, "textures"))) problems.Add("No textures folder in " + hd);
                else foreach (string file in Directory.GetFiles(hd, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string rel = file.Substring(hd.Length + 1).Replace('\\', '/');
                    // Only files directly inside textures qualify: "textures/" is nine characters,
                    // so a slash at index 9 or later means a subfolder. The name must be sixteen
                    // hex digits plus .png, for example 0123456789abcdef.png.
                    // textures/sub/0123456789abcdef.png is refused.
                    bool list = rel.StartsWith("textures/", StringComparison.OrdinalIgnoreCase) && rel.IndexOf('/', 9) < 0
                        && Regex.IsMatch(Path.GetFileName(rel), @"^[0-9a-fA-F]{16}\.png$");
                    // README.md is accepted only at the pack's root; every other file of the pack
                    // becomes a problem.
                    if (rel.Equals("README.md", StringComparison.OrdinalIgnoreCase) || list)
                        found.Add(new KeyValuePair<string, string>("mods/hd_loading/" + rel, file));
                    else problems.Add("Not a file of a texture pack: " + Path.Combine(hd, rel));
                }
            }
            // the music tool's folder, when given: its programs and DLLs go under setup/
            if (!String.IsNullOrEmpty(input.SetupFiles))
            {
                string setup = Path.GetFullPath(input.SetupFiles).TrimEnd('\\');
                if (!Directory.Exists(setup)) problems.Add("No folder " + setup);
                else foreach (string file in Directory.GetFiles(setup, "*", SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    // Only the folder's own files are looked at, not its subfolders. Files that
                    // are not .exe or .dll are skipped with a note, not refused.
                    string name = Path.GetFileName(file);
                    string lower = name.ToLowerInvariant();
                    if (lower.EndsWith(".exe") || lower.EndsWith(".dll")) found.Add(new KeyValuePair<string, string>("setup/" + name, file));
                    else notes.Add("skipped " + file + " (the music tool's folder: programs and DLLs only)");
                }
                // MusicTool is compared with the package paths built here, so it must read setup/
                // plus the name of a file in that folder.
                if (!String.IsNullOrEmpty(input.MusicTool) && !found.Any(p => String.Equals(p.Key, input.MusicTool, StringComparison.OrdinalIgnoreCase)))
                    problems.Add("The music tool " + input.MusicTool + " is not among the files of " + setup);
            }
            return found;
        }

        // A [Disc] Path line in a ChiliNative.ini: what the release's settings must never have. Only that section's own
        // Path line counts, not a "; Path = ..." comment line.
        public static bool LiveDiscPath(string ini)
        {
            bool disc = false;
            // Splitting on newline and trimming each piece also handles CRLF text, since Trim
            // removes the trailing carriage return.
            foreach (string raw in ini.Split('\n'))
            {
                string line = raw.Trim();
                // Any section header resets the flag, so a Path line counts only while the latest
                // header is [Disc]. A comment line such as "; Path = x" does not start with Path
                // and is ignored.
                if (line.StartsWith("[")) { disc = line.Equals("[Disc]", StringComparison.OrdinalIgnoreCase); continue; }
                // Example: after [Disc], the line Path = D:\disc.iso returns true; the same line
                // under [Video] is passed over, and a file with no such line returns false.
                if (disc && line.StartsWith("Path", StringComparison.OrdinalIgnoreCase) && line.Contains("=")) return true;
            }
            return false;
        }
    }
}
