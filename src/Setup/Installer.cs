/*
 * Installs the game into a folder in a fixed order. It checks the folder, stages the chosen
 * payload files and a copy of Setup as Uninstall.exe, and then moves them in one by one. After
 * that it removes files and shortcuts the earlier installation had but this one lacks, writes the
 * ini files where needed, makes shortcuts and saves the manifest. Finally it registers the Apps
 * entry and copies the log. Run drives every step and shares the committed flag with RollBack, so
 * a failure is reported differently before and after the moves. InstallRecord carries what the
 * previous run left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ChiliSetup
{
    // Everything is written into .setup-stage first, every file's bytes checked
    // as they are read from the payload, and only then moved into the folder
    // file by file. A failure before the commit removes the stage, and the
    // folder too when this Setup made it.
    public sealed class Installer
    {
        readonly Payload payload;
        readonly InstallOptions options;
        /// <summary>
        /// Volatile so that a change made on another thread is seen at the next check: before each
        /// staged file and once before the commit.
        /// </summary>
        public volatile bool Cancel;
        /// <summary>
        /// When set, an IOException with this message is thrown once staging is done, which drives
        /// the failure path before the commit.
        /// </summary>
        public string FailAfterStage;        // for the tests
        /// <summary>
        /// Set only after every staged file has been moved. RollBack reads it to decide whether the
        /// folder can still be left as it was.
        /// </summary>
        bool committed;

        /// <summary>
        /// Called with the bytes done, the bytes in total and the current path. The default does
        /// nothing, so Run never checks it for null.
        /// </summary>
        public Action<long, long, string> Progress = (a, b, c) => { };

        public Installer(Payload p, InstallOptions o) { payload = p; options = o; }

        /// <summary>
        /// Bytes the folder must have free: the program part, plus the HD loading part when it was
        /// chosen, plus a 50 MiB margin. For example, a 300 MiB program without HD loading needs
        /// 350 MiB.
        /// </summary>
        public long Need { get { return payload.PartBytes("program") + (options.HdLoading ? payload.PartBytes("hd_loading") : 0) + 50L * 1048576; } }

        // The game executable goes first, then the DLLs beside it, then the
        // launcher, then everything else.
        static int CommitOrder(string path)
        {
            string p = path.ToLowerInvariant();
            // For example, ChiliConCarnage.exe gives 0, a top-level foo.dll gives 1, and
            // bin/foo.dll gives 3 because it contains a slash.
            if (p == "chiliconcarnage.exe") return 0;
            if (!p.Contains("/") && p.EndsWith(".dll")) return 1;
            if (p == "chiliconcarnagelauncher.exe") return 2;
            return 3;
        }

        public InstallResult Run()
        {
            InstallResult result = new InstallResult();
            Stopwatch clock = Stopwatch.StartNew();
            // Everything written later uses the folder path the check returns, not the path in the
            // options.
            FolderCheck check = Folder.Check(options.Dir, Need, true, true);
            result.Dir = check.Dir;
            if (!check.Ok)
            {
                result.Code = check.ExitCode;
                result.Message = check.Message;
                Log.Error("folder " + options.Dir + ": " + check.Message);
                return result;
            }
            string dir = check.Dir;
            result.Update = check.Verdict == FolderVerdict.Update;
            Log.Line("folder " + dir + (result.Update ? " (an earlier installation: update)" : "")
                + ", " + Util.Free(check.Free) + " free, " + Util.Mb(check.Need) + " needed");
            Log.Line("options: hd loading " + options.HdLoading + ", desktop " + options.Desktop + ", start menu " + options.StartMenu + ", start when done " + options.Launch);

            // Taken before CreateDirectory, so RollBack deletes the folder only when this run made
            // it.
            bool created = !Directory.Exists(dir);
            string stage = Path.Combine(dir, ".setup-stage");
            // Loaded before anything is written, because the new manifest later replaces the
            // record of what the earlier installation owned.
            InstallRecord old = InstallRecord.Load(dir);
            try
            {
                Directory.CreateDirectory(dir);
                // A stage left by an interrupted run is cleared, so only this run's files get
                // moved.
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                Directory.CreateDirectory(stage).Attributes |= FileAttributes.Hidden;
            }
            catch (Exception e)
            {
                Log.Error("the folder cannot be made: " + e.Message);
                result.Code = Exit.FolderRefused; result.Message = "This folder cannot be written.";
                return result;
            }

            // Only the program part, plus hd_loading when chosen, is installed. The commit order
            // comes first and the path, ignoring case, breaks ties, which keeps the order the same
            // on every run.
            List<PayloadFile> files = payload.Files
                .Where(f => f.Part == "program" || (f.Part == "hd_loading" && options.HdLoading))
                .OrderBy(f => CommitOrder(f.Path)).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            long total = files.Sum(f => f.Raw), done = 0;
            List<KeyValuePair<string, PayloadFile>> staged = new List<KeyValuePair<string, PayloadFile>>();
            try
            {
                foreach (PayloadFile f in files)
                {
                    if (Cancel) return RollBack(result, dir, stage, created, "cancelled while writing");
                    Progress(done, total, f.Path);
                    // A damaged file aborts staging through the DamagedException handler, before
                    // anything reaches the folder.
                    byte[] bytes = payload.Read(f);               // throws DamagedException on a mismatch
                    // Payload paths use '/' and are turned into this system's separators below the
                    // stage.
                    string at = Path.Combine(stage, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(at));
                    using (FileStream wrote = new FileStream(at, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                        wrote.Write(bytes, 0, bytes.Length);
                    // Only files written whole are listed, and the commit moves only what this
                    // list names.
                    staged.Add(new KeyValuePair<string, PayloadFile>(f.Path, f));
                    done += f.Raw;
                    Log.Line(string.Format(CultureInfo.InvariantCulture, "staged {0} ({1:N0} bytes)", f.Path, f.Raw));
                }
                payload.Forget();
                Progress(done, total, "");

                // Files this Setup makes itself. Uninstall.exe is a copy of this
                // file cut at the marker, so it is the same program.
                List<PayloadFile> made = new List<PayloadFile>();
                string uninstall = Path.Combine(stage, "Uninstall.exe");
                CopyStub(uninstall);
                // Hashed after the copy so that the manifest describes Uninstall.exe as it is on
                // disk.
                made.Add(new PayloadFile { Path = "Uninstall.exe", Part = "setup-made", Raw = new FileInfo(uninstall).Length, Sha256 = Util.Sha256File(uninstall) });

                if (FailAfterStage != null) throw new IOException(FailAfterStage);
                if (Cancel) return RollBack(result, dir, stage, created, "cancelled before the commit");

                // The commit: each staged file is moved over its place in the folder.
                Progress(total, total, "");
                // Staged payload files move first, in the commit order, and the files Setup made
                // follow them.
                foreach (KeyValuePair<string, PayloadFile> item in staged.Concat(made.Select(m => new KeyValuePair<string, PayloadFile>(m.Path, m))))
                {
                    string src = Path.Combine(stage, item.Key.Replace('/', Path.DirectorySeparatorChar));
                    string target = Path.Combine(dir, item.Key.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // A failed move returns WriteFailed directly instead of going through
                    // RollBack. Files moved before it stay in the folder, and the folder is kept
                    // even when this run made it.
                    if (!MoveFileEx(src, target, MoveFlags))
                    {
                        string reason = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                        Log.Error("could not write " + target + ": " + reason);
                        result.Code = Exit.WriteFailed; result.Message = "Could not write " + Path.GetFileName(target) + ".";
                        TryDelete(stage);
                        return result;
                    }
                }
                committed = true;
                Log.Line("committed " + (staged.Count + made.Count) + " files");

                // The manifest, written after the files it lists.
                InstallRecord record = new InstallRecord
                {
                    Version = payload.Version,
                    Installed = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Disc = options.Disc ?? "",
                    Test = Env.IsTest,
                    HdLoading = options.HdLoading,
                    UninstallKey = Env.UninstallKeyName,
                    SettingsKey = Env.SettingsKey
                };
                // New records are built so the manifest entries are separate objects from the
                // payload's.
                record.Files.AddRange(staged.Select(p => new PayloadFile { Path = p.Value.Path, Part = p.Value.Part, Raw = p.Value.Raw, Sha256 = p.Value.Sha256 }));
                record.Files.AddRange(made);
                // Files from an earlier installation that this one does not
                // ship: taken away, or left exactly as they are.
                HashSet<string> carried = new HashSet<string>(record.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                if (old != null)
                    foreach (PayloadFile f in old.Files)
                    {
                        // The settings shortcut in the folder is skipped here because it is made
                        // again below and listed then with its new size and hash.
                        if (carried.Contains(f.Path) || f.Path.Equals("Chili Con Carnage settings.lnk", StringComparison.OrdinalIgnoreCase)) continue;
                        if (f.Part == "hd_loading" && !options.HdLoading)
                        {
                            // HD loading files of the earlier installation stay
                            // where they are and stay listed while they exist.
                            string stray = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                            // A file that no longer exists drops out of the record.
                            if (File.Exists(stray)) { record.Files.Add(f); carried.Add(f.Path); }
                            continue;
                        }
                        string path = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                        // A file that cannot be removed is logged and left behind; the install
                        // still succeeds.
                        try { if (File.Exists(path)) { File.Delete(path); Log.Line("removed " + f.Path + " (not in this version)"); } }
                        catch (Exception e) { Log.Line("could not remove " + f.Path + ": " + e.Message); }
                    }
                // By now the stage holds only empty folders, since every file has been moved out.
                TryDelete(stage);

                string iniPath = Path.Combine(dir, "ChiliNative.ini");
                // Relative to the folder when the image lies inside it, so the ini still works if
                // the folder moves.
                string disc = string.IsNullOrEmpty(options.Disc) ? null : IniEdit.DiscValue(options.Disc, dir);
                // A new ChiliNative.ini comes from the template with the picked
                // disc; an existing one is given the disc only when it names none.
                PayloadFile iniTemplate = payload.Files.FirstOrDefault(f => f.Path == "template/ChiliNative.ini");
                if (!File.Exists(iniPath))
                {
                    string text = iniTemplate != null ? Encoding.UTF8.GetString(payload.Read(iniTemplate)) : "";
                    // The byte-order mark is dropped so that a [Disc] header at the very start can
                    // match the line anchor in SetDiscPath, and so the file is written without
                    // one.
                    if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
                    if (disc != null) text = IniEdit.SetDiscPath(text, disc);
                    File.WriteAllText(iniPath, text, new UTF8Encoding(false));
                    Log.Line("wrote ChiliNative.ini" + (disc != null ? " with [Disc] Path=" + disc : ""));
                }
                else
                {
                    string text = File.ReadAllText(iniPath);
                    // An existing ini is rewritten only when a disc was picked and LiveDiscPath
                    // does not find a path already in the text. Otherwise the player's file is
                    // left byte for byte.
                    if (disc != null && !Packer.LiveDiscPath(text))
                    {
                        File.WriteAllText(iniPath, IniEdit.SetDiscPath(text, disc), new UTF8Encoding(false));
                        Log.Line("ChiliNative.ini kept; it named no disc, [Disc] Path=" + disc + " added");
                    }
                    else Log.Line("ChiliNative.ini kept as it is");
                }
                string launcherPath = Path.Combine(dir, "launcher.ini");
                PayloadFile launcherTemplate = payload.Files.FirstOrDefault(f => f.Path == "template/launcher.ini");
                // launcher.ini is copied unchanged from the template, and only when the folder has
                // none.
                if (!File.Exists(launcherPath) && launcherTemplate != null)
                {
                    File.WriteAllBytes(launcherPath, payload.Read(launcherTemplate));
                    Log.Line("wrote launcher.ini");
                }
                else Log.Line("launcher.ini kept as it is");
                payload.Forget();

                string launcherExe = Path.Combine(dir, "ChiliConCarnageLauncher.exe");
                List<KeyValuePair<string, string>> links = new List<KeyValuePair<string, string>>();
                // The settings shortcut in the folder is always made; the Start menu and desktop
                // ones follow the options.
                links.Add(new KeyValuePair<string, string>(Path.Combine(dir, "Chili Con Carnage settings.lnk"), "--settings"));
                if (options.StartMenu)
                {
                    links.Add(new KeyValuePair<string, string>(Path.Combine(Env.StartMenuFolder, "Chili Con Carnage.lnk"), ""));
                    links.Add(new KeyValuePair<string, string>(Path.Combine(Env.StartMenuFolder, "Chili Con Carnage settings.lnk"), "--settings"));
                }
                if (options.Desktop) links.Add(new KeyValuePair<string, string>(Path.Combine(Env.Desktop, "Chili Con Carnage.lnk"), ""));
                bool shortcutIssue = false;
                foreach (KeyValuePair<string, string> link in links)
                {
                    try
                    {
                        Shortcut.Create(link.Key, launcherExe, link.Value, dir, launcherExe,
                            link.Value.Length > 0 ? "Chili Con Carnage: settings" : "Chili Con Carnage");
                        Log.Line("shortcut " + link.Key);
                        // A shortcut inside the folder becomes a setup-made file entry with its
                        // path relative to the folder, so uninstall removes it like any other
                        // file. A shortcut outside goes to Shortcuts.
                        if (Util.SameOrInside(link.Key, dir))
                            record.Files.Add(new PayloadFile { Path = link.Key.Substring(dir.Length + 1).Replace('\\', '/'), Part = "setup-made", Raw = new FileInfo(link.Key).Length, Sha256 = Util.Sha256File(link.Key) });
                        else record.Shortcuts.Add(link.Key);
                    }
                    catch (Exception e)
                    {
                        shortcutIssue = true;
                        Log.Error("shortcut " + link.Key + ": " + e.Message);
                    }
                }
                // A failed shortcut is logged and becomes a warning. The install still ends as
                // done.
                if (shortcutIssue) result.Warnings.Add("Could not write the shortcut.");

                // Shortcuts of the earlier installation that this one does not
                // make again are removed, and their folder too when Setup named
                // it and it is now empty.
                if (old != null)
                    foreach (string item in old.Shortcuts)
                    {
                        // A shortcut this run made again is kept. Any other one is deleted, and a
                        // failure to delete is ignored.
                        if (record.Shortcuts.Contains(item, StringComparer.OrdinalIgnoreCase)) continue;
                        try { if (File.Exists(item)) { File.Delete(item); Log.Line("removed the earlier shortcut " + item); } }
                        catch { }
                        RemoveShortcutFolder(Path.GetDirectoryName(item));
                    }

                // Saved only now, so it lists the shortcuts and setup-made files made above.
                record.Save(dir);
                Log.Line("wrote install.manifest (" + record.Files.Count + " files)");

                // A registry failure becomes a warning, not a failed install.
                try { Register(dir, record); }
                catch (Exception e) { Log.Error("the Apps entry: " + e.Message); result.Warnings.Add("Could not register the program."); }

                Remembered.Set("LastFolder", dir);
                if (!string.IsNullOrEmpty(options.Disc)) Remembered.Set("LastIso", Util.Full(options.Disc) ?? options.Disc);
                Log.Line(string.Format(CultureInfo.InvariantCulture, "installed in {0:0.0} s", clock.Elapsed.TotalSeconds));

                result.Code = Exit.Done;
                // Copied last so the log in the folder includes the whole run.
                CopyLog(dir);
                return result;
            }
            catch (DamagedException e)
            {
                Log.Error("the installer's data is damaged: " + e.Message);
                // RollBack sets Cancelled. Damaged is set over it here so the caller can tell the
                // two apart.
                RollBack(result, dir, stage, created, "damaged");
                result.Code = Exit.Damaged; result.Message = "The installer's data is damaged. Download it again.";
                return result;
            }
            catch (IOException e) when (IsDiskFull(e))
            {
                Log.Error("disk full: " + e.Message);
                RollBack(result, dir, stage, created, "disk full");
                // The drive root without its trailing backslash names the drive in the message, as
                // in C:.
                result.Code = Exit.NoSpace; result.Message = "Not enough free space on " + Path.GetPathRoot(dir).TrimEnd('\\') + ".";
                return result;
            }
            catch (Exception e)
            {
                Log.Error(e.GetType().Name + ": " + e.Message);
                RollBack(result, dir, stage, created, "failed");
                // Only IOException and UnauthorizedAccessException count as a folder that cannot
                // be written; every other exception is reported as Other.
                result.Code = e is UnauthorizedAccessException || e is IOException ? Exit.WriteFailed : Exit.Other;
                result.Message = (e is UnauthorizedAccessException || e is IOException) ? "This folder cannot be written." : "The installation failed.";
                return result;
            }
        }

        static bool IsDiskFull(IOException e)
        {
            // The low 16 bits of the HRESULT hold the Win32 error; 112 and 39 are the Windows
            // disk-full codes.
            int code = Marshal.GetHRForException(e) & 0xFFFF;
            return code == 112 || code == 39;
        }

        /// <summary>
        /// Shared by cancellation and the exception handlers. The stage is always removed, and what
        /// happens to the folder depends on whether the commit finished.
        /// </summary>
        InstallResult RollBack(InstallResult result, string dir, string stage, bool created, string why)
        {
            TryDelete(stage);
            // After the commit the files are in the folder and the earlier
            // installation is gone: they stay, and the failure is reported.
            if (committed)
            {
                Log.Line("failed after the commit (" + why + "): the stage was removed; the files written stay in the folder");
                // The result code is left for the caller to set here, because a run that stops
                // after the commit is not reported as cancelled.
                return result;
            }
            // The files reach the folder only at the commit, so before it an
            // existing folder is untouched and the earlier installation stands.
            // A folder this Setup made is removed.
            if (created) TryDelete(dir);
            Log.Line("rolled back (" + why + "): the stage was removed" + (created ? ", and the folder Setup had made" : "; the earlier installation is as it was"));
            result.Code = Exit.Cancelled; result.Message = "Nothing was installed.";
            return result;
        }

        static void TryDelete(string dir)
        {
            // Used where failing to clean up must not hide the real outcome: errors are only
            // logged.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception e) { Log.Line("could not remove " + dir + ": " + e.Message); }
        }

        // A shortcuts folder Setup itself named ("Chili Con Carnage PC") left
        // empty by a removal. Anything else is never touched.
        public static void RemoveShortcutFolder(string dir)
        {
            // Only a folder whose last name equals Env.FolderName, ignoring case, is considered. A
            // trailing backslash is trimmed first so GetFileName still sees that name.
            if (string.IsNullOrEmpty(dir) || !string.Equals(Path.GetFileName(dir.TrimEnd('\\')), Env.FolderName, StringComparison.OrdinalIgnoreCase))
                return;
            RemoveIfEmpty(dir);
        }

        public static void RemoveIfEmpty(string dir)
        {
            // The delete is not recursive and runs only when nothing is left in the folder; any
            // error is ignored.
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch { }
        }

        /// <summary>
        /// Copies the first StubLength bytes of the running executable, which is Setup's program
        /// without the payload after it.
        /// </summary>
        static void CopyStub(string target)
        {
            string self = Env.SelfPath;
            long length = Payload.StubLength(self);
            using (FileStream from = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream to = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[1048576];
                long left = length;
                while (left > 0)
                {
                    // Reads at most 1 MiB at a time and never past the stub length. The loop stops
                    // early if the file ends first.
                    int n = from.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) break;
                    to.Write(buf, 0, n);
                    left -= n;
                }
            }
        }

        // The Apps entry, under HKCU like a per-user installer. The uninstall
        // command is the copy beside the game, and a quiet command line too.
        void Register(string dir, InstallRecord record)
        {
            // The product version stamped in the installed game executable is preferred. The
            // payload's version is used when that version is missing or cannot be read.
            string version = payload.Version;
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(dir, "ChiliConCarnage.exe"));
                if (!string.IsNullOrEmpty(info.ProductVersion)) version = info.ProductVersion;
            }
            catch { }
            long total = 0;
            foreach (PayloadFile f in record.Files) total += f.Raw;
            // CreateSubKey opens the key when it already exists, so an update overwrites the same
            // entry.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Env.UninstallKeyRoot + Env.UninstallKeyName))
            {
                key.SetValue("DisplayName", Env.IsTest ? "Chili Con Carnage PC (test)" : "Chili Con Carnage PC");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", string.IsNullOrEmpty(payload.Publisher) ? "Chili Con Carnage PC project" : payload.Publisher);
                key.SetValue("InstallLocation", dir);
                key.SetValue("DisplayIcon", Path.Combine(dir, "ChiliConCarnageLauncher.exe") + ",0");
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, "Uninstall.exe") + "\"");
                key.SetValue("QuietUninstallString", "\"" + Path.Combine(dir, "Uninstall.exe") + "\" --silent");
                // Stored in KiB and capped at int.MaxValue for the DWORD. For example, files
                // totalling 3 GiB give 3,145,728.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, total / 1024), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                // These tell Windows to offer no modify or repair for this entry, only uninstall.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            Log.Line(@"Apps entry HKCU\" + Env.UninstallKeyRoot + Env.UninstallKeyName);
        }

        /// <summary>
        /// Failures are only logged, so copying the log can never change the outcome of a run.
        /// </summary>
        public static void CopyLog(string dir)
        {
            try
            {
                string logs = Path.Combine(dir, "logs");
                Directory.CreateDirectory(logs);
                // Replaces any setup.log from an earlier run with this run's text.
                File.WriteAllText(Path.Combine(logs, "setup.log"), Log.ThisRun, new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Line("could not copy the log: " + e.Message); }
        }

        const int MoveFlags = 3;      // MOVEFILE_REPLACE_EXISTING | MOVEFILE_COPY_ALLOWED
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string from, string to, int flags);
    }

    // The outcome of an install: the exit code, the sentence shown for it, the
    // folder, whether an earlier installation was updated, and what went wrong
    // without failing it.
    public sealed class InstallResult
    {
        /// <summary>
        /// One of the Exit values; Done on success.
        /// </summary>
        public int Code;
        public string Message = "";
        public string Dir;
        public bool Update;
        /// <summary>
        /// Problems such as a missing shortcut or Apps entry that did not stop the install.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
    }

    // The outcome of an uninstall.
    public sealed class UninstallResult
    {
        public int Code;
        public string Message = "";
        public readonly List<string> Kept = new List<string>();
    }
}
