/*
 * Reads the payload appended to an EXE. ReadTrailer takes the fixed-size trailer from the file's
 * last bytes, Open checks its offsets and the manifest's sha256 against it, and Parse turns the
 * manifest JSON into Files and Blobs, rejecting bad paths and blob references. Read then fetches
 * one file: it reads the blob at Start plus its offset from Source, checks the stored sha256,
 * unpacks it through Lzms when needed and checks the file's sha256. The last decoded blob is
 * cached between Read calls until Forget drops it, and every damage found is a DamagedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ChiliSetup
{
    /// <summary>
    /// One file of the manifest: Raw is its size after unpacking, and Blob indexes Blobs, -1 when
    /// none is named, which Parse allows only for empty files.
    /// </summary>
    public sealed class PayloadFile
    {
        public string Path;
        public string Part;
        public string Sha256;
        public long Raw;
        public int Blob = -1;
    }

    /// <summary>
    /// Offset counts from Payload.Start, Length is the size as stored and Raw the size after
    /// unpacking.
    /// </summary>
    public sealed class PayloadBlob
    {
        public long Offset;
        public long Length;
        public long Raw;
        public string Algorithm;          // "store" or "lzms"
        public string Sha256;             // of the blob as stored
    }

    public sealed class DamagedException : Exception
    {
        public DamagedException(string what) : base(what) { }
    }

    /// <summary>
    /// The payload an EXE carries: a trailer at the end of the file points at a
    /// JSON manifest, which lists the files, their parts and the blobs that hold
    /// them, each checked by its sha256.
    /// </summary>
    public sealed class Payload
    {
        public const string Magic = "CHILISETUP1\0";
        /// <summary>
        /// Twelve bytes of magic, three 8-byte offsets and a 32-byte sha256 fill the first 68
        /// bytes, and ReadTrailer reads nothing past them.
        /// </summary>
        public const int TrailerSize = 72;

        public string Source;
        public long Start;
        public readonly List<PayloadFile> Files = new List<PayloadFile>();
        public readonly List<PayloadBlob> Blobs = new List<PayloadBlob>();
        public string Version = "", Built = "", Publisher = "";

        // The music part's exporter: a tool in the setup part, and its arguments.
        public string MusicTool, MusicArgs;

        public IEnumerable<PayloadFile> Part(string part)
        {
            return Files.Where(f => f.Part == part);
        }

        public bool HasPart(string part)
        {
            return Files.Any(f => f.Part == part);
        }

        public long PartBytes(string part)
        {
            return Files.Where(f => f.Part == part).Sum(f => f.Raw);
        }

        /// <summary>
        /// The length of the EXE without its payload, or the whole file if there
        /// is none.
        /// </summary>
        public static long StubLength(string exe)
        {
            using (var f = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long start, manifestAt, manifestLength; byte[] ignored;
                // The trailer's start is the first payload byte, so everything before it is the
                // stub; a file without the magic is all stub.
                return ReadTrailer(f, out start, out manifestAt, out manifestLength, out ignored) ? start : f.Length;
            }
        }

        private static bool ReadTrailer(Stream f, out long start, out long manifestAt,
                                        out long manifestLength, out byte[] hash)
        {
            start = manifestAt = manifestLength = 0;
            hash = null;
            // A file shorter than the trailer, or without the magic in its place, reads as
            // carrying no payload rather than as damage.
            if (f.Length < TrailerSize) return false;
            var trailer = new byte[TrailerSize];
            f.Position = f.Length - TrailerSize;
            if (ReadFully(f, trailer, 0, TrailerSize) != TrailerSize) return false;
            if (Encoding.ASCII.GetString(trailer, 0, 12) != Magic) return false;
            // The offsets are read in the machine's byte order, and start and manifestAt are
            // absolute file positions.
            start          = BitConverter.ToInt64(trailer, 12);
            manifestAt     = BitConverter.ToInt64(trailer, 20);
            manifestLength = BitConverter.ToInt64(trailer, 28);
            hash = new byte[32];
            Buffer.BlockCopy(trailer, 36, hash, 0, 32);
            return true;
        }

        /// <summary>Stream.Read does not fill the buffer: the manifest and each blob
        /// take as many short reads as the file yields.</summary>
        private static int ReadFully(Stream s, byte[] b, int offset, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(b, offset + got, count - got);
                // Read returns zero only at the end of the stream, so a short total means the file
                // ends early; callers compare it to count.
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        /// <summary>null when the EXE carries no payload; a payload that is there
        /// and damaged is a DamagedException.</summary>
        public static Payload Open(string exe)
        {
            using (var f = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long start, manifestAt, manifestLength;
                byte[] hash;
                if (!ReadTrailer(f, out start, out manifestAt, out manifestLength, out hash)) return null;
                // The payload must start at or after byte 512, the manifest must lie after it, be
                // 1 byte to 64 MiB long and end before the trailer; for a 10,000,000-byte file the
                // manifest must end by 9,999,928.
                if (start < 512 || manifestAt < start || manifestLength <= 0 ||
                    manifestLength > 64L * 1024 * 1024 || manifestAt + manifestLength > f.Length - TrailerSize)
                    throw new DamagedException("the trailer's offsets do not fit the file (" + f.Length + " bytes)");

                var manifest = new byte[manifestLength];
                f.Position = manifestAt;
                if (ReadFully(f, manifest, 0, (int)manifestLength) != manifestLength)
                    throw new DamagedException("the manifest is cut short");
                using (var sha = SHA256.Create())
                    if (!sha.ComputeHash(manifest).SequenceEqual(hash))
                        throw new DamagedException("the manifest's sha256 differs from the trailer's");

                var p = Parse(Encoding.UTF8.GetString(manifest));
                p.Source = exe;
                p.Start = start;
                // Each blob must end before the manifest begins, measured from start as Read does.
                foreach (var blob in p.Blobs)
                    if (blob.Offset < 0 || blob.Length < 0 || start + blob.Offset + blob.Length > manifestAt)
                        throw new DamagedException("a blob lies outside the payload");
                return p;
            }
        }

        public static Payload Parse(string json)
        {
            object m;
            try { m = Json.Read(json); }
            catch (Exception e) { throw new DamagedException("the manifest is not JSON: " + e.Message); }

            var p = new Payload
            {
                Version = Json.S(m, "version", ""),
                Built = Json.S(m, "built", ""),
                Publisher = Json.S(m, "publisher", "")
            };
            // A manifest without a music object leaves MusicTool null, and Music.StartFor then
            // does nothing.
            var music = Json.Obj(m, "music");
            if (music != null)
            {
                p.MusicTool = Json.S(music, "tool", null);
                p.MusicArgs = Json.S(music, "args", null);
            }
            // A missing algorithm defaults to lzms, and missing arrays give an empty payload
            // rather than an error.
            foreach (var b in Json.Arr(m, "blobs") ?? new List<object>())
                p.Blobs.Add(new PayloadBlob
                {
                    Offset = Json.L(b, "offset", 0), Length = Json.L(b, "length", 0), Raw = Json.L(b, "raw", 0),
                    Algorithm = Json.S(b, "algorithm", "lzms"), Sha256 = Json.S(b, "sha256", "")
                });
            foreach (var f in Json.Arr(m, "files") ?? new List<object>())
            {
                var pf = new PayloadFile
                {
                    Path = Json.S(f, "path", ""), Part = Json.S(f, "part", ""),
                    Raw = Json.L(f, "raw", 0), Sha256 = Json.S(f, "sha256", ""),
                    Blob = (int)Json.L(f, "blob", -1)
                };
                // Paths must be relative, use forward slashes and contain no '..' or colon; even a
                // name that merely contains two dots is refused.
                if (pf.Path.Length == 0 || pf.Path.StartsWith("/") || pf.Path.Contains("..") ||
                    pf.Path.Contains(":") || pf.Path.Contains("\\"))
                    throw new DamagedException("a file has a path that is not allowed: " + pf.Path);
                // Only a non-empty file needs a blob, and that blob's Raw must equal the file's,
                // so Read can size the unpack buffer from the blob.
                if (pf.Raw > 0 && (pf.Blob < 0 || pf.Blob >= p.Blobs.Count))
                    throw new DamagedException(pf.Path + " names no blob");
                if (pf.Raw > 0 && p.Blobs[pf.Blob].Raw != pf.Raw)
                    throw new DamagedException(pf.Path + " and its blob differ in size");
                p.Files.Add(pf);
            }
            return p;
        }

        /// <summary>
        /// A cache of one: the index and decoded bytes of the last blob Read returned, with -1 when
        /// it is empty.
        /// </summary>
        int cachedBlob = -1;
        byte[] cached;

        public byte[] Read(PayloadFile file)
        {
            if (file.Raw == 0)
            {
                // An empty file touches no blob, but its listed sha256 must still equal that of
                // zero bytes, compared as exact strings.
                if (file.Sha256 != Util.Sha256(new byte[0], -1))
                    throw new DamagedException(file.Path + ": the empty file's sha256 differs");
                return new byte[0];
            }
            // A hit returns the same array as the previous Read without checking it again, so a
            // caller that changes it changes the cache.
            if (file.Blob == cachedBlob && cached != null) return cached;
            var blob = Blobs[file.Blob];
            var stored = new byte[blob.Length];
            using (var f = new FileStream(Source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                f.Position = Start + blob.Offset;
                if (ReadFully(f, stored, 0, stored.Length) != stored.Length)
                    throw new DamagedException(file.Path + ": its blob is cut short");
            }
            // The stored bytes are checked before unpacking and the file's sha256 after, so both
            // the compressed data and the result are verified.
            if (Util.Sha256(stored, -1) != blob.Sha256)
                throw new DamagedException(file.Path + ": its blob's sha256 differs");
            byte[] raw;
            if (blob.Algorithm == "store") raw = stored;
            else if (blob.Algorithm == "lzms")
            {
                raw = new byte[blob.Raw];
                // Lzms errors, including a size mismatch, become a DamagedException carrying the
                // file's path.
                try { Lzms.Unpack(stored, raw); }
                catch (Exception e) { throw new DamagedException(file.Path + ": " + e.Message); }
            }
            else throw new DamagedException(file.Path + ": unknown compression " + blob.Algorithm);
            if (Util.Sha256(raw, -1) != file.Sha256)
                throw new DamagedException(file.Path + ": its sha256 differs after decompression");
            cachedBlob = file.Blob;
            cached = raw;
            return raw;
        }

        /// <summary>
        /// Drops the cached blob so its bytes can be collected; the next Read goes back to the
        /// file.
        /// </summary>
        public void Forget()
        {
            cachedBlob = -1;
            cached = null;
        }
    }
}
