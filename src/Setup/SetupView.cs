/*
 * Draws the whole installer and uninstaller as one element, with no child controls, on a fixed
 * 1024 by 640 logical canvas that is scaled and centred in whatever window size it gets. Each
 * OnRender pass rebuilds the list of hot regions while it paints. The mouse, wheel, drag-and-drop
 * and keyboard-focus code all hit-test or search that list, so it always describes the last frame
 * drawn. Clicks, slider drags and dropped files leave through the Activated, SliderMoved and
 * Dropped delegates. The view itself writes only the model's Device and DragOver. Callers must
 * call PageChanged after the model's Page changes to start the page and rail transitions, and can
 * poll Moving to learn whether the picture still changes with time.
 */
using ChiliLauncher;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ChiliSetup
{
    /// <summary>
    /// Keeps little state of its own beyond hover, press, focus, layout transform and animation
    /// timestamps; everything shown on screen is read from the model on each render.
    /// </summary>
    public sealed class SetupView : FrameworkElement
    {
        /// <summary>
        /// Logical canvas size; every coordinate used by the drawing methods below is in this
        /// space, before the letterbox transform.
        /// </summary>
        public const double W = 1024, H = 640;

        /// <summary>
        /// Read on every render; the input handlers write only its Device and DragOver members.
        /// </summary>
        public readonly SetupModel M;

        /// <summary>
        /// When set, Now stops at StaticTime, Moving reports false, the display DPI is not read,
        /// and the focus pulse and progress flames stop animating.
        /// </summary>
        public bool Static;
        /// <summary>
        /// Seconds since construction, or the constant StaticTime; every fade, slide and pulse is
        /// computed from differences against this value.
        /// </summary>
        public double Now { get { return Static ? StaticTime : clock.Elapsed.TotalSeconds; } }
        public double StaticTime = 1.3;
        /// <summary>
        /// Started in the field initialiser, so time counts from when the view is built, not from
        /// when it is first shown.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Focus is kept as an id rather than a Hot because the list is rebuilt on each render; the
        /// new frame's hot with the same id takes the focus. ShowFocus decides whether the ring is
        /// drawn at all: keyboard movement sets it and a mouse press clears it.
        /// </summary>
        public string FocusId;
        public bool ShowFocus;

        /// <summary>
        /// When false, Moving reports false and the progress flames are drawn at the fixed time 1.3
        /// instead of animating.
        /// </summary>
        public bool WindowActive = true;

        /// <summary>
        /// Each delegate starts as an empty method, so the handlers can invoke them without
        /// checking for null.
        /// </summary>
        public Action<string> Activated = delegate { };
        public Action<string, double> SliderMoved = delegate { };
        public Action<string> Dropped = delegate { };

        /// <summary>
        /// Held as ids for the same reason as FocusId: the Hot objects are replaced on every
        /// render.
        /// </summary>
        string hoverId, pressedId;
        bool dragging;

        /// <summary>
        /// Reads the field on each call, so after a render it returns the new list, not the one
        /// from an earlier frame.
        /// </summary>
        public IList<Hot> Hots { get { return hots; } }
        List<Hot> hots = new List<Hot>();

        /// <summary>
        /// The letterbox transform from the last render; ToLogical inverts it. Before the first
        /// render it is the identity, with scale 1 and no offset.
        /// </summary>
        double ox, oy, scale = 1;

        /// <summary>
        /// Cached backdrop bitmap and the pixel size it was made for; EnsureBackdrop rebuilds it
        /// only when the window's pixel size changes noticeably.
        /// </summary>
        BitmapSource backdrop;
        int backdropW, backdropH;

        /// <summary>
        /// The labels last drawn on the "next" and "back" buttons, recorded by Button, so Prompts
        /// can reuse them for its hints.
        /// </summary>
        string nextLabel = "Next";
        string backLabel = "Back";

        /// <summary>
        /// Focusable lets the element take keyboard focus, and AllowDrop is needed for the
        /// drag-and-drop handlers to fire.
        /// </summary>
        public SetupView(SetupModel m)
        {
            M = m;
            // Starting from the model's current page means a PageChanged call made before any
            // navigation does nothing.
            shownPage = m.Page;
            Focusable = true;
            FocusVisualStyle = null;
            AllowDrop = true;
            SnapsToDevicePixels = true;
        }

        /// <summary>
        /// Starting at -10 puts the initial page fade and rail slide about ten seconds in the past,
        /// so the first frame draws them already finished. railFrom is the rail step the pointer
        /// slides away from.
        /// </summary>
        double pageAt = -10, railAt = -10, railFrom;
        Page shownPage;

        /// <summary>
        /// Starts the transitions for a page change. It does nothing if the page is unchanged, so
        /// calling it more than once is harmless.
        /// </summary>
        public void PageChanged()
        {
            if (shownPage == M.Page)
            {
                return;
            }
            // Must be read before shownPage is overwritten, because the rail pointer slides from
            // the old step to the new one.
            railFrom = StepOf(shownPage);
            shownPage = M.Page;
            pageAt = Now;
            railAt = Now;
            // The old page's ids mean nothing on the new page, so focus is dropped; EnsureFocus or
            // MoveFocus can pick a new one after the next render.
            FocusId = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Maps a page to its row on the step rail. Uninstall goes to row 0; any other page uses
        /// its enum number capped at 5, so a page numbered 6 shares row 5.
        /// </summary>
        static int StepOf(Page p)
        {
            return p == Page.Uninstall ? 0 : Math.Min(5, (int)p);
        }

        /// <summary>
        /// True while the picture depends on time or on live progress: the 0.2 s after a page
        /// change (longer than the 0.12 s card fade and the 0.15 s rail slide), an install or
        /// removal in progress, a pulsing pad focus ring, or a disc or folder check underway.
        /// </summary>
        public bool Moving
        {
            get
            {
                if (Static || !WindowActive)
                {
                    return false;
                }
                var t = Now;
                if (t - pageAt < 0.2 || t - railAt < 0.2)
                {
                    return true;
                }
                if (M.Page == Page.Install && M.Installing)
                {
                    return true;
                }
                if (M.Page == Page.Uninstall && M.Removing == 1)
                {
                    return true;
                }
                if (ShowFocus && M.Device == Device.Pad && FocusId != null)
                {
                    return true;
                }
                if (M.Checking || M.FolderChecking)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Undoes the letterbox transform. In a 1200 by 640 window, scale is 1 and ox is (1200 -
        /// 1024) / 2 = 88, so window point (88, 0) maps to logical (0, 0). In a 2048 by 1280
        /// window, scale is 2 and window (200, 100) maps to (100, 50).
        /// </summary>
        public Point ToLogical(Point p)
        {
            return new Point((p.X - ox) / scale, (p.Y - oy) / scale);
        }

        /// <summary>
        /// Searches from the end because hots added later are drawn later; the dialog's choices,
        /// added last, therefore win over page hots beneath them.
        /// </summary>
        Hot HitTest(Point logical)
        {
            for (int i = hots.Count - 1; i >= 0; i--)
            {
                if (hots[i].R.Contains(logical))
                {
                    return hots[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first hot with the id, or null. The lookup only covers the last render's
        /// list.
        /// </summary>
        public Hot Find(string id)
        {
            return hots.FirstOrDefault(delegate(Hot h) { return h.Id == id; });
        }

        /// <summary>
        /// While a slider is dragged, every move reports a new position and hover tracking is
        /// skipped. Otherwise the hover id is updated, with a redraw only when it changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = ToLogical(e.GetPosition(this));
            if (dragging && pressedId != null)
            {
                var s = Find(pressedId);
                if (s != null && s.Kind == HotKind.Slider)
                {
                    // The value is the pointer's fraction across the hot's rectangle and is not
                    // clamped. For a hot at X 72 and 132 wide, pointer X 138 gives 0.5; pointer X
                    // beyond either end gives a value below 0 or above 1.
                    SliderMoved(s.Id, (p.X - s.R.X) / s.R.Width);
                }
                return;
            }
            Hot h = HitTest(p);
            // Disabled hots take part in hit-testing but never become hovered, so they show
            // neither highlight nor hand cursor.
            string id = h != null && h.Enabled ? h.Id : null;
            if (id != hoverId)
            {
                hoverId = id;
                InvalidateVisual();
            }
            Cursor = id != null ? Cursors.Hand : null;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverId != null)
            {
                hoverId = null;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Any mouse press switches the model to mouse input and hides the focus ring, even when it
        /// misses every hot.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            M.Device = Device.Mouse;
            ShowFocus = false;
            var p = ToLogical(e.GetPosition(this));
            Hot h = HitTest(p);
            if (h == null || !h.Enabled)
            {
                InvalidateVisual();
                return;
            }
            pressedId = h.Id;
            FocusId = h.Id;
            if (h.Kind == HotKind.Slider)
            {
                dragging = true;
                // Capturing the mouse makes the button-up and any drag moves arrive here even if
                // the pointer leaves the element.
                CaptureMouse();
                // A slider jumps to the pressed point at once, using the same fraction as
                // OnMouseMove.
                SliderMoved(h.Id, (p.X - h.R.X) / h.R.Width);
            }
            else
            {
                CaptureMouse();
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Press state is copied and cleared before anything else, so later events see a clean
        /// state even if Activated raises or triggers a re-render.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var pressed = pressedId;
            var wasDragging = dragging;
            pressedId = null;
            dragging = false;
            ReleaseMouseCapture();
            Hot h = HitTest(ToLogical(e.GetPosition(this)));
            // Fires only for a click released over the same enabled hot that was pressed; moving
            // off before release cancels it, and a slider drag never counts as a click.
            if (!wasDragging && pressed != null && h != null && h.Id == pressed && h.Enabled)
            {
                Activated(pressed);
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Over the volume slider or the mute button, each wheel notch moves the volume by 5
        /// points, by the sign of Delta only. The value is divided by 100 to match the drag
        /// fraction: volume 40 scrolled up sends 0.45.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var h = HitTest(ToLogical(e.GetPosition(this)));
            if (h != null && (h.Kind == HotKind.Slider || h.Kind == HotKind.Mute))
            {
                if (M.MusicOn)
                {
                    // Always reports under the "volume" id, even when the wheel is over the mute
                    // button.
                    SliderMoved("volume", (M.Volume + (e.Delta > 0 ? 5 : -5)) / 100.0);
                }
            }
        }

        /// <summary>
        /// Enter and Over share one check, so the accepted effect is recomputed as the drag moves.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            DragFeedback(e, true);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            DragFeedback(e, true);
        }

        /// <summary>
        /// Clears the highlight the drag set; leaving needs no data check.
        /// </summary>
        protected override void OnDragLeave(DragEventArgs e)
        {
            M.DragOver = false;
            InvalidateVisual();
        }

        /// <summary>
        /// A drop is accepted only on the disc page, only when file-drop data is present, and only
        /// while no dialog is open. The model is written and the view redrawn only when the
        /// highlight state actually flips.
        /// </summary>
        void DragFeedback(DragEventArgs e, bool over)
        {
            bool ok = M.Page == Page.Disc && e.Data.GetDataPresent(DataFormats.FileDrop) && M.Ask == null;
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (M.DragOver != (ok && over))
            {
                M.DragOver = ok && over;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Checks the page and the dialog again, because a drop arrives through its own event; the
        /// data format is checked by the cast and the length test.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            M.DragOver = false;
            InvalidateVisual();
            if (M.Page != Page.Disc || M.Ask != null)
            {
                return;
            }
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                // Only the first dropped path is passed on; any others are ignored.
                Dropped(files[0]);
            }
        }

        /// <summary>
        /// Tab order is every enabled hot, sorted by Order. While a dialog is open only its Choice
        /// hots count, so focus cannot leave it. With the orders used below, focus runs through the
        /// page controls (100s), the music controls (200s), back and next (300, 310) and the rail
        /// (400s).
        /// </summary>
        public List<Hot> FocusOrder()
        {
            return hots.Where(delegate(Hot h) { return h.Enabled && (M.Ask == null || h.Kind == HotKind.Choice); }).OrderBy(delegate(Hot h) { return h.Order; }).ToList();
        }

        /// <summary>
        /// Moves focus by delta through FocusOrder, wrapping at both ends, and turns the ring on.
        /// </summary>
        public void MoveFocus(int delta)
        {
            var list = FocusOrder();
            if (list.Count == 0)
            {
                return;
            }
            int i = list.FindIndex(delegate(Hot h) { return h.Id == FocusId; });
            if (i < 0)
            {
                // With no current focus, starting one short of the default makes the first step
                // land on the default item. With 5 items and default 2, delta +1 starts at 1 and
                // lands on 2, and delta -1 starts at 3 and also lands on 2.
                i = delta > 0 ? DefaultFocusIndex(list) - 1 : DefaultFocusIndex(list) + 1;
            }
            // Wraps negative indices too: index 0 with delta -1 over 5 items gives ((-1 % 5) + 5)
            // % 5 = 4.
            i = ((i + delta) % list.Count + list.Count) % list.Count;
            FocusId = list[i].Id;
            ShowFocus = true;
            InvalidateVisual();
        }

        /// <summary>
        /// The default is the primary button, or in a dialog the choice whose index is Ask.Focus.
        /// Choice ids are "q" plus the button index, as built in Dialog. A missing match gives -1,
        /// which becomes 0.
        /// </summary>
        int DefaultFocusIndex(List<Hot> list)
        {
            int primary = list.FindIndex(delegate(Hot h) { return h.Kind == HotKind.Primary; });
            if (M.Ask != null)
            {
                primary = list.FindIndex(delegate(Hot h) { return h.Id == "q" + M.Ask.Focus; });
            }
            return Math.Max(0, primary);
        }

        /// <summary>
        /// Null when nothing is focused, when the focused id is not in the latest frame, or when
        /// that hot is disabled.
        /// </summary>
        public Hot Focused
        {
            get
            {
                var h = FocusId != null ? Find(FocusId) : null;
                return h != null && h.Enabled ? h : null;
            }
        }

        /// <summary>
        /// Picks the default focus only if none is valid. It does not set ShowFocus, so no ring
        /// appears until focus is moved explicitly.
        /// </summary>
        public void EnsureFocus()
        {
            if (Focused != null)
            {
                return;
            }
            var list = FocusOrder();
            if (list.Count > 0)
            {
                FocusId = list[DefaultFocusIndex(list)].Id;
            }
        }

        /// <summary>
        /// Sizes the backdrop in device pixels, capped at 1600 wide with the height scaled to
        /// match. A 1280 by 800 window at 1.5 PixelsPerDip is 1920 pixels wide, so k is 1600 / 1920
        /// ≈ 0.833, giving 1600 by 1000. Each side is at least 16.
        /// </summary>
        void EnsureBackdrop(double w, double h, double dpi)
        {
            double k = Math.Min(1.0, 1600.0 / Math.Max(1, w * dpi));
            int cw = Math.Max(16, (int)Math.Round(w * dpi * k));
            int ch = Math.Max(16, (int)Math.Round(h * dpi * k));
            // A change of fewer than 3 pixels on both sides reuses the cached bitmap, so small
            // resizes do not rebuild it.
            if (backdrop != null && Math.Abs(cw - backdropW) < 3 && Math.Abs(ch - backdropH) < 3)
            {
                return;
            }
            backdrop = Backdrop.Render(cw, ch, null);
            backdropW = cw;
            backdropH = ch;
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // The next render reads the new PixelsPerDip and resizes the backdrop to match.
            InvalidateVisual();
        }

        /// <summary>
        /// Registers a hot for the current frame. Call order matters, since HitTest gives later
        /// hots priority.
        /// </summary>
        Hot Add(string id, Rect r, HotKind kind, int order, bool enabled = true)
        {
            var h = new Hot { Id = id, R = r, Kind = kind, Order = order, Enabled = enabled };
            hots.Add(h);
            return h;
        }

        bool IsHover(string id) { return hoverId == id; }
        /// <summary>
        /// A press shows only while the pointer is still over the pressed hot, matching the release
        /// rule in OnMouseLeftButtonUp.
        /// </summary>
        bool IsPressed(string id) { return pressedId == id && hoverId == id; }
        bool IsFocus(string id) { return ShowFocus && FocusId == id; }

        /// <summary>
        /// Lets a caller render into a context of its own. The element still needs a laid-out size,
        /// because OnRender returns early below 1 by 1.
        /// </summary>
        public void Paint(DrawingContext dc)
        {
            OnRender(dc);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double winW = ActualWidth, winH = ActualHeight;
            if (winW < 1 || winH < 1)
            {
                return;
            }
            // Your monitor and your windowing system decide what an
            // inch is. Read it.
            if (!Static)
            {
                try
                {
                    // The DPI is read only once the element is connected to a presentation source;
                    // any exception leaves the value Tx.PixelsPerDip already had.
                    if (PresentationSource.FromVisual(this) != null)
                    {
                        Tx.PixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                    }
                }
                catch
                {
                }
            }

            // The same rectangle whatever the monitor; letterboxed in
            // whatever shape the window is.
            scale = Math.Min(winW / W, winH / H);
            // scale fits the whole canvas and ox, oy centre it. A 1280 by 720 window gives scale
            // min(1.25, 1.125) = 1.125, a 1152 by 720 canvas, ox 64 and oy 0.
            ox = (winW - W * scale) / 2;
            oy = (winH - H * scale) / 2;

            EnsureBackdrop(winW, winH, Tx.PixelsPerDip);

            // A solid fill laid under the backdrop.
            dc.DrawRectangle(Pal.B(Pal.RustDark), null, new Rect(0, 0, winW, winH));

            // Stretched over the whole window.
            dc.DrawImage(backdrop, new Rect(0, 0, winW, winH));

            // Everything drawn until the matching Pop uses logical coordinates.
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, ox, oy));
            // A new list, not a cleared one, so a list obtained earlier through Hots keeps
            // describing the previous frame.
            hots = new List<Hot>();

            double t = Now;
            // Order matters. BottomBar must run before Prompts, which looks up the "next" and
            // "back" hots and labels made in the same frame. Dialog runs last so its dimming
            // covers everything and its choices sit on top for hit-testing.
            Header(dc);
            if (M.Uninstaller)
            {
                Emblem(dc);
            }
            else
            {
                Rail(dc, t);
            }
            Card(dc, t);
            BottomBar(dc, t);
            Prompts(dc);
            if (M.Ask != null)
            {
                Dialog(dc, t);
            }

            dc.Pop();
        }

        // --- Chrome ----------------------------------------------------

        void Header(DrawingContext dc)
        {
            // The "PC" tag is placed 12 units after the measured width of the title, so it follows
            // the title's actual length. The disc icon is shown only in the installer and only
            // once the model has one.
            Art.CrossedChilies(dc, 26, 30, 62, false);
            Tx.Outlined(dc, "CHILI CON CARNAGE", Faces.Display, 44, 100, 18, Pal.LogoFill, 4, 3, 4, 0.6);
            double w = Tx.Width("CHILI CON CARNAGE", Faces.Display, 44);
            Tx.Outlined(dc, "PC", Faces.Display, 26, 100 + w + 12, 36, Pal.B(Pal.Chili), 3, 2, 3, 0.5);
            Tx.DrawRight(dc, M.Version, Faces.Numbers, 16, Pal.B(Pal.Gold), 1000, 22);
            if (M.Icon0 != null && !M.Uninstaller)
            {
                var r = new Rect(928, 50, 72, 40);
                dc.DrawRoundedRectangle(Pal.B(Pal.Ink, 0.55), null, new Rect(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4), 4, 4);
                var g = new DrawingGroup();
                RenderOptions.SetBitmapScalingMode(g, BitmapScalingMode.HighQuality);
                g.Children.Add(new ImageDrawing(M.Icon0, r));
                dc.DrawDrawing(g);
            }
        }

        void Emblem(DrawingContext dc)
        {
            Art.Emblem(dc, 137, 300, 92);
        }

        /// <summary>
        /// Draws the numbered steps and the pointer that slides between them. g is the fraction of
        /// the 0.15 s slide, eased by smoothstep g²(3 - 2g): 0.25 becomes 0.156 and 0.5 stays 0.5,
        /// so the pointer starts and ends slowly.
        /// </summary>
        void Rail(DrawingContext dc, double t)
        {
            int step = StepOf(M.Page);
            // While installing and on the Install and Done pages, no step is clickable.
            bool noRail = M.Installing || M.Page == Page.Install || M.Page == Page.Done;
            double g = Math.Min(1, (t - railAt) / 0.15);
            g = g * g * (3 - 2 * g);
            double at = railFrom + (step - railFrom) * g;

            bool allGreen = M.Page == Page.Done && !M.Failed;
            bool lastBroken = M.Page == Page.Done && M.Failed;
            int last = SetupModel.Steps.Length - 1;
            for (int i = 0; i < SetupModel.Steps.Length; i++)
            {
                double ry = 140 + i * 56;
                // Steps before the current one count as done, except that on a failed Done page
                // the next-to-last step is not. On a successful Done page the last step is done as
                // well.
                bool done = (i < step && !(lastBroken && i == last - 1)) || (allGreen && i == last);
                // Only earlier steps, and only those not beyond the model's Furthest, become rail
                // hots, with orders 400 plus the row.
                bool can = !noRail && i < step && !(i > M.Furthest);
                var col = i == step ? Pal.Gold : done ? Pal.HotOrange : Pal.A(Pal.Cream, 0.42);
                var hr = new Rect(24, ry - 6, 226, 44);
                if (can)
                {
                    var h = Add("rail" + i, hr, HotKind.Rail, 400 + i);
                    if (IsHover(h.Id))
                    {
                        dc.DrawRoundedRectangle(Pal.B(Pal.Cream, 0.07), null, hr, 8, 8);
                    }
                    if (IsFocus(h.Id))
                    {
                        FocusRing(dc, hr, 8, t);
                    }
                }
                // The current step gets no check mark except when everything succeeded.
                if (done && (!(i == step) || allGreen))
                {
                    Art.Check(dc, 30, ry + 7, 18, Pal.ChalkGreen, true);
                }
                Tx.Outlined(dc, SetupModel.Steps[i], Faces.Display, 20, 60, ry, Pal.B(col), 2.5, 1.5, 2, 0.45);
            }
            // Rows are 56 units apart from y 140; at is fractional during the slide, so the
            // pointer moves between rows smoothly.
            double ay = 140 + at * 56 + 7;
            if (!allGreen)
            {
                Art.Pointer(dc, 32, ay, 18, Pal.Gold);
            }
        }

        /// <summary>
        /// The card's area in logical coordinates, public so other code can place things relative
        /// to it.
        /// </summary>
        public static readonly Rect CardRect = new Rect(270, 116, 730, 424);

        /// <summary>
        /// Draws the card and its optional background picture, then the current page with a
        /// fade-in.
        /// </summary>
        void Card(DrawingContext dc, double t)
        {
            var g = Backdrop.Card(CardRect);
            dc.DrawGeometry(Pal.B(Pal.Soot, 0.78), Pal.P(Pal.Ink, 2, 0.6), g);

            // Dropping a file on it glows the card.
            if (M.DragOver)
            {
                dc.DrawGeometry(null, Pal.P(Pal.Gold, 3, 1.0), g);
            }

            if (M.Pic1 != null && M.Page != Page.Welcome && !M.Uninstaller)
            {
                dc.PushClip(g);
                var pr = new Rect(556, 288, 444, 252);
                // soft is true when the picture would be enlarged more than 1.5 device pixels per
                // picture pixel. At PixelsPerDip 1.5 and scale 1.25, 444 units cover 832.5 pixels,
                // so a 480-pixel picture gives 1.73 and switches to Pic1Soft at lower opacity,
                // when that exists.
                bool soft = Tx.PixelsPerDip * scale * pr.Width / M.Pic1.PixelWidth > 1.5;
                // Faded at the sides of the card and at its top, so
                // the choices and the prompts are read against clean
                // dark.
                var sx = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(pr.X, 0), EndPoint = new Point(pr.Right, 0) };
                sx.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                // 140 / 444 ≈ 0.32: the left 140 units fade in. At the right, the last 40 units
                // fade out.
                sx.GradientStops.Add(new GradientStop(Colors.Black, 140.0 / pr.Width));
                sx.GradientStops.Add(new GradientStop(Colors.Black, 1 - 40.0 / pr.Width));
                sx.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                sx.Freeze();
                var sy = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, pr.Y), EndPoint = new Point(0, pr.Y + 130) };
                sy.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                sy.GradientStops.Add(new GradientStop(Colors.Black, 1));
                sy.Freeze();
                // Clip, two masks and opacity are four pushes, matched by the four Pops below.
                dc.PushOpacityMask(sx);
                dc.PushOpacityMask(sy);
                dc.PushOpacity(soft && M.Pic1Soft != null ? 0.2 : 0.32);
                var dg = new DrawingGroup();
                RenderOptions.SetBitmapScalingMode(dg, BitmapScalingMode.HighQuality);
                dg.Children.Add(new ImageDrawing(soft && M.Pic1Soft != null ? M.Pic1Soft : M.Pic1, pr));
                dc.DrawDrawing(dg);
                dc.Pop();
                dc.Pop();
                dc.Pop();
                dc.Pop();
            }

            // The page fades in and rises 12 units over 0.12 s. appear is computed once, so the
            // Pops below match the pushes.
            double appear = Math.Min(1, (t - pageAt) / 0.12);
            if (appear < 1)
            {
                dc.PushOpacity(appear);
                dc.PushTransform(new TranslateTransform(0, 12 * (1 - appear)));
            }
            switch (M.Page)
            {
                case Page.Welcome: Welcome(dc, t); break;
                case Page.Disc: DiscPage(dc, t); break;
                case Page.Folder: FolderPage(dc, t); break;
                case Page.Options: OptionsPage(dc, t); break;
                case Page.Install: InstallPage(dc, t); break;
                case Page.Done: DonePage(dc, t); break;
                case Page.Uninstall: UninstallPage(dc, t); break;
            }
            if (appear < 1)
            {
                dc.Pop();
                dc.Pop();
            }
        }

        /// <summary>
        /// Every page title sits at the same place, at the card's left text edge.
        /// </summary>
        void Title(DrawingContext dc, string s)
        {
            Tx.Outlined(dc, s, Faces.Display, 30, CardX, 128, Pal.B(Pal.Gold), 3, 2, 3, 0.5);
        }

        /// <summary>
        /// When a list is assigned, every string drawn through Fits-checked helpers that is wider
        /// than its space is added to it; when it is null, no measuring is done.
        /// </summary>
        public static List<string> Overflow;

        static void Fits(string s, Typeface face, double size, double maxWidth)
        {
            if (Overflow != null && !string.IsNullOrEmpty(s) && Tx.Width(s, face, size) > maxWidth)
            {
                Overflow.Add(s);
            }
        }

        /// <summary>
        /// Left and right edges of the card's text column, 674 units wide.
        /// </summary>
        const double CardX = 298, CardRight = 972;

        /// <summary>
        /// Draws one line of card text, checked against the column width.
        /// </summary>
        void Line(DrawingContext dc, string s, double y, Color? c = null, double size = 17)
        {
            Fits(s, Faces.Line, size, CardRight - CardX);
            Tx.Draw(dc, s, Faces.Line, size, Pal.B(c ?? Pal.Cream), CardX, y, CardRight - CardX, 1);
        }

        /// <summary>
        /// The 28 units at the left hold the warning icon, so the text gets maxWidth minus 28.
        /// </summary>
        void Problem(DrawingContext dc, string s, double x, double y, double maxWidth)
        {
            Art.Warning(dc, x, y + 2, 18, Pal.Flame);
            Fits(s, Faces.Label, 16, maxWidth - 28);
            Tx.Draw(dc, s, Faces.Label, 16, Pal.B(Pal.Problem), x + 28, y, maxWidth - 28, 1);
        }

        void Good(DrawingContext dc, string s, double x, double y, double maxWidth, Typeface face = null)
        {
            Art.Check(dc, x, y + 3, 17, Pal.ChalkGreen, true);
            Fits(s, face ?? Faces.Label, 16, maxWidth - 28);
            Tx.Draw(dc, s, face ?? Faces.Label, 16, Pal.B(Pal.ChalkGreen), x + 28, y, maxWidth - 28, 1);
        }

        /// <summary>
        /// When Damaged is set, BottomBar also disables Next on this page.
        /// </summary>
        void Welcome(DrawingContext dc, double t)
        {
            Title(dc, "Welcome");
            Line(dc, "You need your own copy of the PSP game as an .iso file.", 192);
            double y = 256;
            Fact(dc, "Disk space", Util.Mb(M.Need), y);
            Fact(dc, "Windows", "10, 11", y + 40);
            Art.Emblem(dc, 862, 372, 86);
            if (M.Damaged != null)
            {
                Problem(dc, M.Damaged, CardX, 450, 520);
            }
        }

        void Fact(DrawingContext dc, string name, string value, double y)
        {
            Tx.Draw(dc, name, Faces.Label, 17, Pal.B(Pal.Cream, 0.75), CardX, y);
            Tx.Draw(dc, value, Faces.Numbers, 17, Pal.B(Pal.Gold), 448, y);
        }

        /// <summary>
        /// The drop zone turns gold and brighter while a drop would be accepted. Once the disc is
        /// accepted and the model has its icon, that image replaces the generic disc glyph. The
        /// glyph's tint shows the state: green accepted, gold checking, cream otherwise.
        /// </summary>
        void DiscPage(DrawingContext dc, double t)
        {
            Title(dc, "Your disc");
            Line(dc, "Choose the .iso of Chili Con Carnage (USA, ULUS-10216), or drop it here.", 192);

            var zone = new Rect(CardX, 228, CardRight - CardX, 134);
            var dashed = new Pen(Pal.B(M.DragOver ? Pal.Gold : Pal.Cream, M.DragOver ? 1.0 : 0.28), M.DragOver ? 2.5 : 1.6);
            dashed.DashStyle = new DashStyle(new double[] { 5, 4 }, 0);
            dashed.Freeze();
            dc.DrawRoundedRectangle(Pal.B(Pal.Ink, M.DragOver ? 0.45 : 0.28), dashed, zone, 10, 10);

            double cy = zone.Y + zone.Height / 2;
            if (M.DiscOk && M.Icon0 != null)
            {
                // The disc's own box art in the middle of the drop zone.
                var r = new Rect(zone.X + 22, cy - 40, 144, 80);
                var g = new DrawingGroup();
                RenderOptions.SetBitmapScalingMode(g, BitmapScalingMode.HighQuality);
                g.Children.Add(new ImageDrawing(M.Icon0, r));
                dc.DrawRoundedRectangle(Pal.B(Pal.Ink, 0.6), null, new Rect(r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6), 5, 5);
                dc.DrawDrawing(g);
            }
            else
            {
                DiscGlyph(dc, zone.X + 94, cy, 46,
                    M.DiscOk ? Pal.ChalkGreen : M.Checking ? Pal.Gold : Pal.Cream, t);
            }
            double tx = zone.X + 196;
            if (M.Checking)
            {
                Tx.Draw(dc, "Checking…", Faces.Label, 18, Pal.B(Pal.Cream), tx, cy - 12);
            }
            else if (M.DiscOk)
            {
                Tx.Draw(dc, "Chili Con Carnage (USA)", Faces.Label, 20, Pal.B(Pal.White), tx, cy - 30);
                Tx.Draw(dc, "ULUS-10216", Faces.Numbers, 16, Pal.B(Pal.Gold), tx, cy + 2);
                // A disc given as a folder has no single size, so "folder" is shown instead of the
                // byte count.
                Tx.Draw(dc, M.Disc.IsFolder ? "folder" : Util.Grouped(M.Disc.Size) + " bytes", Faces.Numbers, 16, Pal.B(Pal.Gold), tx + 120, cy + 2);
            }

            double pr = 380;
            var path = new Rect(CardX, pr, 396, 40);
            PathField(dc, "path_iso", path, M.DiscPath, 100, t);
            Button(dc, "browse_iso", new Rect(path.Right + 12, pr, 112, 40), "Browse…", false, true, 101, t);
            // Takes whatever width is left: it starts at 298 + 396 + 136 = 830 and is 972 - 694 -
            // 136 = 142 wide.
            Button(dc, "browse_disc_folder", new Rect(path.Right + 136, pr, CardRight - path.Right - 136, 40), "Browse folder…", false, true, 102, t);

            double my = 436;
            // Verdicts are hidden while a check runs; the message shows only when the disc was
            // rejected with a non-empty message.
            if (!M.Checking)
            {
                if (M.DiscOk)
                {
                    Good(dc, "Disc accepted", CardX, my, CardRight - CardX);
                }
                else if (M.Disc != null && M.Disc.Message.Length > 0)
                {
                    Problem(dc, M.Disc.Message, CardX, my, CardRight - CardX);
                }
            }
        }

        /// <summary>
        /// The disc is drawn as a drop shadow offset by (3, 4), then rings at 0.72, 0.30 and 0.11
        /// of the radius, all at 75% opacity.
        /// </summary>
        static void DiscGlyph(DrawingContext dc, double cx, double cy, double r, Color tint, double t)
        {
            var c = new Point(cx, cy);
            {
                // A silver disc with a hole in it.
                var silver = new RadialGradientBrush { GradientOrigin = new Point(0.35, 0.3) };
                silver.GradientStops.Add(new GradientStop(Pal.Mix(Pal.Cream, tint, 0.30), 0));
                silver.GradientStops.Add(new GradientStop(Pal.Mix(Pal.LockedGrey, Pal.Ink, 0.35), 1));
                silver.Freeze();
                dc.DrawEllipse(Pal.B(Pal.Ink, 0.5), null, new Point(cx + 3, cy + 4), r, r);
                dc.PushOpacity(0.75);
                dc.DrawEllipse(silver, Pal.P(Pal.Ink, 2.5), c, r, r);
                dc.DrawEllipse(null, Pal.P(Pal.Cream, 1, 0.35), c, r * 0.72, r * 0.72);
                dc.DrawEllipse(Pal.B(Pal.Rust), Pal.P(Pal.Ink, 2), c, r * 0.30, r * 0.30);
                dc.DrawEllipse(Pal.B(Pal.Ink), null, c, r * 0.11, r * 0.11);
                dc.Pop();
            }
        }

        void FolderPage(DrawingContext dc, double t)
        {
            Title(dc, "Folder");
            Line(dc, "Where the game is installed.", 192);
            double pr = 232;
            var path = new Rect(CardX, pr, 550, 40);
            PathField(dc, "path_dir", path, M.Dir, 100, t);
            Button(dc, "browse_dir", new Rect(path.Right + 12, pr, 112, 40), "Browse…", false, true, 101, t);

            double y = 292;
            Tx.Draw(dc, "Needs " + Util.Mb(M.Need), Faces.Numbers, 16, Pal.B(Pal.Gold), CardX, y);
            double needW = Tx.Width("Needs " + Util.Mb(M.Need), Faces.Numbers, 16);
            // A negative Free value leaves the free-space part out.
            if (M.Folder != null && M.Folder.Free >= 0)
            {
                Tx.Draw(dc, "  ·  " + Util.Free(M.Folder.Free) + " free", Faces.Numbers, 16, Pal.B(Pal.Gold), CardX + needW, y);
            }

            double my = 332;
            if (M.FolderChecking)
            {
                Tx.Draw(dc, "Checking…", Faces.Label, 16, Pal.B(Pal.Cream), CardX, my);
            }
            else if (M.Folder != null)
            {
                if (M.Folder.Verdict == FolderVerdict.Update)
                {
                    Good(dc, "An earlier installation is here; saves, settings and mods are kept.", CardX, my, CardRight - CardX);
                }
                else if (!M.Folder.Ok)
                {
                    // With a Running verdict the message is narrowed to 470 units, leaving room
                    // for the Check again button at x 822.
                    Problem(dc, M.Folder.Message, CardX, my, M.Folder.Verdict == FolderVerdict.Running ? 470 : (CardRight - CardX));
                    if (M.Folder.Verdict == FolderVerdict.Running)
                    {
                        Button(dc, "check_again", new Rect(822, my - 8, 150, 36), "Check again", false, true, 102, t);
                    }
                }
            }
        }

        void OptionsPage(DrawingContext dc, double t)
        {
            Title(dc, "Options");
            double y = 186;
            // HD pictures show on only when both chosen and available; without them the row is
            // locked.
            OptionRow(dc, "toggle_hd", "HD loading pictures", M.HdLoading && M.HasHd, M.HasHd, Util.Mb(M.HdBytes), y, 100, t);
            OptionRow(dc, "toggle_desktop", "Desktop shortcut", M.Desktop, true, null, y + 64, 101, t);
            OptionRow(dc, "toggle_startmenu", "Start menu shortcut", M.StartMenu, true, null, y + 128, 102, t);
            OptionRow(dc, "toggle_launch", "Open the launcher when done", M.Launch, true, null, y + 192, 103, t);
        }

        /// <summary>
        /// The whole row is the hot. Disabled rows are still registered, with Enabled false, so
        /// they take no hover, press or focus, and the padlock follows the name's measured width.
        /// </summary>
        void OptionRow(DrawingContext dc, string id, string name, bool on, bool enabled, string value, double y, int order, double t)
        {
            var r = new Rect(CardX - 10, y, CardRight - CardX + 20, 52);
            Add(id, r, HotKind.Toggle, order, enabled);
            if (enabled && IsHover(id))
            {
                dc.DrawRoundedRectangle(Pal.B(Pal.Cream, 0.06), null, r, 10, 10);
            }
            if (IsFocus(id))
            {
                FocusRing(dc, r, 10, t);
            }
            double cy = y + 26;
            Tx.Draw(dc, name, Faces.Label, 19, Pal.B(enabled ? Pal.White : Pal.Locked(Pal.Cream)), CardX, cy - 14);
            if (!enabled)
            {
                Art.Padlock(dc, CardX + Tx.Width(name, Faces.Label, 19) + 12, cy - 11, 16);
            }
            // Anchored to the right of the card.
            var sw = new Rect(CardRight - 106, cy - 14, 64, 28);
            Switch(dc, sw, on, enabled, enabled && IsHover(id), enabled && IsPressed(id));
            var label = enabled ? (on ? Pal.B(Pal.PaleYellow) : Pal.B(Pal.Cream, 0.7)) : Pal.B(Pal.Locked(Pal.Cream), 0.7);
            Tx.Draw(dc, on ? "On" : "Off", Faces.Label, 15, label, sw.Right + 12, sw.Y + 3);
            if (value != null)
            {
                Tx.DrawRight(dc, value, Faces.Numbers, 16, Pal.B(enabled ? Pal.Gold : Pal.Locked(Pal.Gold)), sw.X - 16, cy - 11);
            }
        }

        /// <summary>
        /// The knob sits 14 units in from either end: in a 64-wide switch, at X + 14 when off and X
        /// + 50 when on.
        /// </summary>
        static void Switch(DrawingContext dc, Rect r, bool on, bool enabled, bool hover, bool pressed)
        {
            // The game's toggles, which are dark with a red bar.
            double o = enabled ? 1 : 0.45;
            dc.PushOpacity(o);
            Art.Capsule(dc, r, Pal.B(Pal.Ink, hover ? 0.62 : 0.5), Pal.P(Pal.Ink, 2));
            if (on)
            {
                Art.Capsule(dc, r, Pal.B(hover ? Pal.Lighten(Pal.HealthRed, 0.12) : Pal.HealthRed), Pal.P(Pal.Ink, 2));
                var inner = new Rect(r.X + 2.5, r.Y + 2.5, r.Width - 5, r.Height - 5);
                Art.Capsule(dc, inner, null, Pal.P(Pal.Flame, 3));
            }
            double k = r.X + 14 + (r.Width - 28) * (on ? 1 : 0);
            dc.DrawEllipse(Pal.B(pressed ? Pal.PaleYellow : Pal.Cream), Pal.P(Pal.Ink, 2),
                new Point(k, r.Y + r.Height / 2), 12, 12);
            dc.Pop();
        }

        void InstallPage(DrawingContext dc, double t)
        {
            // After a rollback the page shows only that nothing was installed; BottomBar then
            // offers only Close.
            if (M.RolledBack)
            {
                Title(dc, "Not installed");
                Line(dc, "Nothing was installed.", 192);
                return;
            }
            Title(dc, M.Updating ? "Updating…" : "Installing…");
            // Clamped to 0..1, and 0 when Total is not positive, so the bar never overruns.
            double frac = M.Total > 0 ? Math.Max(0, Math.Min(1.0, (double)M.Done / M.Total)) : 0;
            string amount = (M.Done / (1024 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " of " + Util.Mb(M.Total);
            Tx.Draw(dc, amount, Faces.Numbers, 17, Pal.B(Pal.Gold), CardX, 252);
            Progress(dc, new Rect(CardX, 300, CardRight - CardX, 26), frac, t, M.Installing);
            string cur = M.Current ?? "";
            // Shown with backslash separators, one line, at most 470 units wide.
            Tx.Draw(dc, cur.Replace('/', '\\'), Faces.Path, 15, Pal.B(Pal.Cream, 0.85), CardX, 344, 470, 1);
        }

        /// <summary>
        /// Flames are drawn before the bar, so they show behind and above its filled part. They
        /// span up to 90 units ending at the fill edge, and animate only when the window is active
        /// and the view not static; otherwise they are drawn at time 1.3.
        /// </summary>
        void Progress(DrawingContext dc, Rect r, double fraction, double t, bool burning)
        {
            double k = r.X + r.Width * fraction;
            if (burning && fraction > 0.02 && WindowActive && !Static)
            {
                Art.Flames(dc, new Rect(Math.Max(r.X, k - 90), r.Y, Math.Min(90, k - r.X), r.Height), t);
            }
            else if (burning && fraction > 0.02)
            {
                Art.Flames(dc, new Rect(Math.Max(r.X, k - 90), r.Y, Math.Min(90, k - r.X), r.Height), 1.3);
            }
            Art.Capsule(dc, r, Pal.B(Pal.Ink, 0.85), Pal.P(Pal.Cream, 1.5, 0.45));
            if (fraction > 0)
            {
                // The fill is never narrower than the bar's inner height, so a small fraction
                // still shows as a round cap: at 674 wide and 1%, 6.68 becomes 20.
                double wf = Math.Max(r.Height - 6, (r.Width - 6) * fraction);
                var inner = new Rect(r.X + 3, r.Y + 3, wf, r.Height - 6);
                Art.Capsule(dc, inner, Pal.ComboFill(r.X, r.Width), null);
                dc.DrawRoundedRectangle(null, Pal.P(Pal.White, 1.2, 0.35), new Rect(inner.X + 4, inner.Y + 2.5, Math.Max(0, inner.Width - 8), 0.1), 0, 0);
            }
        }

        void DonePage(DrawingContext dc, double t)
        {
            if (M.Failed)
            {
                Title(dc, "Not installed");
                // The failure text comes from Result, so Result must be set whenever Failed is.
                Problem(dc, M.Result.Message, CardX, 194, CardRight - CardX);
                Button(dc, "show_log", new Rect(CardX, 244, 140, 40), "Show log", false, true, 100, t);
                return;
            }
            Title(dc, M.Updating ? "Updated" : "Installed");
            // Shows the directory from Result when there is one, else the model's chosen one,
            // shortened in the middle to fit 414 units.
            string dir = Tx.MiddleEllipsis(M.Result != null ? M.Result.Dir : M.Dir, Faces.Line, 17, 414);
            Line(dc, "Chili Con Carnage PC is in " + dir + ".", 192);
            double y = 236;
            if (M.Result != null)
            {
                foreach (string w in M.Result.Warnings)
                {
                    Problem(dc, w, CardX, y, CardRight - CardX);
                    y += 30;
                }
            }
            // Warnings stack 30 units apart; the key hints go 14 below the last one but never
            // above y 262.
            y = Math.Max(y + 14, 262);
            double x = CardX;
            foreach (var step in new string[][] { new string[] { "F11", "Full screen" }, new string[] { "F1", "Free the mouse" }, new string[] { "Esc", "Pause" } })
            {
                // KeyCap and Draw return the width they drew, which advances x along the row.
                x += Art.KeyCap(dc, step[0], x, y, 26) + 10;
                x += Tx.Draw(dc, step[1], Faces.Label, 16, Pal.B(Pal.Cream), x, y + 2) + 28;
            }
        }

        /// <summary>
        /// Removing drives the page: 0 offers the option row, 1 shows progress, 2 reports success,
        /// 3 reports failure with RemoveMessage.
        /// </summary>
        void UninstallPage(DrawingContext dc, double t)
        {
            if (M.Removing == 2)
            {
                Title(dc, "Removed");
                Line(dc, M.RemoveAll ? "Chili Con Carnage PC was removed." : "Chili Con Carnage PC was removed. Saves, settings and mods are kept.", 192);
                return;
            }
            if (M.Removing == 3)
            {
                Title(dc, "Not removed");
                Problem(dc, M.RemoveMessage, CardX, 194, CardRight - CardX);
                return;
            }
            Title(dc, M.Removing == 1 ? "Removing…" : "Remove Chili Con Carnage PC");
            string dir = Tx.MiddleEllipsis(M.Dir, Faces.Line, 17, 434);
            Line(dc, "Removes the program from " + dir + ".", 192);
            if (M.Removing == 1)
            {
                // This fraction is not clamped, unlike the install page's.
                Progress(dc, new Rect(CardX, 300, CardRight - CardX, 26), M.Total > 0 ? (double)M.Done / M.Total : 0, t, true);
            }
            else
            {
                OptionRow(dc, "toggle_removeall", "Delete saves, settings and mods too", M.RemoveAll, true, null, 240, 100, t);
            }
        }

        void BottomBar(DrawingContext dc, double t)
        {
            // The half-unit y puts a one-unit line on whole pixels at scale 1.
            dc.DrawLine(Pal.P(Pal.Cream, 1, 0.18), new Point(24, 552.5), new Point(1000, 552.5));
            if (!M.Uninstaller)
            {
                // The music switch.
                MusicControl(dc, t);
            }
            if (!string.IsNullOrEmpty(M.Message))
            {
                // Left of "Close", which is right-aligned in the
                // same band.
                Problem(dc, M.Message, 280, 576, 420);
            }

            // A null label means that button is neither drawn nor registered, so Prompts shows no
            // hint for it either.
            string back = null;
            string next = null;
            bool nextEnabled = true;
            bool backEnabled = true;
            switch (M.Page)
            {
                case Page.Welcome:
                    back = "Close";
                    next = "Next";
                    nextEnabled = M.Damaged == null;
                    break;
                case Page.Disc: back = "Back"; next = "Next"; nextEnabled = M.DiscOk; break;
                case Page.Folder: back = "Back"; next = M.Update ? "Update" : "Next"; nextEnabled = M.FolderOk; break;
                case Page.Options: back = "Back"; next = M.Update ? "Update" : "Install"; break;
                case Page.Install:
                    if (M.RolledBack)
                    {
                        next = "Close";
                    }
                    else
                    {
                        back = "Cancel";
                        // Cancel is enabled only while the install runs.
                        backEnabled = M.Installing;
                    }
                    break;
                case Page.Done: next = M.Failed ? "Close" : (M.Launch ? "Open launcher" : "Finish"); break;
                case Page.Uninstall:
                    if (M.Removing == 0) { back = "Close"; next = "Remove"; }
                    else if (M.Removing != 1) { next = "Close"; }
                    break;
            }

            // Sized to the width the label needs, and right aligned.
            double nextW = next == null ? 140 : Math.Max(140, Math.Ceiling(Tx.Shape(next, Faces.Display, 26).Bounds.Width) + 48);
            // Next is as wide as its label at the button's font size plus 48, at least 140,
            // right-aligned at x 1000; Back sits 20 units to its left. With nextW 180, Next starts
            // at 820 and Back at 680.
            if (back != null)
            {
                Button(dc, "back", new Rect(1000 - nextW - 20 - 120, 567, 120, 42), back, false, backEnabled, 300, t);
            }
            if (next != null)
            {
                Button(dc, "next", new Rect(1000 - nextW, 562, nextW, 52), next, true, nextEnabled, 310, t);
            }
        }

        /// <summary>
        /// The speaker button and slider are disabled and drawn at 40% opacity when music is off.
        /// The slider hot is 6 units wider than the track on each side and 34 tall, making it
        /// easier to grab.
        /// </summary>
        void MusicControl(DrawingContext dc, double t)
        {
            bool on = M.MusicOn;
            double o = on ? 1 : 0.4;
            var mr = new Rect(24, 567, 42, 42);
            Add("mute", mr, HotKind.Mute, 200, on);
            dc.PushOpacity(o);
            Art.Capsule(dc, mr, Pal.B(IsPressed("mute") ? Pal.RustDark : Pal.Ink, 0.75), Pal.P(Pal.Cream, 1.5, IsHover("mute") ? 0.8 : 0.45));
            if (IsFocus("mute")) { FocusRing(dc, mr, 21, t); }
            // Speaker states: 2 muted, 1 playing, 0 off.
            SpeakerGlyph(dc, mr.X + 21, mr.Y + 21, M.Muted ? 2 : (on ? 1 : 0));

            var vr = new Rect(78, 584, 120, 10);
            Add("volume", new Rect(vr.X - 6, 572, vr.Width + 12, 34), HotKind.Slider, 201, on);
            if (IsFocus("volume")) { FocusRing(dc, new Rect(vr.X - 8, 576, vr.Width + 16, 26), 13, t); }
            Art.Capsule(dc, vr, Pal.B(Pal.Ink, 0.85), Pal.P(Pal.Cream, 1.2, 0.4));
            double frac = M.Volume / 100.0;
            if (frac > 0)
            {
                // At least 7 wide, so a low volume still shows a visible sliver; grey when muted.
                Art.Capsule(dc, new Rect(vr.X + 1.5, vr.Y + 1.5, Math.Max(7, (vr.Width - 3) * frac), vr.Height - 3), M.Muted ? Pal.B(Pal.LockedGrey) : Pal.ComboFill(vr.X, vr.Width), null);
            }
            // Volume 50 puts the knob at 78 + 120 × 0.5 = 138.
            double kx = vr.X + vr.Width * frac;
            dc.DrawEllipse(Pal.B(IsHover("volume") ? Pal.White : Pal.Cream), Pal.P(Pal.Ink, 2), new Point(kx, vr.Y + vr.Height / 2), 8, 8);
            double num = Tx.Draw(dc, M.Volume.ToString(CultureInfo.InvariantCulture), Faces.Numbers, 15, Pal.B(M.Muted ? Pal.LockedGrey : Pal.Gold), 212, 578);
            Tx.Draw(dc, "%", Faces.Label, 14, Pal.B(M.Muted ? Pal.LockedGrey : Pal.Gold), 213 + num, 579);
            dc.Pop();
        }

        /// <summary>
        /// When sounding, draws two arcs of radius 5.5 and 10 spanning ±0.85 radians around a point
        /// just right of the speaker.
        /// </summary>
        static void SpeakerGlyph(DrawingContext dc, double cx, double cy, int state)
        {
            bool muted = state == 2;
            var body = new StreamGeometry();
            using (StreamGeometryContext c = body.Open())
            {
                c.BeginFigure(new Point(cx - 10, cy - 4), true, true);
                c.LineTo(new Point(cx - 5, cy - 4), true, true);
                c.LineTo(new Point(cx + 1, cy - 10), true, true);
                c.LineTo(new Point(cx + 1, cy + 10), true, true);
                c.LineTo(new Point(cx - 5, cy + 4), true, true);
                c.LineTo(new Point(cx - 10, cy + 4), true, true);
            }
            body.Freeze();
            dc.DrawGeometry(Pal.B(Pal.Cream), Pal.P(Pal.Ink, 1.2), body);
            if (muted)
            {
                dc.DrawLine(Pal.P(Pal.Problem, 2.4), new Point(cx + 5, cy - 6), new Point(cx + 13, cy + 6));
                dc.DrawLine(Pal.P(Pal.Problem, 2.4), new Point(cx + 13, cy - 6), new Point(cx + 5, cy + 6));
            }
            else if (state == 0)
            {
                // Off: the speaker with nothing beyond it.
            }
            else
            {
                for (int i = 1; i <= 2; i++)
                {
                    double rr = 4.5 * i + 1;
                    var wave = new StreamGeometry();
                    using (StreamGeometryContext c = wave.Open())
                    {
                        c.BeginFigure(new Point(cx + 2 + rr * Math.Cos(-0.85), cy + rr * Math.Sin(-0.85)), false, false);
                        c.ArcTo(new Point(cx + 2 + rr * Math.Cos(0.85), cy + rr * Math.Sin(0.85)), new Size(rr, rr), 0, false, SweepDirection.Clockwise, true, false);
                    }
                    wave.Freeze();
                    dc.DrawGeometry(null, Pal.P(Pal.Gold, 2), wave);
                }
            }
        }

        /// <summary>
        /// Draws controller or keyboard hints along the bottom edge, and only for those devices. It
        /// depends on the "next" and "back" hots and labels from this same render.
        /// </summary>
        void Prompts(DrawingContext dc)
        {
            if (M.Device != Device.Pad && M.Device != Device.Keyboard)
            {
                return;
            }
            var items = new List<string[]>();
            bool padStyle = M.Device == Device.Pad;
            if (M.Ask != null)
            {
                items.Add(new string[] { padStyle ? "A" : "Enter", "Choose" });
                items.Add(new string[] { padStyle ? "B" : "Esc", "Back" });
            }
            else
            {
                var next = Find("next");
                if (next != null && next.Enabled)
                {
                    items.Add(new string[] { padStyle ? "Start" : "Enter", NextName() });
                }
                if (padStyle)
                {
                    items.Add(new string[] { "A", "Select" });
                }
                var back = Find("back");
                if (back != null && back.Enabled)
                {
                    items.Add(new string[] { padStyle ? "B" : "Esc", BackName() });
                }
                if (M.Page == Page.Disc || M.Page == Page.Folder)
                {
                    items.Add(new string[] { padStyle ? "Y" : "F", "Browse" });
                }
                if (M.MusicOn)
                {
                    items.Add(new string[] { padStyle ? "X" : "M", M.Muted ? "Sound" : "Mute" });
                }
            }
            // Widths are measured first so the row can be right-aligned: each item takes its
            // glyph, 6 units, its text and 18 units of gap.
            double total = 0;
            var widths = new List<double>();
            foreach (var it in items)
            {
                double w = padStyle ? Art.PadGlyphWidth(it[0], 18, M.PadLook) : Math.Max(20, Math.Ceiling(Tx.Width(it[0], ChiliLauncher.Fonts.Semi, 11.16)) + 10);
                double tw = Tx.Width(it[1], Faces.Label, 14);
                widths.Add(w);
                total += w + 6 + tw + 18;
            }
            // The + 18 drops the last item's trailing gap, so the final text ends at x 1000.
            double x = 1000 - total + 18;
            double gy = 619;
            for (int i = 0; i < items.Count; i++)
            {
                if (padStyle)
                {
                    Art.PadGlyph(dc, items[i][0], x, gy, 18, 1, M.PadLook);
                }
                else
                {
                    Art.KeyCap(dc, items[i][0], x, gy, 18);
                }
                x += widths[i] + 6;
                x += Tx.Draw(dc, items[i][1], Faces.Label, 14, Pal.B(Pal.Cream, 0.85), x, gy) + 18;
            }
        }

        string NextName()
        {
            // Empty when no "next" button was drawn this frame; otherwise its label.
            return Find("next") == null ? "" : nextLabel;
        }

        string BackName()
        {
            return backLabel;
        }

        void Dialog(DrawingContext dc, double t)
        {
            // The dimming is converted from window edges into logical units, so it also covers the
            // letterbox bars, not just the canvas.
            dc.DrawRectangle(Pal.B(Pal.Ink, 0.62), null, new Rect(-ox / scale - 1, -oy / scale - 1, W + 2 * ox / scale + 2, H + 2 * oy / scale + 2));
            var env = new Rect(312, 236, 400, 158);
            dc.DrawRoundedRectangle(Pal.B(Pal.Ink, 0.6), null, new Rect(env.X + 5, env.Y + 7, env.Width, env.Height), 10, 10);
            dc.DrawRoundedRectangle(Pal.B(Pal.Soot, 0.97), Pal.P(Pal.Cream, 1.5, 0.4), env, 10, 10);
            dc.DrawRoundedRectangle(null, Pal.P(Pal.Ember, 2, 0.8), new Rect(env.X + 5, env.Y + 5, env.Width - 10, env.Height - 10), 7, 7);
            Tx.Outlined(dc, M.Ask.Text, Faces.Display, 24, env.X + 28, env.Y + 26, Pal.B(Pal.PaleYellow), 2.5, 1.5, 2, 0.45);

            // Right-aligned.
            double right = env.Right - 28;
            // Laid out from the last button leftwards, so the last button is rightmost and button
            // 0 leftmost; each is at least 100 wide.
            for (int i = M.Ask.Buttons.Length - 1; i >= 0; i--)
            {
                string label = M.Ask.Buttons[i];
                double w = Math.Max(100, Math.Ceiling(Tx.Width(label, Faces.Label, 16)) + 44);
                var r = new Rect(right - w, env.Bottom - 26 - 38, w, 38);
                right -= w + 12;
                // These ids are what DefaultFocusIndex looks for with "q" plus Ask.Focus.
                string id = "q" + i;
                Add(id, r, HotKind.Choice, 500 + i);
                bool hover = IsHover(id), pressed = IsPressed(id);
                var p = r;
                if (pressed)
                {
                    p.Offset(1, 1);
                }
                // Button 0 gets the filled style, chili red when the question is marked Danger.
                if (i == 0)
                {
                    Color col = M.Ask.Danger ? Pal.Chili : Pal.Flame;
                    Art.Capsule(dc, p, Pal.B(pressed ? Pal.RustDark : hover ? Pal.Lighten(col, 0.12) : col), Pal.P(Pal.Ink, 2));
                    Tx.DrawCentered(dc, label, Faces.Label, 16, Pal.B(pressed ? Pal.Cream : (M.Ask.Danger ? Pal.White : Pal.Ink)), p, -1);
                }
                else
                {
                    Art.Capsule(dc, p, Pal.B(pressed ? Pal.RustDark : Pal.Ink, hover ? 0.6 : 0.45), Pal.P(Pal.Cream, 2, hover ? 0.8 : 0.5));
                    Tx.DrawCentered(dc, label, Faces.Label, 16, Pal.B(hover ? Pal.PaleYellow : Pal.Cream), p, -1);
                }
                if (IsFocus(id))
                {
                    FocusRing(dc, r, r.Height / 2, t);
                }
            }
        }

        void FocusRing(DrawingContext dc, Rect r, double radius, double t)
        {
            // On a pad the ring's alpha pulses between 0.4 and 1.0 with a period of about 1.5 s
            // (2π / 4.2); otherwise it is solid.
            double a = M.Device == Device.Pad && !Static ? (0.7 + 0.3 * Math.Sin(t * 4.2)) : 1;
            // The ring sits 4 units outside the control, a dark stroke under a gold one.
            var g = new Rect(r.X - 4, r.Y - 4, r.Width + 8, r.Height + 8);
            dc.DrawRoundedRectangle(null, Pal.P(Pal.Ink, 5, 0.6), g, radius + 4, radius + 4);
            dc.DrawRoundedRectangle(null, Pal.P(Pal.Gold, 2.4, a), g, radius + 4, radius + 4);
        }

        // A menu button: charcoal bar with a cream ring, and for the
        // confirming one the ember and the gold inner ring.
        void Button(DrawingContext dc, string id, Rect r, string label, bool primary, bool enabled, int order, double t, HotKind kind = HotKind.Button)
        {
            // A Choice kind is kept; otherwise primary buttons become Primary, the kind
            // DefaultFocusIndex looks for. Labels for "next" and "back" are recorded for Prompts.
            Add(id, r, kind == HotKind.Choice ? HotKind.Choice : primary ? HotKind.Primary : HotKind.Button, order, enabled);
            if (id == "next") { nextLabel = label; } if (id == "back") { backLabel = label; }
            bool hover = enabled && IsHover(id), pressed = enabled && IsPressed(id);
            if (primary)
            {
                var fill = pressed ? Pal.RustDark : hover ? Pal.Lighten(Pal.Ember, 0.12) : Pal.Ember;
                if (!enabled)
                {
                    fill = Pal.Locked(Pal.Ember);
                }
                dc.DrawRoundedRectangle(Pal.B(Pal.Ink, 0.55), null, new Rect(r.X + 3, r.Y + 4, r.Width, r.Height), 10, 10);
                dc.DrawRoundedRectangle(Pal.B(fill), Pal.P(Pal.Ink, 3), r, 10, 10);
                dc.DrawRoundedRectangle(null, Pal.P(enabled ? Pal.Gold : Pal.LockedGrey, 1.5, enabled ? 0.85 : 0.5), new Rect(r.X + 4, r.Y + 4, r.Width - 8, r.Height - 8), 7, 7);
                // The label size follows the height: 26 for 50-unit-tall buttons, else 22. It is
                // centred on its measured glyph bounds, with the bounds' own offset subtracted.
                double fs = r.Height >= 50 ? 26 : 22;
                var sh = Tx.Shape(label, Faces.Display, fs).Bounds;
                double x = r.X + (r.Width - sh.Width) / 2 - sh.X;
                double y = r.Y + (r.Height - sh.Height) / 2 - sh.Y;
                Tx.Outlined(dc, label, Faces.Display, fs, x, y, enabled ? Pal.LogoFill : Pal.B(Pal.Locked(Pal.Gold)), 3, 1.5, 2.5, 0.5, enabled ? 1 : 0.7);
            }
            else
            {
                var fill = pressed ? Pal.RustDark : hover ? Pal.Mix(Pal.Soot, Pal.Rust, 0.45) : Pal.Soot;
                Art.Round(dc, r, Math.Min(r.Height / 2, 12), Pal.B(fill, enabled ? 0.92 : 0.5), Pal.P(enabled ? Pal.Cream : Pal.LockedGrey, 1.5, enabled ? (hover ? 0.85 : 0.5) : 0.3));
                Tx.DrawCentered(dc, label, Faces.Label, 16, Pal.B(enabled ? Pal.Cream : Pal.Locked(Pal.Cream)), r, -0.5);
            }
            // Disabled buttons never show the focus ring, even if FocusId names them.
            if (IsFocus(id) && enabled)
            {
                FocusRing(dc, r, primary ? 10 : Math.Min(r.Height / 2, 12), t);
            }
        }

        // A path field: a dark bar with a cream border and cream type,
        // with its folder at the left.
        void PathField(DrawingContext dc, string id, Rect r, string path, int order, double t)
        {
            // Always enabled. The path is shortened in the middle to the field width minus 64: 44
            // at the left for the folder icon, 20 at the right.
            Add(id, r, HotKind.Field, order, true);
            bool hover = IsHover(id);
            Art.Capsule(dc, r, Pal.B(Pal.Ink, 0.7), Pal.P(Pal.Cream, 1.4, hover ? 0.7 : 0.35));
            Art.Folder(dc, r.X + 14, r.Y + 10, 20, Pal.Flame);
            string shown = Tx.MiddleEllipsis(path ?? "", Faces.Path, 15, r.Width - 64);
            if (!string.IsNullOrEmpty(shown))
            {
                Tx.Draw(dc, shown, Faces.Path, 15, Pal.B(Pal.Cream), r.X + 44, r.Y + (r.Height - 20) / 2);
            }
            if (IsFocus(id))
            {
                FocusRing(dc, r, r.Height / 2, t);
            }
        }
    }
}
