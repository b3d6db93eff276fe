// Shots renders the installer into PNG pictures without a screen: every
// state of every page is built with invented but plausible data, laid out,
// painted into a bitmap at the given scale, and written to disk, together
// with every piece of text the pictures show. Keyboard/pad focus rings are
// drawn when the state asks for them.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ChiliLauncher;

namespace ChiliSetup
{
    /// <summary>
    /// Builds a fixed catalogue of installer states, paints each one off screen with SetupView and
    /// saves it as a PNG next to a texts.txt report. All returns the states in output order; each
    /// state's Prepare fills a fresh SetupModel, using shared lambdas that layer an accepted disc
    /// and then a valid folder. Render lays the view out at its design size, applies the state's
    /// device, pad look and focus, and paints it into a bitmap sized to the scale. Tx.Log is
    /// static, shared state: Render sets it to a new list for one paint and clears it again, so
    /// calls must not overlap. Run prepares fonts and settings, optionally checks a real disc
    /// image, and filters states by name prefix.
    /// </summary>
    public static class Shots
    {
        /// <summary>
        /// One picture: Prepare sets up the model, Focus names the element to ring, and Device and
        /// Look choose which input hints are painted.
        /// </summary>
        public sealed class State
        {
            public string Name;
            public Action<SetupModel> Prepare;
            public string Focus; // focus id to ring
            public Device Device;
            /// <summary>
            /// Only pad states set this; keyboard and mouse states leave it at the enum default.
            /// </summary>
            public PadKind Look;
        }

        public static List<State> All(DiscResult disc)
        {
            // A real disc is used only when it is non-null and accepted; otherwise an invented
            // accepted disc with a plausible path, size and id stands in, so every state can be
            // built without any file.
            var good = disc != null && disc.Ok ? disc : new DiscResult
            {
                Verdict = DiscVerdict.Ok, Path = @"D:\Games\Chili Con Carnage (USA).iso",
                Size = 797081600L, Id = "ULUS-10216",
            };
            var iso = good.Path;
            // The install folder shared by the folder, done and uninstall states.
            var dir = @"C:\Users\Player\AppData\Local\Programs\Chili Con Carnage PC";

            // Base for most later states: an accepted disc with its pictures and music on, and
            // Furthest = 3.
            Action<SetupModel> accepted = m =>
            {
                m.DiscPath = iso;
                m.Disc = good;
                m.SetPictures(good);
                m.MusicOn = true;
                m.Furthest = 3;
            };
            // Adds an OK folder check on top of accepted. Each call creates a new FolderCheck, so
            // states that change Verdict, Free or Message below do not affect one another. Need is
            // copied from the model.
            Action<SetupModel> folderOk = m =>
            {
                accepted(m);
                m.Dir = dir;
                m.Folder = new FolderCheck { Verdict = FolderVerdict.Ok, Dir = dir, Free = 31242874880L, Need = m.Need };
            };
            // Curried so each refused state passes a verdict and message and gets back a Prepare
            // step. The path follows the verdict: Cso gets a .cso name, WrongId another game's
            // .iso, any other verdict the accepted disc's path.
            Func<DiscVerdict, string, Action<SetupModel>> refused = (v, text) => m =>
            {
                m.DiscPath = v == DiscVerdict.Cso ? @"D:\Games\Chili Con Carnage (USA).cso"
                    : v == DiscVerdict.WrongId ? @"D:\Games\Another Game.iso" : iso;
                m.Disc = new DiscResult { Verdict = v, Path = m.DiscPath, Message = text };
            };

            // List order is the order of output; names begin with their page number, so a prefix
            // such as "03" selects all folder states in Run.
            return new List<State>
            {
                new State { Name = "01_welcome", Prepare = m => { } },
                new State { Name = "01_welcome_damaged",
                    Prepare = m => { m.Damaged = "The installer's data is damaged. Download it again."; } },
                new State { Name = "02_disc_empty", Prepare = m => m.Page = Page.Disc },
                new State { Name = "02_disc_checking",
                    Prepare = m => { m.Page = Page.Disc; m.DiscPath = iso; m.Checking = true; } },
                new State { Name = "02_disc_ok", Prepare = m => { m.Page = Page.Disc; accepted(m); } },
                new State { Name = "02_disc_wrong_id",
                    Prepare = m => { m.Page = Page.Disc; refused(DiscVerdict.WrongId,
                        "This is the disc ULES-00629, not Chili Con Carnage (USA, ULUS-10216).")(m); } },
                new State { Name = "02_disc_other_program",
                    Prepare = m => { m.Page = Page.Disc; refused(DiscVerdict.OtherProgram,
                        "This copy of the game is modified; an unmodified USA disc is needed.")(m); } },
                new State { Name = "02_disc_cso",
                    Prepare = m => { m.Page = Page.Disc; refused(DiscVerdict.Cso,
                        "A compressed .cso image must be converted to a plain .iso first.")(m); } },
                new State { Name = "02_disc_not_iso",
                    Prepare = m => { m.Page = Page.Disc; refused(DiscVerdict.NotIso,
                        "This file cannot be read as an .iso disc image.")(m); } },
                new State { Name = "02_disc_incomplete",
                    Prepare = m => { m.Page = Page.Disc; refused(DiscVerdict.Incomplete,
                        "This disc is incomplete: assets00.naz is missing.")(m); } },

                new State { Name = "03_folder", Prepare = m => { m.Page = Page.Folder; folderOk(m); } },
                new State { Name = "03_folder_update", Prepare = m =>
                {
                    m.Page = Page.Folder; folderOk(m);
                    // Edits the check that folderOk just built, keeping its Dir, Free and Need.
                    m.Folder.Verdict = FolderVerdict.Update;
                    m.Folder.Message = "An earlier installation is here; saves, settings and mods are kept.";
                } },
                new State { Name = "03_folder_not_empty", Prepare = m =>
                {
                    m.Page = Page.Folder; folderOk(m);
                    m.Dir = @"D:\Games";
                    // Replaces the check entirely, so Need is left unset and the path differs from
                    // the default folder.
                    m.Folder = new FolderCheck { Verdict = FolderVerdict.NotEmpty, Dir = @"D:\Games",
                        Free = 412316860416L, Message = "This folder is not empty; choose an empty one." };
                } },
                new State { Name = "03_folder_running", Prepare = m =>
                {
                    m.Page = Page.Folder; folderOk(m);
                    m.Folder.Verdict = FolderVerdict.Running;
                    m.Folder.Message = "Close the game and the launcher first.";
                } },
                new State { Name = "03_folder_no_space", Prepare = m =>
                {
                    m.Page = Page.Folder; folderOk(m);
                    m.Folder.Verdict = FolderVerdict.NoSpace;
                    // Free drops well below Need so the check reads as short of space.
                    m.Folder.Free = 104857600L;
                    m.Folder.Message = "Not enough free space.";
                } },

                new State { Name = "04_options", Prepare = m => { m.Page = Page.Options; folderOk(m); } },
                new State { Name = "04_options_no_pack", Prepare = m =>
                {
                    m.Page = Page.Options; folderOk(m);
                    m.HasHd = false; m.HdLoading = false;
                } },
                new State { Name = "05_install_35", Prepare = m =>
                {
                    m.Page = Page.Install; folderOk(m);
                    m.Installing = true;
                    // Done is 35 % of Total, truncated by the cast: a Total of 1000 gives Done
                    // 350.
                    m.Total = m.Need - 52428800L;
                    m.Done = (long)(m.Total * 0.35);
                    m.Current = "mods/hd_loading/textures/58634ac6722e2e6e.png";
                } },
                new State { Name = "05_install_question", Prepare = m =>
                {
                    m.Page = Page.Install; folderOk(m);
                    m.Installing = true;
                    m.Total = m.Need - 52428800L;
                    m.Done = (long)(m.Total * 0.6);
                    m.Current = "ChiliConCarnage.exe";
                    // Cancel and Focus are both 1, the index of "Keep going"; Render turns this
                    // into focus id "q1".
                    m.Ask = new Question { Text = "Stop the installation?",
                        Buttons = new[] { "Stop", "Keep going" }, Cancel = 1, Focus = 1, Danger = true };
                } },
                new State { Name = "05_install_rolled_back", Prepare = m =>
                {
                    m.Page = Page.Install; folderOk(m);
                    // Installing stays false here; only the roll-back flag is set.
                    m.RolledBack = true;
                } },
                new State { Name = "06_done", Prepare = m =>
                {
                    m.Page = Page.Done; folderOk(m);
                    // The only done state that sets Launch false; the others keep SetupModel's
                    // initial value.
                    m.Launch = false;
                    m.Result = new InstallResult { Code = 0, Dir = dir };
                } },
                new State { Name = "06_done_open_launcher", Prepare = m =>
                {
                    m.Page = Page.Done; folderOk(m);
                    m.Result = new InstallResult { Code = 0, Dir = dir };
                } },
                new State { Name = "06_done_warning", Prepare = m =>
                {
                    m.Page = Page.Done; folderOk(m);
                    m.Updating = true;
                    // Warnings = { ... } is a collection initializer, so the message is added to
                    // the list InstallResult already holds rather than replacing it.
                    m.Result = new InstallResult { Code = 0, Dir = dir,
                        Warnings = { "Could not write the shortcut." } };
                } },
                new State { Name = "06_not_installed", Prepare = m =>
                {
                    m.Page = Page.Done; folderOk(m);
                    // A nonzero Exit code with a message stands for a failed write.
                    m.Result = new InstallResult { Code = Exit.WriteFailed, Dir = dir,
                        Message = "Could not write ChiliConCarnage.exe." };
                } },

                new State { Name = "07_uninstall", Prepare = m => { m.Uninstaller = true; m.Page = Page.Uninstall; m.Dir = dir; } },
                new State { Name = "07_uninstall_question", Prepare = m =>
                {
                    m.Uninstaller = true; m.Page = Page.Uninstall; m.Dir = dir;
                    m.RemoveAll = true;
                    m.Ask = new Question { Text = "Delete the saves too?",
                        Buttons = new[] { "Delete", "Keep" }, Cancel = 1, Focus = 1, Danger = true };
                } },
                new State { Name = "07_uninstall_removing", Prepare = m =>
                {
                    m.Uninstaller = true; m.Page = Page.Uninstall; m.Dir = dir;
                    // Removing = 1 with Done 120 of Total 160 puts removal at 75 %; Removing = 2
                    // below stands for the finished state.
                    m.Removing = 1; m.Done = 120; m.Total = 160;
                } },
                new State { Name = "07_uninstall_done", Prepare = m =>
                {
                    m.Uninstaller = true; m.Page = Page.Uninstall; m.Dir = dir;
                    m.Removing = 2;
                } },

                new State { Name = "08_close_question", Prepare = m =>
                    m.Ask = new Question { Text = "Close Setup?",
                        Buttons = new[] { "Close", "Stay" }, Cancel = 1, Focus = 1 } },

                // Focus rings on a few pictures.
                new State { Name = "02_disc_ok_pad", Prepare = m => { m.Page = Page.Disc; accepted(m); },
                    Focus = "browse_iso", Device = Device.Pad, Look = PadKind.Xbox },
                new State { Name = "04_options_pad", Prepare = m => { m.Page = Page.Options; folderOk(m); },
                    Focus = "toggle_desktop", Device = Device.Pad, Look = PadKind.PlayStation },
                new State { Name = "04_options_keys", Prepare = m => { m.Page = Page.Options; folderOk(m); },
                    Focus = "volume", Device = Device.Keyboard },
                new State { Name = "06_done_pad", Prepare = m =>
                {
                    m.Page = Page.Done; folderOk(m);
                    m.Result = new InstallResult { Code = 0, Dir = dir };
                }, Focus = "next", Device = Device.Pad, Look = PadKind.Xbox },
                new State { Name = "07_uninstall_pad",
                    Prepare = m => { m.Uninstaller = true; m.Page = Page.Uninstall; m.Dir = dir; },
                    Focus = "toggle_removeall", Device = Device.Pad, Look = PadKind.Xbox },
            };
        }

        /// <summary>
        /// Paint one state at `scale` times the design size. `texts` collects
        /// every string the pictures show, with duplicates folded.
        /// </summary>
        public static BitmapSource Render(State s, double scale, List<string> texts)
        {
            // Versions starting with "0.0" are replaced by "0.9.0", so the pictures always show a
            // release-looking number.
            var m = new SetupModel { Version = Program.Version.StartsWith("0.0") ? "0.9.0" : Program.Version };
            s.Prepare(m);
            // Static view at the fixed design size, measured, arranged and laid out by hand
            // because it never joins a window.
            var view = new SetupView(m) { Static = true, Width = SetupView.W, Height = SetupView.H };
            view.Measure(new Size(SetupView.W, SetupView.H));
            view.Arrange(new Rect(0, 0, SetupView.W, SetupView.H));
            view.UpdateLayout();
            {
                // This first paint goes into a visual that is dropped; it runs before device, look
                // and focus are applied and before Tx.Log is set, so it adds nothing to the bitmap
                // or the texts.
                var drawing = new DrawingVisual();
                using (var c = drawing.RenderOpen()) view.Paint(c);
            }
            m.Device = s.Device;
            m.PadLook = s.Look;
            // A state's focus id turns the ring on whatever the device.
            if (s.Focus != null)
            {
                view.FocusId = s.Focus;
                view.ShowFocus = true;
            }
            // An open question overrides the state's focus with "q" plus the button index, for
            // example "q1", and rings it unless the device is the mouse.
            if (m.Ask != null)
            {
                view.FocusId = "q" + m.Ask.Focus;
                view.ShowFocus = s.Device != Device.Mouse;
            }

            // Tx.Log is a static list; a fresh one makes the next paint record only this picture's
            // strings, and null turns recording off when texts is null.
            Tx.Log = texts != null ? new List<string>() : null;
            var v = new DrawingVisual();
            using (var c = v.RenderOpen()) view.Paint(c);
            if (texts != null)
            {
                // Distinct folds repeats within this one picture only; Run gives each state its
                // own list. Log is cleared afterwards so later paints record nothing.
                texts.AddRange(Tx.Log.Distinct());
                Tx.Log = null;
            }

            // Pixel size is the design size times scale, rounded, and the DPI is 96 times scale,
            // so the visual still covers the whole bitmap: scale 2 gives twice the width and
            // height at 192 DPI.
            var target = new RenderTargetBitmap((int)Math.Round(SetupView.W * scale),
                                                (int)Math.Round(SetupView.H * scale),
                                                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            target.Render(v);
            // Frozen, the bitmap can no longer change and can be encoded by the caller.
            target.Freeze();
            return target;
        }

        /// <summary>
        /// Writes one PNG per selected state plus texts.txt into outDir and returns 0.
        /// </summary>
        public static int Run(string outDir, double scale, string iso, string only)
        {
            // These settings are made once, before any state is rendered; Tx.PixelsPerDip is set
            // to the same scale the bitmaps are drawn at.
            Directory.CreateDirectory(outDir);
            Remembered.NoWrites = true;
            Faces.Load();
            Tx.PixelsPerDip = scale;

            DiscResult disc = null;
            // A disc image is checked only if a path is given; its verdict is printed, and All
            // uses it only when accepted.
            if (!string.IsNullOrEmpty(iso))
            {
                disc = Disc.Check(iso, true);
                Console.WriteLine("disc " + disc.Path + ": " + (disc.Ok ? "accepted" : disc.Message));
            }

            var report = new StringBuilder();
            // The report opens with the loaded fonts and the scale, written with the invariant
            // culture so a decimal point is always a dot.
            report.AppendLine("fonts: " + Faces.Loaded + "; scale " + scale.ToString(CultureInfo.InvariantCulture));

            var n = 0;
            foreach (var s in All(disc))
            {
                // Case-insensitive prefix match on the state name; an empty or null filter keeps
                // every state.
                if (!string.IsNullOrEmpty(only) && !s.Name.StartsWith(only, StringComparison.OrdinalIgnoreCase))
                    continue;
                var texts = new List<string>();
                var bmp = Render(s, scale, texts);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                var path = Path.Combine(outDir, s.Name + ".png");
                // Files with the same name are overwritten.
                using (var fs = File.Create(path)) png.Save(fs);
                report.AppendLine(s.Name);
                // Each picture's strings follow its name, indented by four spaces.
                foreach (var t in texts) report.AppendLine("    " + t);
                Console.WriteLine(path);
                n++;
            }
            // UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(outDir, "texts.txt"), report.ToString(), new UTF8Encoding(false));
            Console.WriteLine(n + " pictures at scale " + scale.ToString(CultureInfo.InvariantCulture) + " in " + outDir);
            return 0;
        }
    }
}
