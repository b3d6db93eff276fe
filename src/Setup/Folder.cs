// The folder the setup puts the game in: whether it may be there, and re-using
// what is there.
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;

namespace ChiliSetup
{
    public enum FolderVerdict
    {
        Ok,            // empty (or new) and there is room
        Update,        // an earlier installation is here; saves and settings are kept
        NotEmpty,
        Drive,         // a drive root, not a folder
        NotWritable,
        NoSpace,
        Invalid,
        // The installation being refreshed is being run right now.
        Running,
    }

    public sealed class FolderCheck
    {
        public FolderVerdict Verdict;
        public string Dir = "";
        public string Message = "";      // empty when Ok
        /// <summary>
        /// A negative Free means the space could not be measured; Check does not refuse on it.
        /// </summary>
        public long Free = -1;           // bytes available, -1 when not determined
        public long Need;                // bytes needed

        /// <summary>Whether the install may go ahead here: into an empty folder
        /// or over an earlier installation.</summary>
        public bool Ok
        {
            get { return Verdict == FolderVerdict.Ok || Verdict == FolderVerdict.Update; }
        }

        /// <summary>0 when the install may go ahead, 5 without enough space, 7
        /// while the game runs from the folder, 4 for anything else.</summary>
        public int ExitCode
        {
            get
            {
                if (Verdict == FolderVerdict.Ok || Verdict == FolderVerdict.Update) return Exit.Done;
                if (Verdict == FolderVerdict.NoSpace) return Exit.NoSpace;
                if (Verdict == FolderVerdict.Running) return Exit.Running;
                return Exit.FolderRefused;
            }
        }
    }

    /// <summary>Where the game goes, and what may be said about it.</summary>
    public static class Folder
    {
        public const string TextNotEmpty = "This folder is not empty; choose an empty one.";
        public const string TextNotWritable = "This folder cannot be written.";
        public const string TextNoSpace = "Not enough free space.";
        public const string TextDrive = "Choose a folder, not a drive.";
        public const string TextRunning = "Close the game and the launcher first.";

        public const string TextUpdate =
            "An earlier installation is here; saves, settings and mods are kept.";

        /// <summary>Whether this folder already holds an installation of the
        /// game, the case in which the wizard may overwrite it.</summary>
        public static bool HoldsInstall(string dir)
        {
            // Null, empty or missing folders are never installations. Any one marker file, or a
            // saves\PSP folder, is enough.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            foreach (string file in new string[] { "ChiliConCarnage.exe", "install.manifest",
                                                   "ChiliNative.ini", "launcher.ini" })
                if (File.Exists(Path.Combine(dir, file))) return true;
            return Directory.Exists(Path.Combine(dir, "saves", "PSP"));
        }

        /// <summary>Judges `given` as an install target. A folder that does not
        /// exist yet is judged by where it would be created. `probe` writes and
        /// deletes one file and creates (then removes) any missing folders of
        /// the path; `running` refuses an installation the game runs from.</summary>
        public static FolderCheck Check(string given, long need, bool probe = true, bool running = true)
        {
            FolderCheck c = new FolderCheck() { Need = need };
            string full = Util.Full(given);
            // A path Util.Full cannot resolve is reported as Invalid, with the not-writable text.
            if (full == null)
            {
                c.Verdict = FolderVerdict.Invalid;
                c.Message = TextNotWritable;
                return c;
            }
            // Trailing backslashes are dropped so "C:\Games\" and "C:\Games" compare equal; "C:\"
            // becomes "C:" here.
            full = full.TrimEnd('\\');
            c.Dir = full;

            string root = Path.GetPathRoot(full);
            // After the trim, a drive root equals its own trimmed root, e.g. "C:" against "C:\".
            // Paths of three characters or fewer are refused as drives as well.
            if (string.IsNullOrEmpty(root) || string.Equals(root.TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase)
                || full.Length <= 3)
            {
                c.Verdict = FolderVerdict.Drive;
                c.Message = TextDrive;
                return c;
            }
            // A file is not a folder, and the setup's own temporary folder is no
            // place to install into.
            if (File.Exists(full)
                || Util.SameOrInside(full, Path.Combine(Path.GetTempPath(),
                                                        "ChiliConCarnagePC-Setup-" + Process.GetCurrentProcess().Id)))
            {
                c.Verdict = FolderVerdict.NotWritable;
                c.Message = TextNotWritable;
                return c;
            }

            bool existing = Directory.Exists(full);
            bool holdsInstall = HoldsInstall(full);
            // An existing installation skips the emptiness test because it will be updated. An
            // existing folder that cannot be listed counts as not writable.
            if (existing && !holdsInstall)
            {
                bool any;
                try { any = Directory.EnumerateFileSystemEntries(full).Any(); }
                catch { c.Verdict = FolderVerdict.NotWritable; c.Message = TextNotWritable; return c; }
                if (any)
                {
                    c.Verdict = FolderVerdict.NotEmpty;
                    c.Message = TextNotEmpty;
                    return c;
                }
            }

            // Refreshing the folder a copy of the game is running from is
            // refused.
            if (running && holdsInstall && Util.RunningFrom(full) != null)
            {
                c.Verdict = FolderVerdict.Running;
                c.Message = TextRunning;
                return c;
            }

            // The probe may create the missing folders of the path; Writable removes them again
            // when they stay empty.
            if (probe && !Writable(full))
            {
                c.Verdict = FolderVerdict.NotWritable;
                c.Message = TextNotWritable;
                return c;
            }

            c.Free = Util.FreeSpace(full);
            // With a need of 0 this never refuses; with unknown space it never refuses either.
            if (c.Free >= 0 && c.Free < need)
            {
                c.Verdict = FolderVerdict.NoSpace;
                c.Message = TextNoSpace;
                return c;
            }

            c.Verdict = holdsInstall ? FolderVerdict.Update : FolderVerdict.Ok;
            c.Message = holdsInstall ? TextUpdate : "";
            return c;
        }

        /// <summary>Whether a file can be written in the folder; folders created
        /// for the test are removed again when they stay empty.</summary>
        private static bool Writable(string dir)
        {
            System.Collections.Generic.List<string> made = new System.Collections.Generic.List<string>();
            // Missing folders are collected deepest first, so the cleanup removes children before
            // parents. For C:\A\B\C with only C:\A present: [C:\A\B\C, C:\A\B].
            for (string d = dir; !string.IsNullOrEmpty(d) && !Directory.Exists(d); d = Path.GetDirectoryName(d))
                made.Add(d);
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".chili_setup_probe");
                File.WriteAllText(probe, "probe");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
            finally
            {
                foreach (string d in made)
                {
                    // Only folders this probe created are in the list, and only empty ones are
                    // deleted, so nothing that was already there is removed.
                    try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                    catch { }
                }
            }
        }
    }
}
