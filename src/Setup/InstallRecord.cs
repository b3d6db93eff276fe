/*
 * Reads and writes install.manifest, the JSON record of an installation kept in the game folder.
 * Load parses it into the fields and lists, drops file paths that are empty, contain '..' or are
 * rooted, and returns null for a missing or unreadable file. Save writes all of it back and
 * replaces the file. Installer loads the earlier record before staging and saves a new one only
 * after every file and shortcut it lists has been made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ChiliSetup
{
    // install.manifest in the game folder: what Setup installed, the files it
    // wrote and the shortcuts it made outside the folder.
    public sealed class InstallRecord
    {
        public string Version = "";
        /// <summary>
        /// Set by Installer as local time in the form yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public string Installed = "";
        public string Disc = "";
        public bool Test;
        public bool HdLoading;
        public string UninstallKey = "";
        public string SettingsKey = "";
        /// <summary>
        /// Every file this installation owns, as a path relative to the folder with its part, byte
        /// size and SHA-256. Files Setup makes itself carry the part setup-made.
        /// </summary>
        public readonly List<PayloadFile> Files = new List<PayloadFile>();
        /// <summary>
        /// Absolute paths of the shortcuts made outside the game folder. A shortcut inside the
        /// folder is listed in Files instead.
        /// </summary>
        public readonly List<string> Shortcuts = new List<string>();

        // The record of an earlier installation in the folder, or null when
        // there is none or it cannot be read.
        public static InstallRecord Load(string dir)
        {
            string path = Path.Combine(dir, "install.manifest");
            // No manifest means no earlier installation, so this returns null rather than an empty
            // record.
            if (!File.Exists(path)) return null;
            try
            {
                object o = Json.Read(File.ReadAllText(path, System.Text.Encoding.UTF8));
                InstallRecord r = new InstallRecord
                {
                    Version = Json.S(o, "version", ""),
                    Installed = Json.S(o, "installed", ""),
                    Disc = Json.S(o, "disc", ""),
                    UninstallKey = Json.S(o, "uninstallKey", ""),
                    SettingsKey = Json.S(o, "settingsKey", ""),
                    Test = Json.B(o, "test", false),
                    HdLoading = Json.B(o, "hdLoading", false)
                };
                // A missing files or shortcuts array reads as empty, and a missing size reads as
                // 0.
                foreach (object item in Json.Arr(o, "files") ?? new List<object>())
                    r.Files.Add(new PayloadFile
                    {
                        Path = Json.S(item, "path", ""),
                        Part = Json.S(item, "part", ""),
                        Raw = Json.L(item, "size", 0),
                        Sha256 = Json.S(item, "sha256", "")
                    });
                // Entries that are not strings are skipped.
                foreach (object item in Json.Arr(o, "shortcuts") ?? new List<object>())
                    if (item is string) r.Shortcuts.Add((string)item);
                // A path that could leave the folder is not one Setup wrote.
                r.Files.RemoveAll(f => f.Path.Length == 0 || f.Path.Contains("..") || Path.IsPathRooted(f.Path));
                return r;
            }
            catch (Exception e)
            {
                // Any read or parse failure is logged and treated like a missing manifest.
                Log.Line("install.manifest cannot be read: " + e.Message);
                return null;
            }
        }

        public void Save(string dir)
        {
            // The kept list is written only for someone reading the file; Load never reads it
            // back.
            var o = new Dictionary<string, object>
            {
                { "product", "Chili Con Carnage PC" },
                { "version", Version },
                { "installed", Installed },
                { "disc", Disc },
                { "hdLoading", HdLoading },
                { "test", Test },
                { "uninstallKey", UninstallKey },
                { "settingsKey", SettingsKey },
                { "shortcuts", Shortcuts.Cast<object>().ToList() },
                { "kept", new List<object> { "saves", "ChiliNative.ini", "launcher.ini", "logs", "art", "textures", "texture_dump", "mods (the player's own)" } },
                { "files", Files.Select(f => (object)new Dictionary<string, object>
                    { { "path", f.Path }, { "part", f.Part }, { "size", f.Raw }, { "sha256", f.Sha256 } }).ToList() }
            };
            // Written as UTF-8 without a byte-order mark, over any earlier manifest.
            File.WriteAllText(Path.Combine(dir, "install.manifest"), Json.Write(o), new System.Text.UTF8Encoding(false));
        }
    }
}
