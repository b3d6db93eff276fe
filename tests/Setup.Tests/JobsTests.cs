/*
 * Runs the setup program as a separate process through Start for each command-line job (pack,
 * list, silent install, self test, uninstall) and checks exit codes, printed output and the files
 * left on disk. The install cases call Installer in-process with the made-up disc, which the disc
 * check would refuse. Each test works in InHome's fresh temporary home, building a staging folder
 * or a packed setup as it needs. The helper Install fixes the game folder under Root and fails the
 * test on any nonzero code, so later steps can rely on a finished install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ChiliSetup
{
    // The program's jobs, each started as a user starts it, and the install
    // behind the disc check as Tests.Installs runs it.
    public class JobsTests : InHome
    {
        [Fact]
        public void Pack_writes_a_setup_that_carries_the_staging_folder()
        {
            string output, exe = Path.Combine(Root, "out", "ChiliSetup.exe");
            // --version sets the version stored in the payload; the settings templates come back
            // under template/, though Stage wrote them at the top.
            Assert.Equal(0, Start(SetupExe, out output, "--pack", "--package", Stage(), "--out", exe, "--version", "1.2.3"));
            Payload p = Payload.Open(exe);
            Assert.Equal("1.2.3", p.Version);
            // Sorted ordinally, since the payload's order is not what is checked; payload paths
            // use '/', e.g. docs/README.txt.
            Assert.Equal(new[] { "ChiliConCarnage.exe", "ChiliConCarnageLauncher.exe", "avcodec-61.dll", "docs/README.txt", "template/ChiliNative.ini", "template/launcher.ini" },
                p.Files.Select(f => f.Path).OrderBy(x => x, System.StringComparer.Ordinal));
            // Reads one file's bytes back, so the contents are checked and not only the names.
            Assert.Equal(new string('g', 20000), System.Text.Encoding.ASCII.GetString(p.Read(p.Files.First(f => f.Path == "ChiliConCarnage.exe"))));
        }

        [Fact]
        public void Pack_refuses_a_staging_folder_with_a_players_save()
        {
            string output, stage = Stage();
            Write(Path.Combine(stage, "saves", "PSP", "save.bin"), "a save");
            // A file under saves/ makes pack exit with 2 and name the path; the next lines check
            // that no setup is written at all.
            Assert.Equal(2, Start(SetupExe, out output, "--pack", "--package", stage, "--out", Path.Combine(Root, "x.exe")));
            Assert.Contains("REFUSED: A player's folder is in the staging folder: saves/PSP/save.bin", output);
            Assert.False(File.Exists(Path.Combine(Root, "x.exe")));
        }

        [Fact]
        public void List_names_every_file_of_the_payload()
        {
            string output;
            Assert.Equal(0, Start(Packed(), out output, "--list"));
            Assert.Contains("program 20000 ChiliConCarnage.exe", output);
            // 36 is the byte length of the launcher.ini text written by Stage: 11 for the section
            // line, 25 for the Game line.
            Assert.Contains("template 36 template/launcher.ini", output);
            // The bare setup, with nothing packed behind it, exits with 6 and prints only "no
            // payload".
            Assert.Equal(6, Start(SetupExe, out output, "--list"));
            Assert.Equal("no payload", output.Trim());
        }

        [Fact]
        public void Silent_install_refuses_a_disc_that_is_not_the_game()
        {
            string output, dir = Path.Combine(Root, "Game");
            // Exit 3 and no game folder; the reason appears only in the setup log under the --home
            // folder.
            Assert.Equal(3, Start(Packed(), out output, "--silent", "--iso", MadeUpDisc(), "--dir", dir, "--home", Env.Home));
            Assert.False(Directory.Exists(dir));
            Assert.Contains("OtherProgram (This copy of the game is modified", File.ReadAllText(Path.Combine(Env.Home, "ChiliConCarnagePC-Setup.log")));
        }

        [Fact]
        public void An_unknown_argument_is_refused()
        {
            string output;
            // An unknown argument exits with 2 and one line naming it.
            Assert.Equal(2, Start(SetupExe, out output, "--bogus"));
            Assert.Equal("Setup: unknown argument --bogus", output.Trim());
        }

        [Fact]
        public void Test_job_passes_all_but_what_needs_windows()
        {
            string output;
            int code = Start(SetupExe, out output, "--test");
            string[] failed = output.Split('\n').Where(l => l.StartsWith("FAIL ")).ToArray();
            // The self test may fail only on the cases that need Windows: the relative disc path
            // and an exception naming PresentationCore. Any other FAIL line fails this test, with
            // the whole output as the message.
            Assert.True(code == 0 || failed.All(l => l.StartsWith("FAIL a disc inside the game's folder is written relative")
                || (l.StartsWith("FAIL no exception") && l.Contains("PresentationCore"))), output);
            // The remove-saves case must pass on every system.
            Assert.Contains("PASS uninstall with saves: everything but a disc image goes", output);
        }

        // ---- installs, behind the disc check --------------------------------

        string Install(string setup, InstallOptions options = null)
        {
            options = options ?? new InstallOptions();
            // Dir and Disc are set here even when the caller's options already had them.
            options.Dir = Path.Combine(Root, "Game");
            options.Disc = MadeUpDisc();
            InstallResult r = new Installer(Payload.Open(setup), options).Run();
            Assert.True(r.Code == 0, r.Code + " " + r.Message);
            return options.Dir;
        }

        [Fact]
        public void Install_writes_the_game_its_settings_shortcuts_and_uninstaller()
        {
            string dir = Install(Packed());
            Assert.Equal(new string('l', 5000), File.ReadAllText(Path.Combine(dir, "ChiliConCarnageLauncher.exe")));
            // The installed ChiliNative.ini names the disc by its full path.
            Assert.Contains("Path=" + Path.Combine(Root, "game.iso"), File.ReadAllText(Path.Combine(dir, "ChiliNative.ini")));
            // Uninstall.exe carries no payload: Payload.Open on it returns null.
            Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")) && Payload.Open(Path.Combine(dir, "Uninstall.exe")) == null);
            Assert.True(File.Exists(Path.Combine(Env.StartMenuFolder, "Chili Con Carnage.lnk")) && File.Exists(Path.Combine(Env.Desktop, "Chili Con Carnage.lnk")));
            // Six entries, as many as the files the pack test finds in the payload.
            Assert.Equal(6, InstallRecord.Load(dir).Files.Count);
        }

        [Fact]
        public void Update_keeps_the_players_files_and_settings()
        {
            string setup = Packed(), dir = Install(setup);
            Write(Path.Combine(dir, "saves", "PSP", "save.bin"), "a save");
            File.WriteAllText(Path.Combine(dir, "ChiliNative.ini"), "[Disc]\nPath=mine.iso\n");
            // A second run into the same folder reports Update; the save and the edited settings
            // stay as the player left them, and Desktop false means no desktop shortcut is left.
            InstallResult r = new Installer(Payload.Open(setup), new InstallOptions { Dir = dir, Disc = MadeUpDisc(), Desktop = false }).Run();
            Assert.True(r.Code == 0 && r.Update);
            Assert.Equal("a save", File.ReadAllText(Path.Combine(dir, "saves", "PSP", "save.bin")));
            Assert.Equal("[Disc]\nPath=mine.iso\n", File.ReadAllText(Path.Combine(dir, "ChiliNative.ini")));
            Assert.False(File.Exists(Path.Combine(Env.Desktop, "Chili Con Carnage.lnk")));
        }

        [Fact]
        public void A_failure_before_the_commit_leaves_no_folder()
        {
            Installer i = new Installer(Payload.Open(Packed()), new InstallOptions { Dir = Path.Combine(Root, "Game"), Disc = MadeUpDisc() });
            // FailAfterStage makes Run fail with that message; code 8 and no game folder show
            // nothing was committed.
            i.FailAfterStage = "made-up failure";
            InstallResult r = i.Run();
            Assert.Equal(8, r.Code);
            Assert.False(Directory.Exists(Path.Combine(Root, "Game")));
        }

        [Fact]
        public void A_failure_after_the_commit_keeps_the_files_written()
        {
            // The settings template, read only after the commit, is damaged.
            Payload p = Payload.Open(Packed());
            // A hash of zeros makes the template's check fail; the code is 6, yet the program
            // files written before it stay.
            p.Files.First(f => f.Path == "template/ChiliNative.ini").Sha256 = new string('0', 64);
            string dir = Path.Combine(Root, "Game");
            InstallResult r = new Installer(p, new InstallOptions { Dir = dir, Disc = MadeUpDisc() }).Run();
            Assert.Equal(6, r.Code);
            Assert.Equal(new string('g', 20000), File.ReadAllText(Path.Combine(dir, "ChiliConCarnage.exe")));
        }

        [Fact]
        public void An_installation_the_game_runs_from_is_not_updated()
        {
            string dir = Path.Combine(Root, "Game"), game = Path.Combine(dir, "ChiliConCarnage.exe");
            Directory.CreateDirectory(dir);
            // A program of this machine's, running under the game's name.
            File.Copy("/bin/sleep", game);
            using (Process running = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false }))
            {
                try
                {
                    InstallResult r = new Installer(Payload.Open(Packed()), new InstallOptions { Dir = dir, Disc = MadeUpDisc() }).Run();
                    Assert.Equal(7, r.Code);
                    Assert.Equal("Close the game and the launcher first.", r.Message);
                }
                finally { running.Kill(); }
            }
        }

        // ---- the installed uninstaller -----------------------------------------

        [Fact]
        public void Uninstall_exe_removes_the_game_and_keeps_the_saves()
        {
            string output, dir = Install(Packed());
            Write(Path.Combine(dir, "saves", "PSP", "save.bin"), "a save");
            // Runs the installed uninstaller silently; the two ini files, the logs folder and the
            // saves stay, and the Start menu folder goes.
            Assert.Equal(0, Start(Path.Combine(dir, "Uninstall.exe"), out output, "--silent", "--home", Env.Home));
            Assert.Equal(new[] { "ChiliNative.ini", "launcher.ini", "logs", "saves" },
                Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(x => x, System.StringComparer.Ordinal));
            Assert.False(Directory.Exists(Env.StartMenuFolder));
        }

        [Fact]
        public void Uninstall_exe_with_remove_saves_leaves_only_disc_images()
        {
            string output, dir = Install(Packed());
            Write(Path.Combine(dir, "saves", "PSP", "save.bin"), "a save");
            Write(Path.Combine(dir, "my copy.iso"), "a disc");
            Assert.Equal(0, Start(Path.Combine(dir, "Uninstall.exe"), out output, "--silent", "--remove-saves", "--home", Env.Home));
            // With --remove-saves only the disc image is left; saves and settings go too.
            Assert.Equal(new[] { "my copy.iso" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
        }
    }
}
