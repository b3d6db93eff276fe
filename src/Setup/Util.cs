// Small pure helpers used by both sides of the wizard: byte and path
// formatting, SHA-256, disk space, and the remembered wizard choices in the
// registry.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ChiliSetup
{
    /// <summary>Remembered wizard choices, under SettingsKey in this user's
    /// registry. A registry that cannot be read or written is not an error:
    /// the wizard simply offers the defaults.</summary>
    public static class Remembered
    {
        /// <summary>When set, remembered values are no longer written.</summary>
        public static bool NoWrites;

        /// <summary>
        /// Only a DWORD value reads as an int; any other kind, or a missing key, gives fallback.
        /// </summary>
        public static int Get(string name, int fallback)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Env.SettingsKey))
                {
                    object value = key == null ? null : key.GetValue(name);
                    if (value is int) return (int)value;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A value that is not a string reads as null.
        /// </summary>
        public static string GetText(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Env.SettingsKey))
                    return key == null ? null : key.GetValue(name) as string;
            }
            catch { return null; }
        }

        public static void Set(string name, object value)
        {
            if (NoWrites) return;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Env.SettingsKey))
                {
                    // Ints are stored as DWORD and anything else as a string, with null stored as
                    // "".
                    if (value is int) key.SetValue(name, value, RegistryValueKind.DWord);
                    else key.SetValue(name, value ?? "", RegistryValueKind.String);
                }
            }
            catch (Exception e) { Log.Line("could not remember " + name + ": " + e.Message); }
        }
    }

    public static class Util
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(
            string directory, out ulong freeToCaller, out ulong total, out ulong totalFree);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(
            IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// length -1 hashes the whole array; otherwise only its first length bytes.
        /// </summary>
        public static string Sha256(byte[] data, int length = -1)
        {
            using (SHA256 hash = SHA256.Create())
                return Hex(hash.ComputeHash(data, 0, length < 0 ? data.Length : length));
        }

        public static string Sha256File(string file)
        {
            // FileShare.Read lets others read the file while it is hashed; it reads through a 1 MB
            // buffer.
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                                                      FileShare.Read, 1024 * 1024))
                return Hex(hash.ComputeHash(stream));
        }

        /// <summary>
        /// Lowercase, two digits per byte: { 0x0A, 0xFF } gives "0aff".
        /// </summary>
        public static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return s.ToString();
        }

        // "2,341 MB": rounded to whole megabytes, but at least 1 MB for anything above zero.
        public static string Mb(long bytes)
        {
            // 2454716416 bytes is exactly 2341 MB, giving "2,341 MB"; 300 KB rounds to 0, which
            // becomes "1 MB". Math.Round rounds halves to even.
            return Math.Max(bytes > 0 ? 1 : 0,
                            (long)Math.Round(bytes / 1048576.0)).ToString("N0", CultureInfo.InvariantCulture) + " MB";
        }

        // Free space: "12.3 GB" from 10 GB, "1.23 GB" from 1 GB, else megabytes.
        public static string Free(long bytes)
        {
            if (bytes >= 10L * 1073741824) return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            // 1610612736 bytes gives "1.50 GB".
            if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            return Mb(bytes);
        }

        // A number with thousands separators.
        public static string Grouped(long n)
        {
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims whitespace and surrounding quotes and expands %VARIABLES%. Returns null for a
        /// blank or invalid path.
        /// </summary>
        public static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))); }
            catch { return null; }
        }

        // Whether `path` is `folder` or inside it, comparing full paths.
        public static bool SameOrInside(string path, string folder)
        {
            if (path == null || folder == null) return false;
            // The trailing separator keeps "C:\Games2" from counting as inside "C:\Games". Case is
            // ignored, and paths are compared as given, not resolved.
            string a = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, b = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        // Free bytes on the drive that `path` will end up on (the first existing
        // ancestor decides, since the folder itself may not be created yet).
        // Negative when it cannot be determined; the caller then tries anyway.
        public static long FreeSpace(string path)
        {
            string p = path;
            while (!string.IsNullOrEmpty(p) && !Directory.Exists(p)) p = Path.GetDirectoryName(p);
            if (string.IsNullOrEmpty(p)) return -1;
            ulong caller, total, all;
            // The trailing separator makes the path name a directory. freeToCaller is the space
            // this user may use, within any quota. It is clamped so it cannot turn negative as a
            // long.
            if (!GetDiskFreeSpaceEx(p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, out caller, out total, out all)) return -1;
            return (long)Math.Min(caller, (ulong)long.MaxValue);
        }

        // The full path a running process was started from, or null when it is
        // not ours to ask about (another user, or already gone).
        public static string ImageOf(int pid)
        {
            // Limited query access opens more processes than full query access.
            IntPtr h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder name = new StringBuilder(1024);
                int size = name.Capacity;
                // On success size is the name's length; a path longer than the buffer fails and
                // gives null.
                return QueryFullProcessImageName(h, 0, name, ref size) ? name.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }

        // Whether anything runnable out of `folder` is running, and the file
        // name of what is. This process and Uninstall.exe never count, nor does
        // a process that cannot be opened or queried.
        public static string RunningFrom(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            int me = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // On Windows, 0 and 4 are the idle process and System, which have no image to
                    // query.
                    if (p.Id == me || p.Id == 0 || p.Id == 4) continue;
                    string image = ImageOf(p.Id);
                    if (image != null && SameOrInside(image, folder)
                        && !string.Equals(Path.GetFileName(image), "Uninstall.exe",
                                          StringComparison.OrdinalIgnoreCase))
                        return Path.GetFileName(image);
                }
                catch { }
                finally { p.Dispose(); }
            }
            return null;
        }

        // "Windows 11 24H2 build 26100.3775" from the registry; the plain
        // Environment string when that cannot be read.
        public static string WindowsVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                           @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string product = Convert.ToString(key.GetValue("ProductName") ?? "Windows");
                        string build = Convert.ToString(key.GetValue("CurrentBuildNumber") ?? "");
                        int n; // the marketing version stayed "Windows 10" on 11
                        // On Windows 11 the product name still reads "Windows 10", so builds from
                        // 22000 are renamed.
                        if (int.TryParse(build, out n) && n >= 22000) product = product.Replace("Windows 10", "Windows 11");
                        // Missing values become empty text.
                        return product + " " + (key.GetValue("DisplayVersion") ?? key.GetValue("ReleaseId") ?? "")
                             + " build " + build + "." + (key.GetValue("UBR") ?? "");
                    }
                }
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        // One argument in the quoting the C runtime and CommandLineToArgvW
        // expect.
        public static string Quote(string s)
        {
            // Left bare unless it holds a space, tab or quote. Example: say "hi" becomes "say
            // \"hi\"".
            if (string.IsNullOrEmpty(s)) return "\"\"";
            if (s.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return s;
            StringBuilder b = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { backslashes++; continue; }
                // Backslashes before a quote are doubled, plus one more to escape the quote.
                if (c == '"') b.Append('\\', backslashes * 2 + 1);
                else b.Append('\\', backslashes);
                backslashes = 0;
                b.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote stays a quote: a b\ becomes "a
            // b\\".
            b.Append('\\', backslashes * 2);
            return b.Append('"').ToString();
        }
    }
}
