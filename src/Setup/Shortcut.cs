using System;
using System.IO;
using System.Text;

namespace ChiliSetup
{
    // A Windows shortcut (.lnk) written in the Shell Link binary format itself:
    // the header, a LinkInfo with the target's local path, and the strings. It
    // needs no COM, so it is the same wherever .NET runs.
    public static class Shortcut
    {
        const int HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10,
                  HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

        public static void Create(string link, string target, string arguments, string workingDir, string icon, string description)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);

            // ShellLinkHeader: 76 bytes, the shell link class id, the flags, a
            // normal window.
            int flags = HasLinkInfo | HasName | HasWorkingDir | HasIconLocation | IsUnicode
                        | (string.IsNullOrEmpty(arguments) ? 0 : HasArguments);
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(0);             // file attributes
            w.Write(new byte[24]);  // creation, access and write times
            w.Write(0);             // file size
            w.Write(0);             // icon index
            w.Write(1);             // SW_SHOWNORMAL
            w.Write(new byte[12]);  // hot key and reserved

            // LinkInfo: a VolumeID of a fixed drive, the local base path in the
            // code page and in UTF-16, and empty suffixes.
            byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
            byte[] ansi = Encoding.Default.GetBytes(target + "\0");
            byte[] wide = Encoding.Unicode.GetBytes(target + "\0");
            const int header = 0x24;
            int basePath = header + volume.Length, suffix = basePath + ansi.Length;
            int basePathWide = suffix + 1, suffixWide = basePathWide + wide.Length;
            w.Write(suffixWide + 2);
            w.Write(header);
            w.Write(1);             // VolumeIDAndLocalBasePath
            w.Write(header);
            w.Write(basePath);
            w.Write(0);             // no network link
            w.Write(suffix);
            w.Write(basePathWide);
            w.Write(suffixWide);
            w.Write(volume);
            w.Write(ansi);
            w.Write((byte)0);
            w.Write(wide);
            w.Write((short)0);

            // StringData, in the format's order.
            Text(w, description);
            Text(w, workingDir);
            if ((flags & HasArguments) != 0) Text(w, arguments);
            Text(w, icon);
            w.Write(0);             // the terminal block

            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.WriteAllBytes(link, m.ToArray());
        }

        static void Text(BinaryWriter w, string s)
        {
            s = s ?? "";
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
