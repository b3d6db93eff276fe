using System;
using System.Text.RegularExpressions;

namespace ChiliSetup
{
    // Sets the disc path in ChiliNative.ini's [Disc] section and leaves the rest
    // of the file as it was. A Path line inside [Disc] is replaced by the real
    // one, a live line before a commented-out one; otherwise the line goes right
    // after the section header, and without a [Disc] section a new one is appended.
    public static class IniEdit
    {
        /// <summary>
        /// Group 1 runs from the [Disc] header to the start of the Path line and is put back
        /// unchanged. [^\[] stops the match at the next '[', so a Path line in another section
        /// never matches. Only the first match is replaced.
        /// </summary>
        static readonly Regex live = new Regex(@"(?ms)(^\[Disc\][^\[]*?^)Path=[^\r\n]*");
        static readonly Regex example = new Regex(@"(?ms)(^\[Disc\][^\[]*?^); ?Path=[^\r\n]*");

        public static string SetDiscPath(string text, string disc)
        {
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string line = "Path=" + disc;
            if (live.IsMatch(text)) return live.Replace(text, m => m.Groups[1].Value + line, 1);
            if (example.IsMatch(text)) return example.Replace(text, m => m.Groups[1].Value + line, 1);
            Regex header = new Regex(@"(?m)^\[Disc\][^\r\n]*(\r?\n)");
            if (header.IsMatch(text)) return header.Replace(text, m => m.Value + line + newline, 1);
            // The last line is ended first, so one blank line sets off the new section.
            if (text.Length > 0 && !text.EndsWith("\n")) text += newline;
            return text + newline + "[Disc]" + newline + line + newline;
        }

        // The picked image as ChiliNative.ini should name it: a path inside the
        // game folder is written relative to it, any other path in full.
        public static string DiscValue(string disc, string dir)
        {
            string full = Util.Full(disc) ?? disc;
            // Example: dir "C:\Games\Chili\" is trimmed to 14 characters, and
            // "C:\Games\Chili\disc.iso" becomes "disc.iso". The length test keeps the folder
            // itself in full.
            if (Util.SameOrInside(full, dir) && full.Length > dir.TrimEnd('\\').Length + 1)
                return full.Substring(dir.TrimEnd('\\').Length + 1);
            return full;
        }
    }
}
