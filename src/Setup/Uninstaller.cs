/*
 * Removes an installation by the file list recorded in its install.manifest. Run loads that
 * record, builds the paths to delete (with removeSaves, every other file but disc images too),
 * deletes them while pruning emptied folders up to the game's folder, then removes the recorded
 * shortcuts, the two registry keys and the folder itself when empty. Progress is reported after
 * each file and shortcut, and what stays is named in the result. A failed delete does not stop the
 * run. Run skips the running executable; RemoveSelfLater deletes it after the process ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ChiliSetup
{
    // Takes away what install.manifest says Setup put there: its files, the
    // manifest, its shortcuts outside the folder, the Apps entry and the
    // remembered choices, and the folders that leaves empty. The player's own
    // files stay (saves, settings, logs, art, mods), unless the saves are to go
    // too; disc images stay always.
    public static class Uninstaller
    {
        public static UninstallResult Run(string dir, bool removeSaves, Action<int, int> progress)
        {
            UninstallResult r = new UninstallResult();
            // A null or empty dir counts as no installation, the same as when Load returns null.
            InstallRecord record = string.IsNullOrEmpty(dir) ? null : InstallRecord.Load(dir);
            if (record == null)
            {
                r.Code = Exit.FolderRefused;
                r.Message = "There is no installation here.";
                Log.Error("uninstall " + dir + ": no install.manifest");
                return r;
            }
            Log.Line("uninstall " + dir + ", version " + record.Version + (removeSaves ? ", the saves too" : ""));

            // The running Uninstall.exe cannot delete itself on Windows:
            // RemoveSelfLater takes it once this process has ended.
            string self = Util.Full(Env.SelfPath);
            // Manifest paths use '/'; they are turned into this system's separator and joined to
            // dir.
            List<string> files = record.Files.Select(f => Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar))).ToList();
            files.Add(Path.Combine(dir, "install.manifest"));
            // With removeSaves every other file under dir is added except .iso and .cso images;
            // the case-insensitive Contains keeps a recorded file from being listed twice.
            // Example: saves/PSP/save.bin is added, my copy.iso is not.
            if (removeSaves)
                files.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => !IsDiscImage(f) && !files.Contains(f, StringComparer.OrdinalIgnoreCase)));
            // Progress ends at total/total: seven files and two shortcuts give nine steps.
            int total = files.Count + record.Shortcuts.Count, done = 0;

            foreach (string file in files)
            {
                // The running Uninstall.exe is matched by full path, ignoring case, and not
                // deleted; its folder is still pruned and its step still counted.
                if (!string.Equals(Util.Full(file), self, StringComparison.OrdinalIgnoreCase)) Delete(file, r);
                RemoveEmptyUpTo(Path.GetDirectoryName(file), dir);
                if (progress != null) progress(++done, total);
            }
            foreach (string link in record.Shortcuts)
            {
                Delete(link, r);
                Installer.RemoveShortcutFolder(Path.GetDirectoryName(link));
                if (progress != null) progress(++done, total);
            }
            // Longest paths first, so a child folder is removed before its parent is checked for
            // emptiness.
            if (removeSaves)
                foreach (string folder in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    Installer.RemoveIfEmpty(folder);

            // Registry failures are only logged; they do not change the result's code.
            try
            {
                // An empty key name in the record means there is no key to remove; false lets a
                // key that is already gone pass.
                if (record.UninstallKey.Length > 0) Registry.CurrentUser.DeleteSubKeyTree(Env.UninstallKeyRoot + record.UninstallKey, false);
                if (record.SettingsKey.Length > 0) Registry.CurrentUser.DeleteSubKeyTree(record.SettingsKey, false);
            }
            catch (Exception e) { Log.Line("the Apps entry or the remembered choices: " + e.Message); }

            Installer.RemoveIfEmpty(dir);
            // What remains (player files, disc images) is listed by name in Kept, sorted ignoring
            // case, leaving out the running executable.
            if (Directory.Exists(dir))
                r.Kept.AddRange(Directory.EnumerateFileSystemEntries(dir)
                    .Where(e => !string.Equals(Util.Full(e), self, StringComparison.OrdinalIgnoreCase))
                    .Select(e => Path.GetFileName(e)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            Log.Line("uninstalled" + (r.Code != 0 ? " in part" : "") + (r.Kept.Count > 0 ? "; kept " + string.Join(", ", r.Kept) : ""));
            return r;
        }

        // Once this process has ended: Uninstall.exe, then the folder when
        // nothing else is left in it.
        public static void RemoveSelfLater(string dir)
        {
            string exe = Path.Combine(dir, "Uninstall.exe");
            // On Unix a running program's file can be deleted at once, so no helper process is
            // needed.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Here a running program's file can go at once.
                try { File.Delete(exe); } catch { }
                Installer.RemoveIfEmpty(dir);
                return;
            }
            // The helper waits for this process id to exit, deletes Uninstall.exe, then removes
            // dir only when Get-ChildItem with -Force finds nothing, hidden entries included.
            // Quotes in paths are doubled, the escape in a PowerShell single-quoted string.
            string script = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; " +
                "Remove-Item -LiteralPath '" + exe.Replace("'", "''") + "' -Force -ErrorAction SilentlyContinue; " +
                "if (-not (Get-ChildItem -LiteralPath '" + dir.Replace("'", "''") + "' -Force)) { Remove-Item -LiteralPath '" + dir.Replace("'", "''") + "' }";
            try
            {
                // The temp folder is the helper's working directory, so it does not sit inside the
                // folder it removes.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
            }
            catch (Exception e) { Log.Line("Uninstall.exe stays: " + e.Message); }
        }

        static bool IsDiscImage(string file)
        {
            // Lowercased so .ISO and .Cso count too.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            return ext == ".iso" || ext == ".cso";
        }

        static void Delete(string file, UninstallResult r)
        {
            try
            {
                // A missing file is not an error; clearing the attributes first lets a read-only
                // file be deleted.
                if (!File.Exists(file)) return;
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception e)
            {
                Log.Error("could not remove " + file + ": " + e.Message);
                // Only the first failure sets Code and Message; later ones are only logged.
                if (r.Code == 0) { r.Code = Exit.WriteFailed; r.Message = "Could not remove " + Path.GetFileName(file) + "."; }
            }
        }

        // The folder a removed file was in, and the ones above it inside the
        // game's folder, while they are empty.
        static void RemoveEmptyUpTo(string folder, string dir)
        {
            string top = Util.Full(dir);
            // Walks up from the file's folder, stopping before dir itself and at the first folder
            // that still exists. Example: removing dir/docs/README.txt tries dir/docs, then the
            // next step would be dir, which is not longer than top, so the loop ends.
            for (string d = Util.Full(folder); d != null && d.Length > top.Length && Util.SameOrInside(d, top); d = Path.GetDirectoryName(d))
            {
                Installer.RemoveIfEmpty(d);
                if (Directory.Exists(d)) return;
            }
        }
    }
}
