/*
 * Turns the program's command-line words into an Args object of flags and values, matching switch
 * names without regard to case. Parse walks the words once. A switch that takes a value consumes
 * the next word. The first unknown switch, missing value or bad number sets Problem and ends the
 * scan. Two cross-checks then add a Problem for a silent install with no disc, and for a pack run
 * that lacks its folder or its output file.
 */
namespace ChiliSetup
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    // The command line: the --names below, and /S or /SILENT for --silent.
    public sealed class Args
    {
        public bool Silent, Test, Pack, SelfTest, Uninstall;
        public bool Quiet;
        public bool Launch;
        public string Iso;   // a disc's folder or its one .iso / .cso
        public string Dir;
        public string Log;
        public bool RemoveSaves;
        public bool NoHd, NoDesktop, NoStartMenu;
        public string Home, Screenshot, Only;
        /// <summary>
        /// Stays 1.0 unless --scale gives a number from 0.5 to 4, both ends included; any other
        /// value leaves it at 1.0 and sets Problem.
        /// </summary>
        public double Scale = 1.0;
        public bool Pad;
        public bool List;

        /// <summary>
        /// Values for a --pack run; Parse requires only Package and Out, and only when Pack is set.
        /// </summary>
        public string Package, HdLoading, SetupFiles, Out, Version, Publisher, MusicTool, MusicArgs;

        public string Problem; // set when the command line makes no sense

        public static Args Parse(string[] a)
        {
            var r = new Args();
            for (int i = 0; i < a.Length; i++)
            {
                string arg = a[i], lower = arg.ToLowerInvariant();
                // The lambda shares the loop's i, so a successful call moves i onto the value word
                // and the loop's own increment then skips it; when the switch is the last word, it
                // sets Problem and returns null instead.
                Func<string> value = () => { if (i + 1 >= a.Length) { r.Problem = arg + " needs a value"; return null; } return a[++i]; };
                switch (lower)
                {
                    case "--silent": case "/s": case "/silent": r.Silent = true; break;
                    case "--test": r.Test = true; break;
                    case "--pack": r.Pack = true; break;
                    case "--list": r.List = true; break;
                    case "--selftest": r.SelfTest = true; break;
                    case "--uninstall": r.Uninstall = true; break;
                    case "--remove-saves": r.RemoveSaves = true; break;
                    case "--no-hd-loading": r.NoHd = true; break;
                    case "--no-desktop": r.NoDesktop = true; break;
                    case "--no-start-menu": r.NoStartMenu = true; break;
                    case "--launch": r.Launch = true; break;
                    case "--pad": r.Pad = true; break;
                    case "--quiet": r.Quiet = true; break;
                    case "--iso": r.Iso = value(); break;
                    case "--dir": r.Dir = value(); break;
                    case "--log": r.Log = value(); break;
                    case "--home": r.Home = value(); break;
                    case "--screenshot": r.Screenshot = value(); break;
                    case "--only": r.Only = value(); break;
                    case "--package": r.Package = value(); break;
                    case "--hd-loading": r.HdLoading = value(); break;
                    case "--setup-files": r.SetupFiles = value(); break;
                    case "--out": r.Out = value(); break;
                    case "--version": r.Version = value(); break;
                    case "--publisher": r.Publisher = value(); break;
                    case "--music-tool": r.MusicTool = value(); break;
                    case "--music-args": r.MusicArgs = value(); break;
                    case "--scale":
                        string raw = value();
                        double percent;
                        // Parsed with the invariant culture, so "1.5" means one and a half
                        // whatever the system locale; "0.4" or "abc" falls to the else branch.
                        if (raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out percent) && percent >= 0.5 && percent <= 4) r.Scale = percent;
                        else r.Problem = "--scale takes a number from 0.5 to 4";
                        break;
                    default: r.Problem = "unknown argument " + arg; break;
                }
                // Stops at the first problem, so Problem names the earliest bad word and later
                // words are never looked at.
                if (r.Problem != null) break;
            }
            // A silent install needs a disc unless it is an uninstall, asked for either by
            // --uninstall or by the program's own file name.
            if (r.Problem == null && r.Silent && !r.Uninstall && !IsUninstallerName() && String.IsNullOrEmpty(r.Iso))
                r.Problem = "--silent needs --iso <file or folder>";
            if (r.Problem == null && r.Pack) { if (String.IsNullOrEmpty(r.Package) || String.IsNullOrEmpty(r.Out)) r.Problem = "--pack needs --package <folder> and --out <file>"; }
            return r;
        }

        // Whether this program runs under the uninstaller's name.
        public static bool IsUninstallerName() { return String.Equals(Path.GetFileName(Env.SelfPath), "Uninstall.exe", StringComparison.OrdinalIgnoreCase); }
    }
}
