/*
 * Turns the command line into exactly one mode and runs it: packing, tests, screenshots, listing
 * the payload, silent or windowed uninstall, silent install, or the setup window, which the
 * self-test drives. Main fixes the home folder first, opens the log only for modes that install or
 * uninstall, and brackets the run between Env.RemoveStaleTemps and Env.RemoveTemp. The silent and
 * window paths both start from the payload read out of the running executable; a missing or
 * damaged payload becomes a user message rather than an exception. SelfTest plays a scripted walk
 * through the window on a dispatcher timer and returns its failure count as the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ChiliLauncher;
using Microsoft.Win32;

namespace ChiliSetup
{
    /// <summary>
    /// The program is WinExe: without a console, the exit code and the
    /// output of --pack / --test / --screenshot would be lost. AttachConsole
    /// is tried only when there is no usable standard output.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Win32 imports used only by OpenConsole; AttachConsole(-1) attaches to the parent
        /// process's console.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int which);

        /// <summary>
        /// Built from the first three assembly version components; the revision is dropped.
        /// </summary>
        public static string Version
        {
            get
            {
                var v = typeof(Program).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build; // "0.9.2"
            }
        }

        /// <summary>
        /// A valid handle means output is already redirected to a file or pipe, and it is left
        /// alone. The new writer uses AutoFlush because nothing flushes Console.Out before exit, so
        /// buffered lines would be lost. Any failure is swallowed and the run continues without
        /// console output.
        /// </summary>
        static void OpenConsole()
        {
            try
            {
                var h = GetStdHandle(-11); // STD_OUTPUT_HANDLE
                if (h == IntPtr.Zero || h == new IntPtr(-1))
                {
                    AttachConsole(-1);
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                }
            }
            catch { }
        }

        [STAThread]
        public static int Main(string[] argv)
        {
            // A parse problem ends the run before the home, the log or the temp folders are
            // touched.
            var a = Args.Parse(argv);
            if (a.Problem != null)
            {
                OpenConsole();
                Console.Error.WriteLine("Setup: " + a.Problem);
                return Exit.BadArguments;
            }
            // Before anything that reads the home status: the check-up mode
            // and the setup window are not allowed to come near the real
            // installation.
            if (!string.IsNullOrEmpty(a.Home)) Env.Home = Path.GetFullPath(a.Home);

            // Uninstall mode also follows from the executable's own name, as
            // Args.IsUninstallerName reports it.
            bool uninst = a.Uninstall || Args.IsUninstallerName();
            // Used only in the log header. Its precedence matches the dispatch below, so
            // "--uninstall --silent" logs "uninstall silent". Self-test is not dispatched
            // separately and still runs through Window.
            string mode =
                a.Pack ? "pack"
                : a.Test ? "test"
                : a.Screenshot != null ? "screenshot"
                : a.SelfTest ? "selftest"
                : uninst ? (a.Silent ? "uninstall silent" : "uninstall")
                : a.Silent ? "silent" : "window";

            // --list returns here, before the log, the stale-temp cleanup and the finally block.
            if (a.Pack || a.Test || a.List || a.Screenshot != null) OpenConsole();
            if (a.List) return List();

            // --pack, --test and --screenshot are not installations: they do
            // not create the installer log (a write attempt would end in a
            // UAC prompt under %ProgramData%, for an operation that only
            // wanted to read).
            if (!a.Pack && !a.Test && a.Screenshot == null)
                Log.Open(Util.Full(a.Log) ?? Env.DefaultLog,
                    "Setup " + Version + " " + mode +
                    (Env.IsTest ? " (test home " + Env.Home + ")" : "") + "; " +
                    Util.WindowsVersion() + "; " +
                    string.Join(" ", argv.Select(Util.Quote)));

            // Runs before the try; the finally below calls Env.RemoveTemp on every return or
            // exception from it.
            Env.RemoveStaleTemps();
            try
            {
                if (a.Pack)
                {
                    // The optional fields are assigned only when given, so Packer.Input keeps its
                    // own defaults otherwise.
                    var input = new Packer.Input
                    {
                        Package = a.Package,
                        HdLoading = a.HdLoading,
                        SetupFiles = a.SetupFiles,
                        Out = a.Out
                    };
                    if (a.Version != null) input.Version = a.Version;
                    if (a.Publisher != null) input.Publisher = a.Publisher;
                    if (a.MusicTool != null) input.MusicTool = a.MusicTool;
                    if (a.MusicArgs != null) input.MusicArgs = a.MusicArgs;
                    // Output goes to Console.Out, which OpenConsole may have replaced above.
                    return Packer.Run(input, Console.Out);
                }

                if (a.Test) return Tests.Run(a.Iso);

                if (a.Screenshot != null) return Shots.Run(a.Screenshot, a.Scale, a.Iso, a.Only);

                // Uninstalling does not read the payload; the window gets null and shows the
                // uninstall page.
                if (uninst)
                {
                    return a.Silent ? SilentUninstall(a) : Window(a, payload: null, uninstaller: true);
                }

                // The payload: absent or damaged ⇒ without it neither the
                // silent installation nor page 1 may run.
                Payload payload = null;
                // A null result, a DamagedException or any other read error all end with payload
                // null and the same user text. Only the log entry differs. Silent then exits with
                // Exit.Damaged, and the window receives the text.
                string damaged = null;
                try
                {
                    payload = Payload.Open(Env.SelfPath);
                    if (payload == null)
                        damaged = "The installer's data is damaged. Download it again.";
                }
                catch (DamagedException e)
                {
                    Log.Error("the payload: " + e.Message);
                    damaged = "The installer's data is damaged. Download it again.";
                }
                catch (Exception e)
                {
                    Log.Error("the payload cannot be read: " + e.Message);
                    damaged = "The installer's data is damaged. Download it again.";
                }
                // For example, two "program" files and one "hd_loading" file give one "part size"
                // entry per group, each summing the Raw sizes of its files.
                if (payload == null)
                    Log.Line("no payload in " + Env.SelfPath);
                else
                    Log.Line("payload " + payload.Version + " built " + payload.Built + ": " +
                        payload.Files.Count.ToString() + " files, parts " +
                        string.Join(", ", payload.Files.GroupBy(f => f.Part)
                            .Select(g => g.Key + " " + Util.Mb(g.Sum(f => f.Raw)))));

                return a.Silent ? Silent(a, payload) : Window(a, payload, uninstaller: false, damaged: damaged);
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
                // Console modes have no log, so the full exception also goes to stderr.
                if (a.Pack || a.Test || a.Screenshot != null) Console.Error.WriteLine(e);
                return Exit.Other;
            }
            finally { Env.RemoveTemp(); }
        }

        /// <summary>
        /// --list: the payload file names, without writing anything and
        /// without starting anything.
        /// </summary>
        static int List()
        {
            // Neither a null payload nor a read exception is treated as a crash: both print to
            // stdout and return Exit.Damaged. The log is never opened here.
            try
            {
                var p = Payload.Open(Env.SelfPath);
                if (p == null) { Console.WriteLine("no payload"); return Exit.Damaged; }
                Console.WriteLine("# Chili Con Carnage PC " + p.Version + ", built " + p.Built +
                    ", music " + (p.MusicTool ?? "none") + " " + p.MusicArgs);
                foreach (var f in p.Files)
                    Console.WriteLine(f.Part + " " + f.Raw.ToString(CultureInfo.InvariantCulture) + " " + f.Path);
                return Exit.Done;
            }
            catch (Exception e) { Console.WriteLine("damaged: " + e.Message); return Exit.Damaged; }
        }

        /// <summary>--silent: installs or uninstalls, prints and exits.</summary>
        static int Silent(Args a, Payload payload)
        {
            // Checked before the disc so that nothing is examined when there is nothing to
            // install.
            if (payload == null)
            {
                Log.Error("there is nothing to install: the payload is missing or damaged");
                return Exit.Damaged;
            }
            // An empty disc id is logged as "-". BootHash is printed as 16 hex digits,
            // zero-padded. A refused disc returns Exit.DiscRefused before any file is written.
            var r = Disc.Check(a.Iso, pictures: false);
            Log.Line("disc " + r.Path + ": " + (r.Ok ? "accepted" : r.Verdict + " (" + r.Message + ")") +
                ", id " + (r.Id.Length > 0 ? r.Id : "-") +
                ", BOOT.BIN " + r.BootSize + " bytes fnv1a64 " + r.BootHash.ToString("x16"));
            if (!r.Ok) return Exit.DiscRefused;

            // HD loading needs both the absence of --no-hd and an "hd_loading" part in the
            // payload. Shortcuts are on unless switched off.
            var opt = new InstallOptions
            {
                Dir = string.IsNullOrEmpty(a.Dir) ? Env.DefaultDir : a.Dir,
                Disc = r.Path,
                HdLoading = !a.NoHd && payload.HasPart("hd_loading"),
                Desktop = !a.NoDesktop,
                StartMenu = !a.NoStartMenu,
                Launch = a.Launch
            };
            var inst = new Installer(payload, opt);
            var res = inst.Run();
            Log.Line("exit " + res.Code + (res.Message.Length > 0 ? " (" + res.Message + ")" : "") +
                (res.Warnings.Count > 0 ? "; " + string.Join(" ", res.Warnings) : ""));
            // The launcher is started only after a successful install with --launch. If it fails
            // to start, the error is logged and the exit code stays res.Code.
            if (res.Code == 0 && a.Launch)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(res.Dir, "ChiliConCarnageLauncher.exe"))
                        { UseShellExecute = false, WorkingDirectory = res.Dir });
                }
                catch (Exception e) { Log.Error("could not start the launcher: " + e.Message); }
            }
            return res.Code;
        }

        /// <summary>
        /// By default the target is the folder holding the running executable; --dir overrides it
        /// after Util.Full.
        /// </summary>
        static int SilentUninstall(Args a)
        {
            var dir = Path.GetDirectoryName(Env.SelfPath);
            if (!string.IsNullOrEmpty(a.Dir)) dir = Util.Full(a.Dir);
            var r = Uninstaller.Run(dir, a.RemoveSaves, progress: null);
            Log.Line("exit " + r.Code + (r.Message.Length > 0 ? " (" + r.Message + ")" : ""));
            // RemoveSelfLater is reached only when the uninstall returned 0.
            if (r.Code == 0) Uninstaller.RemoveSelfLater(dir);
            return r.Code;
        }

        /// <summary>The setup window, or the uninstaller on its own.</summary>
        static int Window(Args a, Payload payload, bool uninstaller, string damaged = null)
        {
            // OnMainWindowClose makes app.Run return as soon as the setup window closes, including
            // when SelfTest closes it. Fonts are loaded before any window exists.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Faces.Load();
            Log.Line("fonts: " + Faces.Loaded);

            // Without a payload, or with an empty payload version, the window shows this setup's
            // own Version.
            var m = new SetupModel
            {
                Uninstaller = uninstaller,
                Version = (payload != null && payload.Version.Length > 0) ? payload.Version : Version,
                Damaged = damaged
            };
            if (payload != null)
            {
                m.ProgramBytes = payload.PartBytes("program");
                m.HdBytes = payload.PartBytes("hd_loading");
                m.HasHd = payload.HasPart("hd_loading");
                m.HdLoading = m.HasHd; // the game's own default
            }
            if (uninstaller)
            {
                m.Page = Page.Uninstall;
                m.Dir = string.IsNullOrEmpty(a.Dir) ? Path.GetDirectoryName(Env.SelfPath) : Util.Full(a.Dir);
                // With no install record in the folder, the uninstall page opens already in its
                // failed state, so nothing is removed.
                if (InstallRecord.Load(m.Dir) == null)
                {
                    m.Removing = 3; // failed: there is no installation here
                    m.RemoveMessage = "There is no installation here.";
                }
            }
            else
                m.Dir = SetupWindow.DefaultDir();

            // ExitCode starts as Cancelled, so a window closed without the window code setting
            // another code returns Exit.Cancelled.
            var w = new SetupWindow(m, payload)
            {
                UninstallDir = uninstaller ? m.Dir : null,
                ExitCode = Exit.Cancelled
            };
            Log.Line("window " + w.View.Width + "x" + w.View.Height + " units");

            // Quiet mode and the self-test: without sound, without making
            // anything else lose focus.
            if (a.Quiet || Environment.GetEnvironmentVariable("CHILI_SETUP_QUIET") == "1" || a.SelfTest)
            {
                w.ShowActivated = false;
                w.Quiet = true;
            }

            // Guarded so that a DPI query failure cannot disturb loading. For example, a DpiScaleX
            // of 1.5 logs "monitor scale 150 %".
            w.Loaded += (s, e) =>
            {
                try { Log.Line("monitor scale " + (MonitorScale(w) * 100).ToString("0", CultureInfo.InvariantCulture) + " %"); }
                catch { }
            };
            // Marking the exception handled keeps the window running after an error that would
            // otherwise end the application.
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log.Error("in the window: " + e.Exception);
                e.Handled = true;
            };

            // Attached before Run so that SelfTest's Loaded handler is in place before the window
            // loads.
            if (a.SelfTest) SelfTest.Attach(w, a);

            app.Run(w);
            w.Music.StopNow();
            // In self-test mode the exit code is the number of failed checks, so 0 means every
            // check passed.
            return a.SelfTest ? SelfTest.Failures : w.ExitCode;
        }

        static double MonitorScale(System.Windows.Window w)
        {
            return System.Windows.Media.VisualTreeHelper.GetDpi(w).DpiScaleX;
        }
    }

    /// <summary>
    /// --self-test: walks through the setup programmatically —
    /// disc, settings, folder, install, and, with music in the payload, the
    /// music — without anyone clicking. The result is recorded in the log.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Incremented by Check and returned from Window as the exit code.
        /// </summary>
        public static int Failures;

        static SetupWindow w;
        static Args args;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static IEnumerator<Wait> script;
        static Wait current;

        /// <summary>
        /// One step of the script: Done is polled on each tick until it holds or the clock passes
        /// Until, measured in seconds of the shared stopwatch. What labels the PASS/FAIL line; when
        /// it is null, no line is logged.
        /// </summary>
        sealed class Wait
        {
            public Func<bool> Done;
            public double Until;
            public string What;
        }

        /// <summary>
        /// The deadline is relative to the moment the step is created.
        /// </summary>
        static Wait Until(Func<bool> done, double seconds, string what)
        {
            return new Wait { Done = done, Until = clock.Elapsed.TotalSeconds + seconds, What = what };
        }
        /// <summary>
        /// Done becomes true at the end time, and the deadline falls one second later so the
        /// predicate wins. For example, Pause(0.08) at 5.00 s is done at 5.08 s with a deadline of
        /// 6.08 s. What stays null, so nothing is logged.
        /// </summary>
        static Wait Pause(double seconds)
        {
            var end = clock.Elapsed.TotalSeconds + seconds;
            return new Wait { Done = () => clock.Elapsed.TotalSeconds >= end, Until = end + 1 };
        }

        static void Check(bool ok, string what)
        {
            if (!ok) Failures++;
            Log.Line("selftest " + (ok ? "PASS " : "FAIL ") + what);
        }

        /// <summary>A key exactly as the keyboard handler receives it.</summary>
        static void Key(Key k, ModifierKeys mods = ModifierKeys.None) { w.HandleKey(k, mods); }

        /// <summary>
        /// Works only once per process because its state is static; it must run before the window
        /// loads.
        /// </summary>
        public static void Attach(SetupWindow window, Args a)
        {
            w = window;
            args = a;
            // Set before the window can play anything.
            Player.NullAudio = true;
            // Far off screen: the window must not cover anything while these
            // checks run. IsVisible does not depend on the position.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = SystemParameters.VirtualScreenLeft - 4000;
            window.Top = SystemParameters.VirtualScreenTop;

            // The volume checks below expect 70, 65 and 60, which all count from this starting
            // value of 60.
            Remembered.Set("Volume", 60);   // nothing to forget from an earlier walk
            Remembered.Set("Muted", 0);

            // A 40 ms tick at Background priority lets input and rendering run between script
            // steps. The script begins only on Loaded, when the view exists.
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(40) };
            window.Loaded += (s, e) =>
            {
                script = Script().GetEnumerator();
                timer.Start();
            };
            timer.Tick += (s, e) =>
            {
                // A step that is neither done nor past its deadline is polled again on the next
                // tick. A Done predicate that throws counts as not done.
                if (current != null)
                {
                    bool done = false;
                    try { done = current.Done(); } catch { }
                    if (!done && clock.Elapsed.TotalSeconds < current.Until) return;
                    if (!done && current.What != null)
                        Check(false, current.What + " (timed out)");
                    else if (current.What != null)
                        Check(true, current.What);
                }
                bool more;
                // A script exception counts as one failure and ends the walk.
                try { more = script.MoveNext(); }
                catch (Exception ex)
                {
                    Check(false, "the script: " + ex.Message);
                    more = false;
                }
                // Closing the window ends app.Run in Window through OnMainWindowClose.
                if (!more)
                {
                    timer.Stop();
                    current = null;
                    if (w.IsVisible) w.Close();
                    return;
                }
                current = script.Current;
            };
        }

        /// <summary>A controller press for a few frames, as a polling controller would deliver it.</summary>
        static IEnumerable<Wait> PadPress(ushort button)
        {
            w.FakePad = new PadState { Connected = true, Kind = PadKind.Xbox, Buttons = button };
            yield return Pause(0.08);
            w.FakePad = new PadState { Connected = true, Kind = PadKind.Xbox };
            yield return Pause(0.08);
        }

        static IEnumerable<Wait> Script()
        {
            var m = w.M;
            // Hot regions appear only once the view has been laid out and drawn.
            yield return Until(() => w.View.Hots.Count > 0, 10, "the window is drawn");
            Check(m.Page == Page.Welcome && m.Damaged == null, "page 1, the payload is readable");

            Key(System.Windows.Input.Key.Return);
            yield return Until(() => m.Page == Page.Disc, 2, "Enter: page 2");

            // The analysis runs on the window thread like the real drop.
            w.View.Dropped(args.Iso);
            yield return Until(() => !m.Checking && m.Disc != null, 60, "the disc check ends");
            Check(m.DiscOk, "the disc is accepted: " +
                (m.Disc != null ? m.Disc.Summary + " " + m.Disc.Message : "-"));

            // Ending the enumerator here closes the window on the next tick.
            if (!m.DiscOk)
            {
                // A refused disc ends here: no music, no next button.
                yield return Pause(3);
                Check(!w.Music.Playing, "a refused disc: no music");
                Check(m.Page == Page.Disc && !w.View.Hots.Any(h => h.Id == "next" && h.Enabled),
                    "a refused disc: Next stays off");
                // Leave no settings behind in a test home.
                if (Env.IsTest)
                {
                    try { Registry.CurrentUser.DeleteSubKeyTree(Env.SettingsKey, false); } catch { }
                    // Also remove the vendor key if the removal left it empty.
                    try
                    {
                        // The handle is closed before DeleteSubKey, and the vendor key is deleted
                        // only when it has neither subkeys nor values.
                        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ChiliConCarnagePC"))
                            if (k != null && k.SubKeyCount == 0 && k.ValueCount == 0)
                            { k.Close(); Registry.CurrentUser.DeleteSubKey(@"Software\ChiliConCarnagePC", false); }
                    }
                    catch { }
                }
                yield break;
            }

            Check(m.Icon0 != null && m.Pic1 != null, "the disc's two pictures are shown");

            // ---- music and volume -----------------------------------------
            var music = w.M.DiscOk && HasMusic();
            if (music)
            {
                yield return Until(() => w.Music.Playing && m.MusicOn, 30, "the music plays");
                Key(System.Windows.Input.Key.M);
                yield return Pause(0.4);
                Check(Remembered.Get("Muted", 0) == 1 && m.Muted, "M mutes, and it is remembered");
                Key(System.Windows.Input.Key.M);
                yield return Pause(0.4);
                Check(Remembered.Get("Muted", 1) == 0 && !m.Muted, "M again: sound, remembered");

                // Tab to the volume scale; the arrow keys change it.
                for (int i = 0; i < 20 && w.View.FocusId != "volume"; i++) Key(System.Windows.Input.Key.Tab);
                Check(w.View.FocusId == "volume", "Tab reaches the volume");
                // From 60, two steps right give 70, so each step is 5; the two steps left restore
                // 60.
                Key(System.Windows.Input.Key.Right); Key(System.Windows.Input.Key.Right);
                yield return Pause(0.3);
                Check(Remembered.Get("Volume", 0) == 70 && m.Volume == 70, "Right twice: volume 70, remembered");
                Key(System.Windows.Input.Key.Left); Key(System.Windows.Input.Key.Left);
                yield return Pause(0.2);

                // The window was shown without activation and sits off screen, so the music is
                // expected to be in its ducked state.
                Check(w.Music.Ducked, "behind another window the music steps back");

                // The right stick steps the volume like the D-Pad:
                // one menu gesture, one step.
                w.FakePad = new PadState { Connected = true, Kind = PadKind.Xbox, RX = 30000 };
                yield return Pause(0.1);
                w.FakePad = new PadState { Connected = true, Kind = PadKind.Xbox };
                yield return Pause(0.15);
                Check(Remembered.Get("Volume", 0) == 65 && m.Volume == 65, "the right stick, right: volume 65, remembered");
                w.FakePad = new PadState { Connected = true, Kind = PadKind.Xbox, RX = -30000 };
                yield return Pause(0.1);
                w.FakePad = new PadState { Connected = true, Kind = PadKind.Xbox };
                yield return Pause(0.15);
                Check(Remembered.Get("Volume", 0) == 60 && m.Volume == 60, "the right stick, left: volume 60 again");
            }
            else
                Log.Line("selftest: the payload has no music tool; the music checks are skipped");

            // ---- page 2, a controller: Start goes to where the folder is picked
            foreach (var x in PadPress(PadButtons.PadStart)) yield return x;
            yield return Until(() => m.Page == Page.Folder && !m.FolderChecking && m.Folder != null,
                15, "the controller's Start: page 3, the folder checked");
            Check(m.FolderOk, "the folder is taken: " + m.Dir + " " +
                (m.Folder != null ? m.Folder.Verdict + " " + m.Folder.Message : ""));

            // ---- page 3 → the settings ------------------------------------
            foreach (var x in PadPress(PadButtons.PadStart)) yield return x;
            yield return Until(() => m.Page == Page.Options, 3, "Start again: page 4");

            // Move down until the launch switch has the focus.
            for (int i = 0; i < 12 && w.View.FocusId != "toggle_launch"; i++)
                foreach (var x in PadPress(PadButtons.PadDown)) yield return x;
            Check(w.View.FocusId == "toggle_launch", "the D-pad reaches 'Open the launcher when done'");

            // A switches it off.
            foreach (var x in PadPress(PadButtons.PadA)) yield return x;
            // Launch is switched off so that the finished install does not start the launcher.
            // HdLoading is expected on, which requires an "hd_loading" part in the payload.
            Check(!m.Launch && m.HdLoading && m.Desktop && m.StartMenu,
                "A switches it off; the other three stay on");

            // ---- install --------------------------------------------------
            Key(System.Windows.Input.Key.Return);
            yield return Until(() => m.Page == Page.Install, 3, "Enter: the install starts");
            // The install is allowed 300 s to reach the last page.
            yield return Until(() => m.Page == Page.Done, 300, "the install ends");
            Check(m.Result != null && m.Result.Code == 0,
                "installed: " + (m.Result != null ? m.Result.Code + " " + m.Result.Message + " " + m.Result.Dir : "-"));

            // ---- the concluding music: the loop point is passed -------------
            if (music)
            {
                // Wraps counts how many times the music passed its loop point; one pass within 60
                // s is required.
                yield return Until(() => w.Music.Wraps >= 1, 60, "the music went through its loop point");
                Log.Line("selftest: the music went through its loop point " + w.Music.Wraps + " times");
            }

            // ---- page 6 ---------------------------------------------------
            Check(m.Ask == null && w.View.Hots.Any(h => h.Id == "next" && h.Enabled),
                "page 6 has its Finish button");
            Key(System.Windows.Input.Key.Return);
            // Enter on the last page is followed by a one-second pause; the script then ends and
            // the tick handler closes the window if it is still visible.
            yield return Pause(1);
        }

        /// <summary>
        /// Reopens the payload from the executable. Music counts as present only with a music tool
        /// and a "setup" part; any read error means no music.
        /// </summary>
        static bool HasMusic()
        {
            try
            {
                var p = Payload.Open(Env.SelfPath);
                return p != null && !string.IsNullOrEmpty(p.MusicTool) && p.HasPart("setup");
            }
            catch { return false; }
        }
    }
}
