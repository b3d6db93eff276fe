/*
 * Compresses and decompresses whole byte arrays in one call each through cabinet.dll. Every call
 * makes its own handle, uses it once and closes it in a finally block, even when it throws, so no
 * state lasts between calls. Unpack needs the exact raw size beforehand, which Payload.Read takes
 * from the blob's Raw field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ChiliSetup
{
    // Cabinet.dll's LZMS compressor and decompressor.
    public static class Lzms
    {
        const uint Algorithm = 5;    // COMPRESS_ALGORITHM_LZMS

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the cause in the exception messages
        /// below.
        /// </summary>
        [DllImport("cabinet.dll", SetLastError = true)]
        static extern bool CreateCompressor(uint algorithm, IntPtr allocation, out IntPtr handle);
        [DllImport("cabinet.dll", SetLastError = true)]
        static extern bool Compress(IntPtr handle, byte[] source, UIntPtr sourceSize,
                                    byte[] target, UIntPtr targetSize, out UIntPtr written);
        [DllImport("cabinet.dll")]
        static extern bool CloseCompressor(IntPtr handle);
        [DllImport("cabinet.dll", SetLastError = true)]
        static extern bool CreateDecompressor(uint algorithm, IntPtr allocation, out IntPtr handle);
        [DllImport("cabinet.dll", SetLastError = true)]
        static extern bool Decompress(IntPtr handle, byte[] source, UIntPtr sourceSize,
                                      byte[] target, UIntPtr targetSize, out UIntPtr written);
        [DllImport("cabinet.dll")]
        static extern bool CloseDecompressor(IntPtr handle);

        // The real compressed size, not the buffer's capacity
        public static byte[] Pack(byte[] raw)
        {
            IntPtr handle;
            if (!CreateCompressor(Algorithm, IntPtr.Zero, out handle))
                throw new IOException("The compressor could not be made (error " +
                                      Marshal.GetLastWin32Error() + ").");
            try
            {
                // Room for the output is the input, an eighth more and 64 KiB; for 80,000 bytes
                // that is 80,000 + 10,000 + 65,536 = 155,536.
                var packed = new byte[raw.Length + raw.Length / 8 + 65536];
                UIntPtr n;
                if (!Compress(handle, raw, (UIntPtr)raw.Length, packed, (UIntPtr)packed.Length, out n))
                    throw new IOException("Compression failed (error " + Marshal.GetLastWin32Error() + ").");
                // Only the first n bytes of packed hold output, and the rest is trimmed here.
                var exact = new byte[(long)(ulong)n];
                Buffer.BlockCopy(packed, 0, exact, 0, exact.Length);
                return exact;
            }
            finally { CloseCompressor(handle); }
        }

        public static void Unpack(byte[] packed, byte[] raw)
        {
            IntPtr handle;
            if (!CreateDecompressor(Algorithm, IntPtr.Zero, out handle))
                throw new IOException("The decompressor could not be made (error " +
                                      Marshal.GetLastWin32Error() + ").");
            try
            {
                UIntPtr n;
                // Failures surface as InvalidDataException, which Payload.Read turns into a
                // DamagedException.
                if (!Decompress(handle, packed, (UIntPtr)packed.Length, raw, (UIntPtr)raw.Length, out n))
                    throw new InvalidDataException("Decompression failed (error " + Marshal.GetLastWin32Error() + ").");
                // A call that succeeds but yields fewer bytes than raw holds still fails, so raw
                // must be sized to the exact uncompressed length.
                if ((long)(ulong)n != raw.Length)
                    throw new InvalidDataException("Decompression gave " + (long)(ulong)n + " bytes, " +
                                                   raw.Length + " expected.");
            }
            finally { CloseDecompressor(handle); }
        }
    }
}
