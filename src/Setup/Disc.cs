// The setup's read of the game disc: an .iso image or an extracted disc
// folder. It asks whether this is the right USA disc, and whether the game on
// it is unmodified and complete.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ChiliSetup
{
    public enum DiscVerdict
    {
        Ok,
        NotFound,        // file does not exist
        WrongId,         // readable, not the USA disc
        Cso,             // compressed ISO, not supported in this version
        NotIso,          // bad whole-image signature
        OtherProgram,    // right ID, modified boot file
        Incomplete,      // right ID and boot file, a file the game needs is absent
        Unreadable,      // could not read enough of it to decide
        NotPspFile,
        NotPspFolder,
    }

    public sealed class DiscResult
    {
        public DiscVerdict Verdict;
        public string Path = "";       // what was given
        public string Message = "";    // empty when Ok
        public bool IsFolder;          // a folder extraction was judged directly

        // What identified it: the disc's own serial and its boot file.
        public string Id = "";
        public long BootSize;
        public ulong BootHash;

        // The disc's icon and background pictures, read only when asked for and
        // the disc is right; null when absent.
        public byte[] Icon0;
        public byte[] Pic1;
        public string Missing = "";    // for Incomplete: which file the game needs
        public long Size;              // the image file's length; 0 for a folder

        public bool Ok { get { return Verdict == DiscVerdict.Ok; } }

        public string Summary
        {
            get
            {
                return "Chili Con Carnage (USA) · " + Disc.Id + " · " +
                    (IsFolder ? "folder" : Util.Grouped(Size) + " bytes");
            }
        }
    }

    /// <summary>The USA disc's fixed identity: its serial and the size and
    /// content hash of its boot file.</summary>
    public static class Disc
    {
        public const string Id = "ULUS-10216";
        /// <summary>PSP_GAME/SYSDIR/BOOT.BIN on the retail USA disc.</summary>
        public const long BootSize = 8616992L;
        public const ulong BootHash = 11640236387074600010UL;

        public const string TextNotIso = "This file cannot be read as an .iso disc image.";
        public const string TextCso = "A compressed .cso image must be converted to a plain .iso first.";
        public const string TextNotPspFile = "This file is not a PSP game disc.";
        public const string TextNotPspFolder = "This folder is not a PSP game disc.";
        public const string TextWrong = "This is not Chili Con Carnage (USA, ULUS-10216).";
        public const string TextOtherProgram = "This copy of the game is modified; an unmodified USA disc is needed.";

        /// <summary>Files the game needs on the disc besides the boot file,
        /// which the hash already proves intact.</summary>
        public static readonly string[] Needed =
        {
            "PSP_GAME/USRDIR/assets00.naz",
            "PSP_GAME/USRDIR/configpsp.txt",
            "PSP_GAME/USRDIR/module/psmf.prx",
        };

        /// <summary>64-bit FNV-1a.</summary>
        public static ulong Fnv1a64(byte[] data, int length)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                for (int i = 0; i < length; i++) { h ^= data[i]; h *= 1099511628211UL; }
                return h;
            }
        }

        /// <summary>Judges the disc image or extracted disc folder at `given`.
        /// `pictures` also reads the icon and background pictures once the disc
        /// is right, under size caps; the caller resizes them.</summary>
        public static DiscResult Check(string given, bool pictures)
        {
            // Every path out of Check returns this same object, so fields filled before a failure,
            // such as Path, IsFolder and Size, stay set on the failed result.
            DiscResult r = new DiscResult();
            string p = Util.Full(given);
            // Util.Full gives null for a blank or unresolvable path; the raw text is kept so the
            // message can still name what was typed.
            r.Path = p ?? given ?? "";

            if (p == null || (!File.Exists(p) && !Directory.Exists(p)))
            {
                r.Verdict = DiscVerdict.NotFound;
                // Trailing slashes are trimmed so a folder path like "D:\games\disc\" reports
                // "disc was not found."; when no file name remains, as for a drive root, the given
                // text is used instead.
                string file = string.IsNullOrEmpty(given) ? "The disc" : Path.GetFileName(given.TrimEnd('\\', '/'));
                r.Message = (string.IsNullOrEmpty(file) ? given : file) + " was not found.";
                return r;
            }

            try
            {
                if (Directory.Exists(p))
                {
                    r.IsFolder = true;
                    string result = p.TrimEnd('\\', '/'), up;
                    // Climbs at most two levels, and only out of folders named PSP_GAME, SYSDIR or
                    // USRDIR, to find the folder holding PSP_GAME. For ".../disc/PSP_GAME/SYSDIR"
                    // it steps to ".../disc/PSP_GAME", then to ".../disc", where the loop ends.
                    for (int i = 0; i < 2 && !Directory.Exists(Path.Combine(result, "PSP_GAME")); i++, result = up)
                    {
                        // up is assigned here before the loop's increment copies it into result,
                        // so result only ever moves to a parent.
                        up = Path.GetDirectoryName(result);
                        string name = Path.GetFileName(result).ToLowerInvariant();
                        if (name != "psp_game" && name != "sysdir" && name != "usrdir") break;
                    }
                    r.Path = result;
                    FolderSource folder = new FolderSource(result);
                    // Read returns null both when UMD_DATA.BIN is absent and when it is larger
                    // than 4096 bytes, so an oversized one also makes the folder not a PSP disc.
                    if (folder.Read("UMD_DATA.BIN", 4096) == null ||
                        folder.Size("PSP_GAME/SYSDIR/BOOT.BIN") == null)
                    {
                        r.Verdict = DiscVerdict.NotPspFolder;
                        r.Message = TextNotPspFolder;
                        return r;
                    }
                    return Judge(r, folder, pictures);
                }

                // Size is only recorded for an image; a folder keeps 0, which Summary shows as
                // "folder".
                r.Size = new FileInfo(p).Length;
                // FileShare.ReadWrite lets the image be opened even while another process holds it
                // open for writing.
                using (FileStream stream = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                using (IsoReader iso = new IsoReader(stream))
                {
                    bool cso;
                    // Open must succeed before Read or Size can work, because it builds the
                    // reader's table of paths.
                    if (!iso.Open(out cso))
                    {
                        r.Verdict = cso ? DiscVerdict.Cso : DiscVerdict.NotIso;
                        r.Message = cso ? TextCso : TextNotIso;
                        Log.Line("disc " + p + ": " + iso.Problem);
                        return r;
                    }
                    if (iso.Read("UMD_DATA.BIN", 4096) == null ||
                        iso.Size("PSP_GAME/SYSDIR/BOOT.BIN") == null)
                    {
                        r.Verdict = DiscVerdict.NotPspFile;
                        r.Message = TextNotPspFile;
                        return r;
                    }
                    return Judge(r, iso, pictures);
                }
            }
            catch (Exception e)
            {
                r.Verdict = DiscVerdict.Unreadable;
                r.Message = r.IsFolder ? "This folder cannot be read." : TextNotIso;
                Log.Line("disc " + p + " cannot be read: " + e.Message);
                return r;
            }
        }

        private static DiscResult Judge(DiscResult r, ISource disc, bool pictures)
        {
            // UMD_DATA.BIN is read again here because Check only tested it for null.
            byte[] umd = disc.Read("UMD_DATA.BIN", 4096);
            // A boot file over 64 MB is not read; its size then comes from Size and its hash stays
            // 0, so it cannot match the fixed size and hash and ends as OtherProgram.
            byte[] boot = disc.Read("PSP_GAME/SYSDIR/BOOT.BIN", 64 * 1024 * 1024);
            long bootSize = boot != null ? boot.Length : disc.Size("PSP_GAME/SYSDIR/BOOT.BIN").GetValueOrDefault();
            ulong bootHash = boot == null ? 0 : Fnv1a64(boot, boot.Length);

            // A needed file counts as present only when it exists with a length above zero; an
            // empty file is reported as missing.
            Verdict(r, umd, bootSize, bootHash, f => disc.Size(f).GetValueOrDefault() > 0);
            // The pictures are read only for an accepted disc, and each comes back null when
            // absent or over its cap of 1 MB or 4 MB.
            if (r.Ok && pictures)
            {
                r.Icon0 = disc.Read("PSP_GAME/ICON0.PNG", 1024 * 1024);
                r.Pic1 = disc.Read("PSP_GAME/PIC1.PNG", 4 * 1024 * 1024);
            }
            return r;
        }

        /// <summary>The disc's rules on what it reads, stripped of the file
        /// access that makes them slow to test.</summary>
        public static void Verdict(DiscResult r, byte[] umd, long bootSize, ulong bootHash, Func<string, bool> present)
        {
            // The serial is the ASCII text of UMD_DATA.BIN up to its first '|' byte, or the whole
            // buffer when there is none; a null buffer gives an empty serial, which never equals
            // Id.
            int cut = umd == null ? -1 : Array.IndexOf(umd, (byte)0x7c);
            string id = umd == null ? "" : Encoding.ASCII.GetString(umd, 0, cut < 0 ? umd.Length : cut);
            r.Id = id;
            r.BootSize = bootSize;
            r.BootHash = bootHash;

            // The checks run in a fixed order and stop at the first failure: serial, then boot
            // file size and hash, then each Needed file in list order.
            if (id != Id)
            {
                // A foreign serial is quoted only when it has 1 to 16 characters, all between '!'
                // and '~'; anything else gets the fixed TextWrong.
                bool printable = id.Length > 0 && id.Length <= 16;
                foreach (char c in id) if (c <= 0x20 || c >= 0x7f) printable = false;
                r.Verdict = DiscVerdict.WrongId;
                r.Message = printable ?
                    "This is the disc " + id + ", not Chili Con Carnage (USA, ULUS-10216)." : TextWrong;
                return;
            }

            if (bootSize != BootSize || bootHash != BootHash)
            {
                r.Verdict = DiscVerdict.OtherProgram;
                r.Message = TextOtherProgram;
                return;
            }
            foreach (string file in Needed)
            {
                if (!present(file))
                {
                    r.Verdict = DiscVerdict.Incomplete;
                    r.Missing = file;
                    // Only the last path segment is shown, so "PSP_GAME/USRDIR/module/psmf.prx"
                    // reads as "psmf.prx is missing."; Missing keeps the full path.
                    r.Message = "This disc is incomplete: " + file.Substring(file.LastIndexOf('/') + 1) +
                        " is missing.";
                    return;
                }
            }
            r.Verdict = DiscVerdict.Ok;
            r.Message = "";
        }

        /// <summary>Generates a minimal ISO 9660 disc image holding `files`,
        /// keyed by their paths with slashes. Each directory takes one 2 KB
        /// block.</summary>
        public static byte[] MakeIso(IList<KeyValuePair<string, byte[]>> files, bool terminator = true)
        {
            // The root is the empty string, and each parent is added before its children, so
            // directories take blocks in the order they were first met.
            List<string> dirs = new List<string>() { "" };
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                string at = f.Key.Contains("/") ? f.Key.Substring(0, f.Key.LastIndexOf('/')) : "";
                string[] parts = at.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string cur = "";
                foreach (string part in parts)
                {
                    cur = cur.Length == 0 ? part : cur + "/" + part;
                    if (!dirs.Contains(cur)) dirs.Add(cur);
                }
            }
            const int root = 18;
            Dictionary<string, int> blocks = new Dictionary<string, int>();
            // Directories take one block each from block 18, and files follow with at least one
            // block each. Example: a single 5000-byte file at "PSP_GAME/SYSDIR/BOOT.BIN" puts the
            // directories at 18, 19 and 20 and the file at 21, taking (5000 + 2047) / 2048 = 3
            // blocks, so the image is 24 × 2048 = 49152 bytes.
            for (int i = 0; i < dirs.Count; i++) blocks[dirs[i]] = root + i;
            int next = root + dirs.Count;
            int[] lbas = new int[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                lbas[i] = next;
                next += Math.Max(1, (files[i].Value.Length + 2047) / 2048);
            }
            byte[] img = new byte[next * 2048L];

            // a record at `offset` per the format; returns the offset just past it
            Func<int, string, int, int, bool, int> record = delegate(int offset, string name, int lba, int size, bool dir)
            {
                // A record is 33 fixed bytes plus the name, padded to an even length: "BOOT.BIN;1"
                // has 10 characters and gives 33 + 10 + 1 = 44.
                int length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
                img[offset] = (byte)length;
                // Only the little-endian copies of the block and size are written, which are the
                // only ones IsoReader reads.
                BitConverter.GetBytes((uint)lba).CopyTo(img, offset + 2);
                BitConverter.GetBytes((uint)size).CopyTo(img, offset + 10);
                img[offset + 25] = (byte)(dir ? 2 : 0);
                img[offset + 32] = (byte)name.Length;
                Encoding.ASCII.GetBytes(name).CopyTo(img, offset + 33);
                return offset + length;
            };

            // The primary descriptor in block 16 carries just what IsoReader.Open checks: type 1,
            // "CD001", a block size of 2048 at byte 128, and the root record at byte 156 pointing
            // to block 18.
            img[16 * 2048] = 1;
            Encoding.ASCII.GetBytes("CD001").CopyTo(img, 16 * 2048 + 1);
            BitConverter.GetBytes((ushort)2048).CopyTo(img, 16 * 2048 + 128);
            record(16 * 2048 + 156, "\0", root, 2048, true);
            // Without the terminator, block 17 stays zero, so Open finds no "CD001" there and
            // refuses the image as not ISO 9660.
            if (terminator)
            {
                img[17 * 2048] = 0xff;
                Encoding.ASCII.GetBytes("CD001").CopyTo(img, 17 * 2048 + 1);
            }

            foreach (string dir in dirs)
            {
                int at = blocks[dir] * 2048;
                string parent = dir.Contains("/") ? dir.Substring(0, dir.LastIndexOf('/')) : "";
                at = record(at, "\0", blocks[dir], 2048, true);
                // The root's parent entry points back to the root itself, because the empty string
                // is its own parent key.
                at = record(at, "\u0001", blocks[parent], 2048, true);
                // Each directory block lists its self and parent entries first, then its
                // subdirectories, then its files with ";1" added to their names.
                foreach (string sub in dirs)
                    if (sub.Length > 0 && (sub.Contains("/") ? sub.Substring(0, sub.LastIndexOf('/')) : "") == dir)
                        at = record(at, sub.Substring(sub.LastIndexOf('/') + 1), blocks[sub], 2048, true);
                for (int i = 0; i < files.Count; i++)
                {
                    string fDir = files[i].Key.Contains("/") ? files[i].Key.Substring(0, files[i].Key.LastIndexOf('/')) : "";
                    if (fDir == dir)
                        at = record(at, files[i].Key.Substring(files[i].Key.LastIndexOf('/') + 1) + ";1",
                                    lbas[i], files[i].Value.Length, false);
                }
            }
            // File contents are copied last, each at the start of the blocks reserved for it
            // above.
            for (int i = 0; i < files.Count; i++)
                files[i].Value.CopyTo(img, (long)lbas[i] * 2048);
            return img;
        }

        // ----- the readers ---------------------------------------------------

        private interface ISource { long? Size(string inside); byte[] Read(string inside, long limit); }

        private sealed class FolderSource : ISource
        {
            private readonly string root;
            public FolderSource(string r) { root = r; }
            public long? Size(string inside)
            {
                // Disc paths use '/' and are turned into the platform's separator under the root
                // folder.
                string p = Path.Combine(root, inside.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(p) ? new FileInfo(p).Length : (long?)null;
            }
            public byte[] Read(string inside, long limit)
            {
                long? size = Size(inside);
                // A missing file and one larger than limit both give null, so callers cannot tell
                // the two apart.
                if (size == null || size > limit) return null;
                return File.ReadAllBytes(Path.Combine(root, inside.Replace('/', Path.DirectorySeparatorChar)));
            }
        }

        /// <summary>Reads files out of a plain ISO 9660 image with 2048-byte
        /// blocks; a file stored in several pieces is refused.</summary>
        public sealed class IsoReader : ISource, IDisposable
        {
            private const int Block = 2048;
            private readonly Stream s;
            /// <summary>
            /// Each entry maps a slash-separated path, matched without regard to case, to its start
            /// byte, its length, and 1 for a directory or 0 for a file.
            /// </summary>
            private readonly Dictionary<string, long[]> entries
                = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            public string Problem;

            public IsoReader(Stream stream) { s = stream; }
            public void Dispose() { s.Dispose(); }

            private byte[] ReadAt(long offset, int count)
            {
                // Returns null for a range outside the stream, or when the stream ends early; the
                // loop is needed because Read may return fewer bytes than asked for.
                if (offset < 0 || offset + count > s.Length) return null;
                byte[] b = new byte[count];
                s.Position = offset;
                int got = 0;
                while (got < count)
                {
                    int n = s.Read(b, got, count - got);
                    if (n <= 0) return null;
                    got += n;
                }
                return b;
            }

            public bool Open(out bool cso)
            {
                cso = false;
                byte[] head = ReadAt(0, 4);
                // An image starting with "CISO" is reported through cso so Check can give the
                // conversion message instead of TextNotIso.
                if (head != null && Encoding.ASCII.GetString(head) == "CISO") { cso = true; Problem = "CISO magic"; return false; }
                if (s.Length < 17 * Block) { Problem = "too small for a disc image"; return false; }

                byte[] pvd = null;
                // Volume descriptors are scanned from block 16 to at most block 63, until the
                // primary one (type 1) is found. A terminator (type 255) or a block without
                // "CD001" ends the search as a failure.
                for (long lba = 16; ; lba++)
                {
                    if (lba >= 64 || (lba + 1) * Block > s.Length)
                    { Problem = "no ISO 9660 volume descriptor"; return false; }
                    byte[] d = ReadAt(lba * Block, Block);
                    if (d == null || Encoding.ASCII.GetString(d, 1, 5) != "CD001")
                    { Problem = "not ISO 9660"; return false; }
                    if (d[0] == 1) { pvd = d; break; }
                    if (d[0] == 255) { Problem = "no primary volume descriptor"; return false; }
                }
                if (BitConverter.ToUInt16(pvd, 128) != Block) { Problem = "block size is not 2048"; return false; }

                // Walk reports bad structure as InvalidDataException; that becomes Problem and a
                // false result instead of escaping.
                try { Walk(pvd, 156, "", 0); }
                catch (InvalidDataException e) { Problem = e.Message; return false; }
                return true;
            }

            private void Walk(byte[] holder, int at, string parent, int depth)
            {
                // The start byte is the extent's block number plus the extended-attribute length
                // at byte 1, times 2048; a directory over 4 MB or more than 8 levels deep is
                // refused.
                long offset = ((long)BitConverter.ToUInt32(holder, at + 2) + holder[at + 1]) * Block, size = BitConverter.ToUInt32(holder, at + 10);
                if (depth > 8 || size > 4 * 1024 * 1024 || offset + size > s.Length)
                    throw new InvalidDataException("a directory lies outside the image");
                byte[] dir = ReadAt(offset, (int)size);
                if (dir == null) throw new InvalidDataException("a directory cannot be read");

                int o = 0;
                while (o < dir.Length)
                {
                    int length = dir[o];
                    // A zero length byte means the rest of this block is padding, so parsing jumps
                    // to the next block boundary, for example from offset 2000 to 2048.
                    if (length == 0) { o = (o / Block + 1) * Block; continue; }
                    // 34 is the smallest record: 33 fixed bytes and a one-byte name, and the name
                    // must fit inside the record.
                    if (length < 34 || o + length > dir.Length || 33 + dir[o + 32] > length)
                        throw new InvalidDataException("a directory record is damaged");
                    int nameLength = dir[o + 32];
                    string name = Encoding.ASCII.GetString(dir, o + 33, nameLength);
                    int record = o; o += length;
                    // The one-byte names 0 and 1 are the self and parent entries, which would lead
                    // the walk back into itself.
                    if (name == "\0" || name == "\u0001") continue;
                    int semi = name.IndexOf(';');
                    // The ";1" version suffix and a trailing dot are stripped, so "BOOT.BIN;1" is
                    // stored as "BOOT.BIN".
                    if (semi >= 0) name = name.Substring(0, semi);
                    if (name.EndsWith(".")) name = name.Substring(0, name.Length - 1);
                    if (name.Length == 0 || name == "..") continue;

                    bool isDir = (dir[record + 25] & 2) != 0;
                    long start = ((long)BitConverter.ToUInt32(dir, record + 2) + dir[record + 1]) * Block, esize = BitConverter.ToUInt32(dir, record + 10);
                    string path = parent.Length == 0 ? name : parent + "/" + name;
                    // The first record for a path wins; later ones with the same name after
                    // stripping are ignored.
                    if (entries.ContainsKey(path)) continue;
                    // A file stored in pieces would be read as only one of them.
                    if (!isDir && ((dir[record + 25] & 128) != 0 || dir[record + 26] != 0))
                        throw new InvalidDataException(name + " is stored in several pieces");
                    // Files must lie wholly inside the image; directories are checked when Walk
                    // reaches them.
                    if (!isDir && start + esize > s.Length) throw new InvalidDataException(name + " runs past the end of the image");
                    // Stops the walk once more than 65536 entries have been stored.
                    if (entries.Count > 65536) throw new InvalidDataException("too many files");
                    entries[path] = new long[] { start, esize, isDir ? 1 : 0 };
                    if (isDir) Walk(dir, record, path, depth + 1);
                }
            }

            public long? Size(string inside)
            {
                long[] e;
                // Directories have no size here; only file entries give one.
                return entries.TryGetValue(inside.Trim('/'), out e) && e[2] == 0 ? e[1] : (long?)null;
            }

            public byte[] Read(string inside, long limit)
            {
                long[] e;
                if (!entries.TryGetValue(inside.Trim('/'), out e) || e[2] != 0 || e[1] > limit) return null;
                // limit caps what a single read may allocate; the cast is within range only when
                // limit itself fits in an int.
                return ReadAt(e[0], (int)e[1]);
            }
        }
    }
}
