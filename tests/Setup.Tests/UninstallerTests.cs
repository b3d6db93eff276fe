/*
 * Tests for the uninstaller, run against a made-up installation inside the test home. A manifest
 * saved through InstallRecord lists Setup's files and shortcut, and the registry entry and
 * remembered folder are set as an install would leave them. Run is then checked for what it
 * deletes, what it reports as kept and when it refuses. The player's files stay unless the second
 * argument is true, disc images stay either way, and a folder without a manifest is left untouched
 * with a message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ChiliSetup
{
    public class UninstallerTests : InHome
    {
        // A made-up installed folder: two of Setup's files, one in a folder of
        // the pack, a shortcut in the Start menu and the Apps entry; beside them
        // the player's save, mod, settings and disc image.
        string Installed()
        {
            string dir = Path.Combine(Root, "Game");
            Write(Path.Combine(dir, "ChiliConCarnage.exe"), "game");
            Write(Path.Combine(dir, "mods", "hd_loading", "textures", "0000000000000001.png"), "pack");
            Write(Path.Combine(dir, "mods", "mine", "a.png"), "the player's mod");
            Write(Path.Combine(dir, "saves", "PSP", "save.bin"), "a save");
            Write(Path.Combine(dir, "ChiliNative.ini"), "[Disc]\nPath=discs/game.iso\n");
            Write(Path.Combine(dir, "discs", "game.iso"), "a disc");
            string link = Path.Combine(Env.StartMenuFolder, "Chili Con Carnage.lnk");
            Write(link, "a shortcut");
            // Only the exe, the one pack texture and the shortcut go into the manifest; the other
            // files are the ones Run must tell apart from Setup's.
            InstallRecord r = new InstallRecord { UninstallKey = Env.UninstallKeyName, SettingsKey = Env.SettingsKey };
            r.Files.Add(new PayloadFile { Path = "ChiliConCarnage.exe" });
            r.Files.Add(new PayloadFile { Path = "mods/hd_loading/textures/0000000000000001.png" });
            r.Shortcuts.Add(link);
            r.Save(dir);
            // The Apps entry and LastFolder are set here so the tests can check that Run clears
            // them.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Env.UninstallKeyRoot + Env.UninstallKeyName)) k.SetValue("DisplayName", "test");
            Remembered.Set("LastFolder", dir);
            return dir;
        }

        static string[] Left(string dir)
        {
            // Paths are made relative with forward slashes and sorted ordinally, so
            // "ChiliNative.ini" comes before lowercase names and a folder comes just before its
            // contents, as in the expected arrays.
            return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
                .Select(x => x.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(x => x, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void Takes_what_setup_put_there_and_keeps_the_players_files()
        {
            string dir = Installed();
            List<int> steps = new List<int>();
            // The callback records only the final step, so the check shows it arrives once, with n
            // equal to total.
            UninstallResult r = Uninstaller.Run(dir, false, (n, total) => { if (n == total) steps.Add(n); });
            Assert.Equal(0, r.Code);
            // The emptied mods/hd_loading folders go with the texture, while mods itself stays for
            // the player's own mod.
            Assert.Equal(new[] { "ChiliNative.ini", "discs", "discs/game.iso", "mods", "mods/mine", "mods/mine/a.png", "saves", "saves/PSP", "saves/PSP/save.bin" }, Left(dir));
            // Kept names the top-level entries left behind.
            Assert.Equal(new[] { "ChiliNative.ini", "discs", "mods", "saves" }, r.Kept);
            Assert.Equal(new[] { 4 }, steps);
            // The game's Start menu folder is removed once its shortcut is gone, but the Programs
            // folder above it stays.
            Assert.False(Directory.Exists(Env.StartMenuFolder));
            Assert.True(Directory.Exists(Env.StartMenuPrograms));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Env.UninstallKeyRoot + Env.UninstallKeyName));
            Assert.Null(Remembered.GetText("LastFolder"));
        }

        [Fact]
        public void With_the_saves_everything_but_disc_images_goes()
        {
            string dir = Installed();
            UninstallResult r = Uninstaller.Run(dir, true, null);
            Assert.Equal(0, r.Code);
            // With true, the settings file, mods and saves go too, and only the disc folder and
            // its image remain.
            Assert.Equal(new[] { "discs", "discs/game.iso" }, Left(dir));
        }

        [Fact]
        public void A_folder_without_a_manifest_is_no_installation()
        {
            string dir = Path.Combine(Root, "Game");
            Write(Path.Combine(dir, "ChiliConCarnage.exe"), "game");
            UninstallResult r = Uninstaller.Run(dir, true, null);
            Assert.NotEqual(0, r.Code);
            Assert.Equal("There is no installation here.", r.Message);
            // Nothing is deleted when the manifest is missing.
            Assert.True(File.Exists(Path.Combine(dir, "ChiliConCarnage.exe")));
        }
    }
}
