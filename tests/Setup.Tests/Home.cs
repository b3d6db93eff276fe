using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Env and Log are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChiliSetup
{
    // A test's own home: Env.Home in a new temporary folder, with the test's
    // keys in this user's registry, all taken away at the end.
    public abstract class InHome : IDisposable
    {
        protected readonly string Root;

        protected InHome()
        {
            // A fresh folder per test, so leftovers of one test never meet another.
            Root = Path.Combine(Path.GetTempPath(), "ChiliSetupTests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Root);
            // Home lives under Root, so deleting Root in Dispose takes it too.
            Env.Home = Path.Combine(Root, "home");
        }

        public void Dispose()
        {
            // Cleared first because Env is static and the next test expects no home.
            Env.Home = null;
            // Each cleanup step has its own try, so one failure does not skip the rest. False
            // makes a missing key no error.
            try { Registry.CurrentUser.DeleteSubKeyTree(Env.UninstallKeyRoot + "ChiliConCarnagePC-Test", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ChiliConCarnagePC\Test", false); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }

        /// <summary>
        /// The test assembly's Setup program, used both as the packer stub and as the program
        /// started.
        /// </summary>
        protected static string SetupExe { get { return typeof(Program).Assembly.Location; } }

        // A copy of the program started as a user starts it: under Mono when
        // the tests run under Mono. Its standard output and error together.
        protected static int Start(string exe, out string output, params string[] args)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the exe becomes the first argument to mono.
            string line = string.Join(" ", (mono ? new[] { exe } : new string[0]).Concat(args).Select(Util.Quote));
            ProcessStartInfo info = new ProcessStartInfo(mono ? "mono" : exe, line)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(info))
            {
                // Standard error is drained at the same time as output, so the child cannot block
                // on a full error pipe.
                var errors = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + errors.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // A made-up release's staging folder: the two programs, a DLL, the two
        // settings templates and a document.
        protected string Stage()
        {
            string dir = Path.Combine(Root, "stage");
            // Distinct sizes and contents keep the staged files apart.
            Write(Path.Combine(dir, "ChiliConCarnage.exe"), new string('g', 20000));
            Write(Path.Combine(dir, "ChiliConCarnageLauncher.exe"), new string('l', 5000));
            Write(Path.Combine(dir, "avcodec-61.dll"), "a library");
            Write(Path.Combine(dir, "ChiliNative.ini"), "[Disc]\n; Path=C:\\Games\\game.iso\n");
            Write(Path.Combine(dir, "launcher.ini"), "[Launcher]\nGame=ChiliConCarnage.exe\n");
            Write(Path.Combine(dir, "docs", "README.txt"), "the readme");
            return dir;
        }

        // The staging folder packed behind this program.
        protected string Packed()
        {
            string exe = Path.Combine(Root, "ChiliSetup.exe");
            Assert.Equal(0, Packer.Run(new Packer.Input { Package = Stage(), Out = exe, Stub = SetupExe, Jobs = 1 }, TextWriter.Null));
            return exe;
        }

        // A made-up disc with the right id and another BOOT.BIN: the disc
        // check refuses it.
        protected string MadeUpDisc()
        {
            string iso = Path.Combine(Root, "game.iso");
            File.WriteAllBytes(iso, Disc.MakeIso(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, byte[]>("UMD_DATA.BIN", System.Text.Encoding.ASCII.GetBytes("ULUS-10216|0|0001|G|")),
                new System.Collections.Generic.KeyValuePair<string, byte[]>("PSP_GAME/SYSDIR/BOOT.BIN", new byte[] { 1, 2, 3 })
            }));
            return iso;
        }

        protected static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }
    }
}
