/*
 * Runs the setup and uninstall wizard in one window. Keyboard keys, gamepad presses and view
 * clicks all end in Act, which answers an open question, flips toggles, jumps between pages or
 * starts pickers and checks. A 16 ms timer polls focus and the pad, and the pad state comes from
 * an arbiter that picks between XInput and raw HID. Disc checks, folder checks, install and
 * uninstall run off the UI thread and post their results back through the Dispatcher into the
 * shared SetupModel, then redraw the view. Closing is refused while an install or removal runs,
 * and waits for the music to fade.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ChiliLauncher;
using Microsoft.Win32;

namespace ChiliSetup
{
    // The one window: it hosts the pages, the pad (XInput + raw HID), the title music, and the disc reader.
    public sealed class SetupWindow : Window
    {
        /// <summary>
        /// Shared with the view; worker threads post through the Dispatcher before changing it, and
        /// View.InvalidateVisual is called after changes so the new state is painted.
        /// </summary>
        public readonly SetupModel M;
        public readonly SetupView View;
        private readonly Payload payload;
        public readonly Music Music;
        /// <summary>
        /// Time base in seconds for pad repeat timing; the same value is passed to the XInput and
        /// HID reads.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly HidPads hid = new HidPads();
        /// <summary>
        /// Each tick, chooses one pad state out of the XInput and HID readings.
        /// </summary>
        private readonly PadArbiter arbiter = new PadArbiter();
        private readonly DispatcherTimer timer;
        private IntPtr handle;
        /// <summary>
        /// Set only while an install runs: StartInstall creates it, InstallEnded clears it, and the
        /// stop question sets its Cancel flag.
        /// </summary>
        private Installer installer;
        /// <summary>
        /// Set by the first close that goes ahead, so the music fade is started only once.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Lets the Close issued after the fade pass through OnClosing without any checks.
        /// </summary>
        private bool closeNow;

        /// <summary>
        /// When set, Loaded does not give the view keyboard focus.
        /// </summary>
        public bool Quiet;
        /// <summary>
        /// When set, replaces the real pad reading on every tick, even when the window is not in
        /// front.
        /// </summary>
        public PadState? FakePad;
        /// <summary>
        /// Taken from the install or uninstall result code.
        /// </summary>
        public int ExitCode;
        public string UninstallDir;

        /// <summary>
        /// Set only after a successful uninstall; Closed then asks Uninstaller.RemoveSelfLater to
        /// clear UninstallDir.
        /// </summary>
        private bool removeSelfAtEnd;
        private double nextRepeat;
        /// <summary>
        /// Held direction: 1 up, 2 down, 3 left, 4 right, 0 none; nextRepeat is the clock time when
        /// it fires again.
        /// </summary>
        private int repeatDir;
        /// <summary>
        /// Last tick's buttons, including the directions folded in from the left stick, used to
        /// find new presses.
        /// </summary>
        private ushort lastButtons;
        private const ushort A = PadButtons.PadA, B = PadButtons.PadB, X = PadButtons.PadX, Y = PadButtons.PadY, Start = PadButtons.PadStart;
        private const ushort Up = PadButtons.PadUp, Down = PadButtons.PadDown, PadLeft = PadButtons.PadLeft, PadRight = PadButtons.PadRight;
        /// <summary>
        /// Threshold on the signed stick axes: LY of 20000 counts as Up, and LX of -16000 does not
        /// yet count as Left.
        /// </summary>
        private const int Stick = 16000;
        /// <summary>
        /// Right-stick volume repeat, using the same scheme as repeatDir and nextRepeat.
        /// </summary>
        private int volumeDir;
        private double nextVolume;

        /// <summary>
        /// Generation counters: each check takes the next number, and its result is applied only if
        /// no newer check has started.
        /// </summary>
        private int discRun, folderRun;

        public SetupWindow(SetupModel m, Payload p)
        {
            M = m; payload = p;
            // Music is created before the view, and its volume and mute are copied into the model
            // so the first paint shows them.
            Music = new Music();
            M.Volume = Music.Volume;
            M.Muted = Music.Muted;
            // Posts through the Dispatcher, so the model and view are updated on the UI thread
            // whichever thread raises Changed.
            Music.Changed = delegate
            {
                Dispatcher.BeginInvoke(new Action(delegate { M.MusicOn = Music.Playing; M.Volume = Music.Volume; M.Muted = Music.Muted; View.InvalidateVisual(); }));
            };

            Title = m.Uninstaller ? "Chili Con Carnage PC Uninstall" : "Chili Con Carnage PC Setup " + m.Version;
            Background = new SolidColorBrush(Pal.RustDark);
            UseLayoutRounding = true;
            ResizeMode = ResizeMode.CanMinimize;
            // The title bar icon comes from the "icon" resource of this exe.
            try
            {
                Stream s = typeof(SetupWindow).Assembly.GetManifestResourceStream("icon");
                if (s != null) Icon = BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { }

            View = new SetupView(m);
            Content = View;
            Rect area = SystemParameters.WorkArea;
            double w = SetupView.W, h = SetupView.H;
            // On a work area smaller than 1064x720, the view uses 800x500 instead of SetupView.W
            // and SetupView.H.
            if (area.Width < 1064 || area.Height < 720) { w = 800; h = 500; }
            View.Width = w; View.Height = h;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Clicks on the view go through the same dispatch as keys and pad buttons.
            View.Activated = Act;
            View.SliderMoved = delegate(string id, double f)
            {
                // The fraction is clamped to 0..1 and snapped to steps of 5 on 0..100: f = 0.43
                // gives 8.6, which rounds to 9, giving 45. Nothing happens while the music is off.
                if (M.MusicOn) Music.SetVolume((int)(Math.Round(Math.Max(0, Math.Min(1, f)) * 20) * 5));
            };
            View.Dropped = delegate(string path) { CheckDisc(path); };

            // Input priority keeps pad polling close to keyboard handling.
            timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += delegate { Tick(); };
            // The window handle exists only from here on. It is needed for the title bar, for the
            // hook that receives raw input messages, and for registering HID devices.
            SourceInitialized += delegate
            {
                handle = new WindowInteropHelper(this).Handle;
                Win32.DarkTitleBar(handle);
                HwndSource src = HwndSource.FromHwnd(handle);
                if (src != null) src.AddHook(WindowMessage);
                // If HID registration fails, only XInput pads remain.
                try { hid.Attach(handle); } catch { }
            };
            Loaded += delegate { timer.Start(); if (!Quiet) View.Focus(); };
            Closing += OnClosing;
            Closed += delegate
            {
                timer.Stop();
                // Removal of the uninstaller's own folder is deferred until the window is gone.
                if (removeSelfAtEnd && UninstallDir != null) Uninstaller.RemoveSelfLater(UninstallDir);
            };
        }

        /// <summary>
        /// WM_INPUT goes to the HID reader and device changes trigger a rescan. handled is left
        /// false so WPF still processes every message.
        /// </summary>
        private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == HidPads.WmInput) hid.Input(lParam);
            else if (message == HidPads.WmInputDeviceChange) hid.Scan();
            return IntPtr.Zero;
        }

        /// <summary>
        /// Compares the foreground window with this window's handle, so this is false until
        /// SourceInitialized. If the call throws, IsActive is used instead.
        /// </summary>
        private bool InFront()
        {
            try { return handle != IntPtr.Zero && Win32.GetForegroundWindow() == handle; }
            catch { return IsActive; }
        }

        // --- the 16 ms tick: focus, music, pad -------------------------------------------
        private void Tick()
        {
            bool front = InFront();
            if (front != View.WindowActive) { View.WindowActive = front; View.InvalidateVisual(); }
            // The music is ducked while the window is not in front.
            if (front == Music.Ducked) Music.SetDucked(!front);

            double now = clock.Elapsed.TotalSeconds;
            // When the window is not in front, an empty default state is used so pad input meant
            // for another window is ignored.
            PadState s = FakePad.HasValue ? FakePad.Value
                       : front ? arbiter.Choose(XInput.Read(now), hid.Read(now, true), now)
                               : default(PadState);
            Pad(s, now);

            // Keeps repainting every tick while the view animates.
            if (View.Moving) View.InvalidateVisual();
        }

        private void Pad(PadState s, double now)
        {
            // Clearing lastButtons means that, on the next connected tick, any button still held
            // counts as newly pressed, and no direction repeat carries over.
            if (!s.Connected) { lastButtons = 0; repeatDir = 0; return; }
            ushort buttons = s.Buttons;
            // The left stick is folded into the d-pad bits: vertical and horizontal separately,
            // with positive LY as up.
            if (s.LY > Stick) buttons |= Up; else if (s.LY < -Stick) buttons |= Down;
            if (s.LX < -Stick) buttons |= PadLeft; else if (s.LX > Stick) buttons |= PadRight;
            // New presses are bits set now but not last tick: last 0x0001 and now 0x0011 give
            // 0x0010.
            ushort pressed = (ushort)(buttons & ~lastButtons);
            lastButtons = buttons;
            // Any new press switches the prompts to the pad's look and shows the focus ring.
            if (pressed != 0) { M.Device = Device.Pad; M.PadLook = s.Kind; View.ShowFocus = true; }

            if ((pressed & A) != 0) PadSelect();
            if ((pressed & B) != 0) Escape();
            if ((pressed & Y) != 0) Browse();
            if ((pressed & X) != 0) Mute();
            // Start confirms an open question; otherwise it advances the wizard.
            if ((pressed & Start) != 0) { if (M.Ask != null) PadSelect(); else Act("next"); }

            // Only one direction counts per tick, in the priority up, down, left, right.
            int dir = (buttons & Up) != 0 ? 1 : (buttons & Down) != 0 ? 2 : (buttons & PadLeft) != 0 ? 3 : (buttons & PadRight) != 0 ? 4 : 0;
            // A direction fires at once, again after 0.4 s, then every 0.12 s. Held from t = 1.0,
            // it fires at about 1.0, 1.4 and 1.52, measured on the 16 ms ticks.
            if (dir == 0) repeatDir = 0;
            else if (dir != repeatDir) { repeatDir = dir; nextRepeat = now + 0.4; Direction(dir); }
            else if (now >= nextRepeat) { nextRepeat = now + 0.12; Direction(dir); }

            // The right stick moves the volume 5 per step on the same 0.4 s and 0.12 s schedule.
            // This is suspended while a question is open or the music is off.
            int vol = s.RX > Stick ? 1 : s.RX < -Stick ? -1 : 0;
            if (vol == 0 || M.Ask != null || !M.MusicOn) volumeDir = 0;
            else if (vol != volumeDir || now >= nextVolume)
            {
                nextVolume = now + (vol != volumeDir ? 0.4 : 0.12);
                volumeDir = vol;
                M.Device = Device.Pad; M.PadLook = s.Kind;
                Music.SetVolume(Music.Volume + 5 * vol);
            }

            if (pressed != 0) View.InvalidateVisual();
        }

        /// <summary>
        /// Left and right change a focused slider or toggle; otherwise up and left move focus back,
        /// and down and right move it forward. With nothing focused, the first direction only sets
        /// a focus.
        /// </summary>
        private void Direction(int dir)
        {
            View.ShowFocus = true;
            Hot f = View.Focused;
            if (f == null) { View.EnsureFocus(); View.InvalidateVisual(); return; }
            if (dir == 3 || dir == 4)
            {
                if (f.Kind == HotKind.Slider) { Music.SetVolume(Music.Volume + (dir == 4 ? 5 : -5)); return; }
                if (f.Kind == HotKind.Toggle) { SetToggle(f.Id, dir == 4); return; }
            }
            View.MoveFocus(dir == 1 || dir == 3 ? -1 : 1);
        }

        /// <summary>
        /// While a question is open, focus is first forced onto one of its buttons. With nothing
        /// focused, A acts as next.
        /// </summary>
        private void PadSelect()
        {
            Hot f = View.Focused;
            if (M.Ask != null) { View.EnsureFocus(); f = View.Focused; }
            if (f != null) Act(f.Id); else Act("next");
        }

        // --- keyboard ----------------------------------------------------------------------
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (key == Key.F4 && (Keyboard.Modifiers & ModifierKeys.Alt) != 0) { base.OnPreviewKeyDown(e); return; }
            if (HandleKey(key, Keyboard.Modifiers)) e.Handled = true;
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Returns true when the key was used, so the caller can mark the event handled. Modifier
        /// keys alone return early and so do not switch the device to keyboard.
        /// </summary>
        public bool HandleKey(Key key, ModifierKeys mods)
        {
            if (key == Key.LeftShift || key == Key.RightShift || key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt)
                return false;
            M.Device = Device.Keyboard;
            Hot f = View.Focused;
            bool used = true;
            switch (key)
            {
                case Key.Tab: View.MoveFocus((mods & ModifierKeys.Shift) != 0 ? -1 : 1); break;
                case Key.Up: View.MoveFocus(-1); break;
                case Key.Down: View.MoveFocus(1); break;
                case Key.Left:
                case Key.Right:
                    View.ShowFocus = true;
                    if (f != null && f.Kind == HotKind.Slider) Music.SetVolume(Music.Volume + (key == Key.Right ? 5 : -5));
                    else if (f != null && f.Kind == HotKind.Toggle) SetToggle(f.Id, key == Key.Right);
                    else View.MoveFocus(key == Key.Right ? 1 : -1);
                    break;
                case Key.Enter:
                    // With a question open, Enter answers the focused button, or the question's
                    // Focus index if nothing is focused.
                    if (M.Ask != null) { View.EnsureFocus(); Act(View.Focused != null ? View.Focused.Id : "q" + M.Ask.Focus); }
                    else if (f != null && (f.Kind == HotKind.Button || f.Kind == HotKind.Primary || f.Kind == HotKind.Field || f.Kind == HotKind.Rail || f.Kind == HotKind.Mute)) Act(f.Id);
                    else Act("next");
                    break;
                case Key.Space: if (f != null) Act(f.Id); break;
                case Key.Escape: Escape(); break;
                case Key.F: Browse(); break;
                case Key.M: Mute(); break;
                default: used = false; break;
            }
            // Redraws even for unused keys, since M.Device was already set to keyboard.
            View.InvalidateVisual();
            return used;
        }

        // --- actions -------------------------------------------------------------------------
        private void Escape()
        {
            // An open question takes the cancel answer before any page handling.
            if (M.Ask != null) { Answer(M.Ask.Cancel); return; }
            switch (M.Page)
            {
                case Page.Welcome: Ask("Close Setup?", new[] { "Close", "Stay" }, 1, delegate(int a) { if (a == 0) Close(); }, false); break;
                // While installing, this opens the stop question through Back. After a rollback it
                // closes, and otherwise it does nothing.
                case Page.Install: if (M.Installing) Act("back"); else if (M.RolledBack) Close(); break;
                case Page.Done: Close(); break;
                // Removing is 1 while the uninstall runs, and closing is not allowed then.
                case Page.Uninstall: if (M.Removing != 1) Close(); break;
                default: Act("back"); break;
            }
        }

        /// <summary>
        /// Only the Disc and Folder pages have a browse action, and none applies while a question
        /// is open.
        /// </summary>
        private void Browse()
        {
            if (M.Ask != null) return;
            if (M.Page == Page.Disc) Act("browse_iso");
            else if (M.Page == Page.Folder) Act("browse_dir");
        }

        private void Mute() { if (M.MusicOn) Music.ToggleMute(); }

        /// <summary>
        /// Focus starts on the cancel button, so Enter, A or Start pressed right after the question
        /// opens picks cancel. Button i has the id "q" + i, which Act routes to Answer.
        /// </summary>
        private void Ask(string text, string[] buttons, int cancel, Action<int> answer, bool danger = false)
        {
            M.Ask = new Question { Text = text, Buttons = buttons, Cancel = cancel, Focus = cancel, Answer = answer, Danger = danger };
            View.FocusId = "q" + cancel;
            View.InvalidateVisual();
        }

        /// <summary>
        /// The question is cleared before its callback runs, so the callback can open a new
        /// question without it being wiped.
        /// </summary>
        private void Answer(int i)
        {
            Question q = M.Ask;
            M.Ask = null;
            View.FocusId = null;
            View.InvalidateVisual();
            if (q != null && q.Answer != null) q.Answer(i);
        }

        private void SetToggle(string id, bool on)
        {
            switch (id)
            {
                // The HD toggle only changes when M.HasHd is true.
                case "toggle_hd": if (M.HasHd) M.HdLoading = on; break;
                case "toggle_desktop": M.Desktop = on; break;
                case "toggle_startmenu": M.StartMenu = on; break;
                case "toggle_launch": M.Launch = on; break;
                case "toggle_removeall": M.RemoveAll = on; break;
            }
            View.InvalidateVisual();
        }

        /// <summary>
        /// Unknown ids read as false, and SetToggle ignores them.
        /// </summary>
        private bool ToggleValue(string id)
        {
            switch (id)
            {
                case "toggle_hd": return M.HdLoading;
                case "toggle_desktop": return M.Desktop;
                case "toggle_startmenu": return M.StartMenu;
                case "toggle_launch": return M.Launch;
                case "toggle_removeall": return M.RemoveAll;
            }
            return false;
        }

        public void Act(string id)
        {
            if (id == null) return;
            // With a question open, every id except "q<n>" is swallowed; "q1" gives Answer(1). A
            // non-numeric suffix makes int.Parse throw.
            if (M.Ask != null) { if (id.StartsWith("q")) Answer(int.Parse(id.Substring(1))); return; }
            if (id.StartsWith("toggle_")) { SetToggle(id, !ToggleValue(id)); return; }
            // "railN" jumps only back to an earlier step, and never during an install or from the
            // Done page. With StepIndex 3, "rail1" goes to (Page)1, so N is taken as the page
            // value.
            if (id.StartsWith("rail"))
            {
                int n = int.Parse(id.Substring(4));
                if (!M.Installing && n < M.StepIndex && M.Page != Page.Done) Go((Page)n);
                return;
            }
            switch (id)
            {
                case "next": Next(); break;
                case "back": Back(); break;
                case "browse_iso":
                case "path_iso": PickIso(); break;
                case "browse_disc_folder": PickDiscFolder(); break;
                case "browse_dir":
                case "path_dir": PickDir(); break;
                case "check_again": CheckFolder(); break;
                case "show_log": ShowLog(); break;
                case "mute": Mute(); break;
            }
            View.InvalidateVisual();
        }

        /// <summary>
        /// M.Furthest takes the StepIndex read after the page changes. Message is cleared here, so
        /// callers that want a message set it after Go.
        /// </summary>
        private void Go(Page page)
        {
            M.Page = page;
            M.Furthest = Math.Max(M.Furthest, M.StepIndex);
            M.Message = null;
            View.PageChanged();
            // Entering the Disc page with no disc chosen reuses the remembered disc if its file or
            // folder still exists.
            if (page == Page.Disc && string.IsNullOrEmpty(M.DiscPath))
            {
                // Reuse the last disc if it is still there.
                string last = Remembered.GetText("LastIso");
                if (!string.IsNullOrEmpty(last) && (File.Exists(last) || Directory.Exists(last))) CheckDisc(last);
            }
            // Every visit to the Folder page starts a fresh background folder check.
            if (page == Page.Folder) CheckFolder();
        }

        /// <summary>
        /// Each page has its own gate. Welcome stays put while M.Damaged is set, and Disc and
        /// Folder wait for their checks to pass.
        /// </summary>
        private void Next()
        {
            switch (M.Page)
            {
                case Page.Welcome:
                    if (M.Damaged == null) Go(Page.Disc);
                    break;
                case Page.Disc:
                    if (M.DiscOk) Go(Page.Folder);
                    break;
                case Page.Folder:
                    // Runs Folder.Check again synchronously and moves on only if that fresh result
                    // is Ok, and the result also replaces M.Folder.
                    if (M.FolderOk) { FolderCheck f = Folder.Check(M.Dir, M.Need, true, true); M.Folder = f; if (f.Ok) Go(Page.Options); }
                    break;
                case Page.Options:
                    StartInstall();
                    break;
                case Page.Install:
                    if (M.RolledBack) Close();
                    break;
                case Page.Done:
                    // Done starts the launcher only when the install did not fail and Launch is
                    // on; otherwise it closes.
                    if (!M.Failed && M.Launch) Play(); else Close();
                    break;
                case Page.Uninstall:
                    // Removing is 0 before start, 1 while running, 2 after success and 3 after
                    // failure.
                    if (M.Removing == 0)
                    {
                        // Choosing Keep only turns RemoveAll off; removal then waits for another
                        // next.
                        if (M.RemoveAll) Ask("Delete the saves too?", new[] { "Delete", "Keep" }, 1, delegate(int a) { if (a == 0) StartRemove(); else { M.RemoveAll = false; View.InvalidateVisual(); } }, true);
                        else StartRemove();
                    }
                    else if (M.Removing >= 2) Close();
                    break;
            }
        }

        private void Back()
        {
            switch (M.Page)
            {
                case Page.Welcome: Close(); break;
                case Page.Disc: Go(Page.Welcome); break;
                case Page.Folder: Go(Page.Disc); break;
                case Page.Options: Go(Page.Folder); break;
                case Page.Install:
                    // Stop only sets the Cancel flag; the outcome arrives later through
                    // InstallEnded as Exit.Cancelled.
                    if (M.Installing) Ask("Stop the installation?", new[] { "Stop", "Keep going" }, 1, delegate(int a) { if (a == 0 && installer != null) installer.Cancel = true; }, true);
                    break;
                case Page.Uninstall: if (M.Removing != 1) Close(); break;
                case Page.Done: break;
            }
        }

        // --- the disc ------------------------------------------------------------------------
        public void CheckDisc(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            M.DiscPath = path;
            M.Checking = true;
            M.Disc = null;
            M.SetPictures(null);
            View.InvalidateVisual();
            int mine = ++discRun;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Stopwatch t = Stopwatch.StartNew();
                DiscResult r = Disc.Check(path, true);
                Log.Line("disc " + r.Path + ": " + (r.Ok ? "accepted" : r.Verdict + " (" + r.Message + ")") + ", id " + (r.Id.Length > 0 ? r.Id : "-") + ", BOOT.BIN " + r.BootSize + " bytes fnv1a64 " + r.BootHash.ToString("x16") + ", " + t.ElapsedMilliseconds + " ms");
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Two quick drops start runs 1 and 2, and the result of run 1 is discarded
                    // here.
                    if (mine != discRun) return;   // a newer check started since
                    M.Checking = false;
                    M.Disc = r;
                    M.DiscPath = r.Path;
                    if (r.Ok)
                    {
                        // Only an accepted disc shows its pictures and starts music for the
                        // payload and disc; a rejected one fades the music out.
                        M.SetPictures(r);
                        Music.StartFor(payload, r.Path);
                    }
                    else Music.Stop(0.3);
                    View.InvalidateVisual();
                }));
            });
        }

        private void PickIso()
        {
            OpenFileDialog d = new OpenFileDialog { Title = "Choose the .iso file of the disc", Filter = "PSP disc image (*.iso)|*.iso|All files (*.*)|*.*", CheckFileExists = true };
            // The dialog opens in the current disc's folder only when that path is an existing
            // file. Errors from bad paths are ignored.
            try { if (!string.IsNullOrEmpty(M.DiscPath) && File.Exists(M.DiscPath)) d.InitialDirectory = Path.GetDirectoryName(M.DiscPath); }
            catch { }
            if (d.ShowDialog(this) == true) CheckDisc(d.FileName);
        }

        private void PickDiscFolder()
        {
            string p = FolderPicker.Show(handle, "Choose the folder of the disc");
            if (p != null) CheckDisc(p);
        }

        /// <summary>
        /// Fills in a default folder first. Dir and Need are copied before queuing, so the worker
        /// checks that snapshot even if M.Dir changes. A non-empty f.Dir replaces M.Dir.
        /// </summary>
        public void CheckFolder()
        {
            if (string.IsNullOrEmpty(M.Dir)) M.Dir = DefaultDir();
            M.FolderChecking = true;
            string d = M.Dir;
            long need = M.Need;
            int mine = ++folderRun;
            ThreadPool.QueueUserWorkItem(delegate
            {
                FolderCheck f = Folder.Check(d, need, true, true);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (mine != folderRun) return;
                    M.FolderChecking = false;
                    M.Folder = f;
                    if (f.Dir.Length > 0) M.Dir = f.Dir;
                    View.InvalidateVisual();
                }));
            });
            View.InvalidateVisual();
        }

        /// <summary>
        /// Prefers the remembered folder when it still holds an install; otherwise uses
        /// Env.DefaultDir.
        /// </summary>
        public static string DefaultDir()
        {
            string last = Remembered.GetText("LastFolder");
            if (!string.IsNullOrEmpty(last) && Folder.HoldsInstall(last)) return last;
            return Env.DefaultDir;
        }

        /// <summary>
        /// A chosen folder that exists, is not an install, has entries and is not already named
        /// Env.FolderName gets that name appended. D:\Games with other content becomes D:\Games\
        /// plus FolderName, while an empty or missing folder is used as-is. TrimEnd lets
        /// "D:\Games\" yield the name Games.
        /// </summary>
        private void PickDir()
        {
            string p = FolderPicker.Show(handle, "Choose the folder");
            if (p == null) return;
            if (Directory.Exists(p) && !Folder.HoldsInstall(p) && Directory.EnumerateFileSystemEntries(p).Any()
                && !string.Equals(Path.GetFileName(p.TrimEnd('\\')), Env.FolderName, StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(p, Env.FolderName);
            M.Dir = p;
            CheckFolder();
        }

        // --- install --------------------------------------------------------------------------
        private void StartInstall()
        {
            // Without a payload there is nothing to install, and next on Options does nothing.
            if (payload == null) return;
            InstallOptions o = new InstallOptions
            {
                Dir = M.Dir, Disc = M.Disc != null ? M.Disc.Path : M.DiscPath,
                HdLoading = M.HdLoading && M.HasHd, Desktop = M.Desktop, StartMenu = M.StartMenu, Launch = M.Launch,
            };
            installer = new Installer(payload, o);
            M.Updating = M.Update;
            M.Installing = true;
            M.RolledBack = false;
            M.Done = 0;
            // Used only until the first progress report sets the real total; never below 1.
            M.Total = Math.Max(1, installer.Need - 52428800L);
            M.Current = "";
            Go(Page.Install);

            // Reports that name a file are dropped if one was shown under 50 ms ago, unless done
            // has reached total. Reports with an empty file name always pass.
            long lastShown = -1;
            installer.Progress = delegate(long done, long total, string file)
            {
                long now = Environment.TickCount;
                if (file.Length > 0 && now - lastShown < 50 && done < total) return;
                lastShown = now;
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    M.Done = done;
                    M.Total = Math.Max(1, total);
                    if (file.Length > 0) M.Current = file;
                    View.InvalidateVisual();
                }));
            };
            // A background thread, so it does not keep the process alive.
            new Thread(delegate()
            {
                InstallResult r = installer.Run();
                Dispatcher.BeginInvoke(new Action(delegate { InstallEnded(r); }));
            }) { IsBackground = true, Name = "install" }.Start();
        }

        private void InstallEnded(InstallResult r)
        {
            M.Installing = false;
            installer = null;
            // Clears a stop question still open when the install finishes.
            M.Ask = null;
            ExitCode = r.Code;
            // A cancelled install stays on the Install page as rolled back, where next or Escape
            // closes.
            if (r.Code == Exit.Cancelled)
            {
                M.RolledBack = true;
                View.InvalidateVisual();
                return;
            }
            M.Result = r;
            if (r.Code == Exit.NoSpace || r.Code == Exit.Running || r.Code == Exit.FolderRefused)
            {
                // Back to the folder page, which shows why and lets the user pick again.
                M.Result = null;
                Go(Page.Folder);
                // Set after Go, because Go clears M.Message.
                M.Message = r.Message;
                return;
            }
            Go(Page.Done);
        }

        private void Play()
        {
            // Uses the folder the installer reports, falling back to M.Dir.
            string dir = M.Result != null ? M.Result.Dir : M.Dir;
            string exe = Path.Combine(dir, "ChiliConCarnageLauncher.exe");
            Music.StopNow(0.5);
            try
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir });
                Log.Line("started " + exe);
            }
            catch (Exception e) { Log.Error("could not start the launcher: " + e.Message); }
            // Closes whether or not the launcher started; failures only go to the log.
            Close();
        }

        private void ShowLog()
        {
            // Runs Notepad from the system folder with the log path quoted.
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"), Util.Quote(Log.File)) { UseShellExecute = false }); }
            catch (Exception e) { Log.Line("could not open the log: " + e.Message); }
        }

        // --- uninstall -------------------------------------------------------------------------
        private void StartRemove()
        {
            // Setting Removing to 1 blocks Escape, Back and closing until the result arrives.
            M.Removing = 1;
            M.Done = 0;
            M.Total = 1;
            View.InvalidateVisual();
            // UninstallDir and RemoveAll are copied, so the worker uses the values from when
            // removal started.
            string dir = UninstallDir;
            bool all = M.RemoveAll;
            new Thread(delegate()
            {
                UninstallResult r = Uninstaller.Run(dir, all, delegate(int n, int total)
                {
                    Dispatcher.BeginInvoke(new Action(delegate { M.Done = n; M.Total = Math.Max(1, total); View.InvalidateVisual(); }));
                });
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    ExitCode = r.Code;
                    M.Removing = r.Code == 0 ? 2 : 3;
                    M.RemoveMessage = r.Message;
                    M.Kept = r.Kept;
                    if (r.Code == 0) removeSelfAtEnd = true;
                    View.InvalidateVisual();
                }));
            }) { IsBackground = true, Name = "uninstall" }.Start();
        }

        // --- closing ---------------------------------------------------------------------------
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (closeNow) return;
            if (M.Installing) { e.Cancel = true; if (M.Ask == null) Back(); return; }
            if (M.Removing == 1) { e.Cancel = true; return; }
            // A second close request during the fade finds closing already set and is not
            // cancelled, so the window closes at once.
            if (closing) return;
            closing = true;
            if (Music.Playing)
            {
                // Let the music fade out first, then close.
                e.Cancel = true;
                // The fade runs on a pool thread, then Close is posted back with closeNow set so
                // it passes straight through. When no music plays, the window closes immediately.
                ThreadPool.QueueUserWorkItem(delegate { Music.StopNow(0.3); Dispatcher.BeginInvoke(new Action(delegate { closeNow = true; Close(); })); });
            }
        }
    }
}
