/*
 * A borderless, custom-drawn window that either installs or uninstalls the app, depending on the
 * constructor flag. Painter draws the shared UiState in 96-DPI units, and the form hit-tests
 * Painter's button rectangles to turn clicks and keys into Press actions. Install and uninstall
 * run on a thread-pool task through Installer, and every state change from that task is posted
 * back to the UI thread with BeginInvoke. A 33 ms timer drives slide cross-fades and repaints the
 * progress panel, and the Busy flag blocks both re-entry and closing while work runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PerekupSetup
{
    // Окно установщика. Без рамки системы, перетаскивается за любое место, кроме кнопок.
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// ReleaseCapture and SendMessage together let OnMouseDown hand a drag over to the system's
        /// own window-move loop.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// These mark the start and end of the system move loop, and WndProc uses them to pause
        /// animation while the window is dragged.
        /// </summary>
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;

        /// <summary>
        /// Set once in the constructor; it decides whether "go" and "retry" start an uninstall or
        /// an install.
        /// </summary>
        private readonly bool _uninstallMode;
        /// <summary>
        /// Painter reads this state, and only the UI thread writes it, because worker results
        /// arrive through BeginInvoke.
        /// </summary>
        private readonly UiState _s = new UiState();
        private readonly Painter _painter = new Painter();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// A WinForms timer, so OnFrame runs on the UI thread at about 30 ticks per second.
        /// </summary>
        private readonly Timer _anim = new Timer { Interval = 33 };
        /// <summary>
        /// The DPI factor, set in OnLoad; painting multiplies by it and hit testing divides by it.
        /// </summary>
        private float _scale = 1f;
        /// <summary>
        /// Clock seconds when the last fade finished; starting at 0 puts the first slide change
        /// about 4.5 s after launch.
        /// </summary>
        private double _slideShownAt;
        private bool _moving;

        public SetupForm(bool uninstall)
        {
            _uninstallMode = uninstall;
            Text = uninstall ? "Удаление — Zensadex Перекуп" : "Установка — Zensadex Перекуп";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = SetupConstants.Bg;
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            if (uninstall)
            {
                _s.Page = Page.UninstallAsk;
                // Uses Program.UninstallDir when it is set, otherwise the folder of the running
                // executable.
                _s.InstallDir = Program.UninstallDir ?? Path.GetDirectoryName(Application.ExecutablePath);
            }
            else
            {
                // A non-empty previous folder replaces the default, and RefreshDir then recomputes
                // the update flag, free space and DirProblem for it.
                string prev = Installer.PreviousDir();
                if (!string.IsNullOrEmpty(prev)) _s.InstallDir = prev;
                RefreshDir();
            }

            _anim.Tick += (o, e) => OnFrame();
        }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }  // системная тень
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Layout is in 96-DPI units and the scale is never below 1.
            using (Graphics g = CreateGraphics()) _scale = Math.Max(1f, g.DpiX / 96f);
            // At 144 DPI the scale is 1.5, so the client area becomes 1320×780.
            ClientSize = new Size((int)Math.Round(880f * _scale), (int)Math.Round(520f * _scale));
            CenterToScreen();
            try
            {
                int on = 2;
                // Any exception from this call is swallowed, so the window still opens.
                DwmSetWindowAttribute(Handle, 33, ref on, 4); // округлые углы окна
            }
            catch { }
            _anim.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Painter works in 96-DPI layout units, and this transform maps them to device pixels.
            g.ScaleTransform(_scale, _scale);
            _painter.Draw(g, _s, _clock.Elapsed.TotalSeconds);
        }

        private void OnFrame()
        {
            // During a drag or while minimized no frames are drawn; WM_EXITSIZEMOVE triggers one
            // full repaint afterwards.
            if (_moving || WindowState == FormWindowState.Minimized) return;
            // Captured before AdvanceSlides, so the tick on which a fade finishes, and NextSlide
            // returns to -1, still repaints the 460-unit left panel once.
            bool needBrand = _s.NextSlide >= 0;
            AdvanceSlides();
            if (needBrand || _s.NextSlide >= 0) Invalidate(new Rectangle(0, 0, (int)Math.Ceiling(460f * _scale), ClientSize.Height));
            // The right panel is repainted every tick only on the progress and done pages, since
            // Report itself never invalidates.
            if (_s.Page == Page.Installing || _s.Page == Page.Uninstalling || _s.Page == Page.Done || _s.Page == Page.UninstallDone)
            {
                // Floor here and Ceiling for the left panel make the two repaint areas overlap at
                // fractional scales, so no one-pixel column is left unpainted.
                int x = (int)Math.Floor(460f * _scale);
                Invalidate(new Rectangle(x, 0, ClientSize.Width - x, ClientSize.Height));
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_ENTERSIZEMOVE) _moving = true;
            else if (m.Msg == WM_EXITSIZEMOVE) { _moving = false; Invalidate(); }
            base.WndProc(ref m);
        }

        /// <summary>
        /// When idle, a fade starts once 4.5 s have passed; each tick then adds 0.06, so 17 ticks
        /// (about 0.56 s) reach 1 and the new slide becomes current.
        /// </summary>
        private void AdvanceSlides()
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (_s.NextSlide < 0)
            {
                // A slide change starts 4.5 s after the last fade ended.
                if (_painter.SlideCount > 1 && now - _slideShownAt > 4.5)
                {
                    // Wraps around: with 3 slides, slide 2 is followed by slide 0.
                    _s.NextSlide = (_s.Slide + 1) % _painter.SlideCount;
                    _s.Fade = 0f;
                }
            }
            else
            {
                _s.Fade += 0.06f;
                if (_s.Fade >= 1f)
                {
                    _s.Slide = _s.NextSlide;
                    _s.NextSlide = -1;
                    _s.Fade = 0f;
                    _slideShownAt = now;
                }
            }
        }

        private HitButton HitTest(Point p)
        {
            // Converts device pixels into layout units and scans from the end, so a later button
            // wins where rectangles overlap; returns null over empty space.
            var pt = new PointF(p.X / _scale, p.Y / _scale);
            for (int i = _painter.Buttons.Count - 1; i >= 0; i--)
                if (_painter.Buttons[i].Rect.Contains(pt)) return _painter.Buttons[i];
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hit = HitTest(e.Location);
            string id = hit != null ? hit.Id : null;
            // Repaints only when the hovered id actually changes.
            if (id != _s.Hover) { _s.Hover = id; Invalidate(); }
            Cursor = hit != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _s.Hover = null;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // A press on empty space starts a window drag, while a press on a button is left for
            // OnMouseUp.
            if (HitTest(e.Location) != null) return;  // на кнопку — клик, не перетаскивание
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); // HTCAPTION — окно таскается мышью
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            var hit = HitTest(e.Location);
            // Actions fire on release, and only if the release lands on a button.
            if (hit != null) Press(hit.Id);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape does nothing while Busy; OnFormClosing blocks every other close path in the
            // same way.
            if (e.KeyCode == Keys.Escape && !_s.Busy) { Close(); return; }
            if (e.KeyCode == Keys.Enter)
            {
                // On Welcome, Enter works only when the folder has no problem.
                if (_s.Page == Page.Welcome && _s.DirProblem == null) Press("go");
                else if (_s.Page == Page.UninstallAsk) Press("uninstall");
                else if (_s.Page == Page.Error) Press("retry");
                else if (_s.Page == Page.UninstallDone) Press("close2");
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a task runs, Close from any source is cancelled.
            if (_s.Busy) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Cleanup of the install folder happens only after a successful uninstall, once the
            // window is gone.
            if (_s.Page == Page.UninstallDone) Installer.RemoveLeftovers(_s.InstallDir);
        }

        private void Press(string id)
        {
            switch (id)
            {
                case "close": case "close2": Close(); break;
                case "min": WindowState = FormWindowState.Minimized; break;
                case "change": ChooseDir(); break;
                case "desktop": _s.DesktopShortcut = !_s.DesktopShortcut; break;
                case "deldata": _s.DeleteData = !_s.DeleteData; break;
                // Retry repeats whichever operation matches the window's mode.
                case "retry": if (_uninstallMode) StartUninstall(); else StartInstall(); break;
                case "go": if (_uninstallMode) StartUninstall(); else StartInstall(); break;
                case "uninstall": StartUninstall(); break;
            }
            // Always repaints, because toggles and page changes alter what is drawn.
            Invalidate();
        }

        private void ChooseDir()
        {
            using (var dlg = new FolderBrowserDialog
            {
                Description = "Куда установить Zensadex Перекуп?",
                SelectedPath = _s.InstallDir,
                ShowNewFolderButton = true,
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.SelectedPath;
                // Trimming the slash makes "D:\Apps\" yield "Apps"; unless the leaf already equals
                // AppName (case-insensitive), AppName is appended, for example D:\Apps becomes
                // D:\Apps\AppName.
                string leaf = Path.GetFileName(path.TrimEnd('\\'));
                if (!string.Equals(leaf, SetupConstants.AppName, StringComparison.OrdinalIgnoreCase))
                    path = Path.Combine(path, SetupConstants.AppName);
                _s.InstallDir = path;
                RefreshDir();
            }
        }

        private void RefreshDir()
        {
            // An existing exe in the folder marks this run as an update.
            _s.IsUpdate = File.Exists(Path.Combine(_s.InstallDir, SetupConstants.ExeName));
            _s.DirProblem = null;
            try
            {
                // An invalid root or unreadable drive lands in the catch, leaving only the size
                // hint and no problem.
                var drive = new DriveInfo(Path.GetPathRoot(_s.InstallDir));
                long free = drive.AvailableFreeSpace;
                _s.SpaceText = "Нужно около 120 МБ · свободно " + FormatSize(free);
                if (free < SetupConstants.NeedBytes) _s.DirProblem = "Мало места на диске: нужно около " + FormatSize(SetupConstants.NeedBytes) + ", свободно " + FormatSize(free) + ".";
            }
            catch { _s.SpaceText = "Нужно около 120 МБ"; }
            // Write access is checked only when space is fine, so at most one problem message is
            // shown.
            if (_s.DirProblem == null && !Installer.CanWrite(_s.InstallDir))
                _s.DirProblem = "Нет доступа к этой папке (например, Program Files требует прав администратора). Выбери другую.";
        }

        private static string FormatSize(long bytes)
        {
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            // 1.5 GB prints as "1.5 ГБ", while 125829120 bytes prints as "120 МБ"; the decimal
            // separator follows the current culture.
            return gb >= 1 ? gb.ToString("0.#") + " ГБ" : (bytes / 1024.0 / 1024.0).ToString("0") + " МБ";
        }

        private void StartInstall()
        {
            if (_s.Busy) return;
            // The folder is checked again because disk or access may have changed since it was
            // chosen; on a problem the user is sent back to Welcome.
            RefreshDir();
            if (_s.DirProblem != null) { _s.Page = Page.Welcome; return; }
            _s.Busy = true;
            _s.Page = Page.Installing;
            _s.Step = 0;
            _s.Progress = 0;
            _s.Detail = "Готовлю папку…";

            // The job is built on the UI thread with Report as its progress callback, and Install
            // runs on the pool thread.
            var job = new Installer(_s.InstallDir, _s.DesktopShortcut, Report);
            Task.Run(() =>
            {
                string error = null, launched = null;
                try { launched = job.Install(); }
                catch (Exception ex) { error = Installer.Explain(ex); }
                // Results return to the UI thread before any state is touched.
                BeginInvoke(new Action(() =>
                {
                    _s.Busy = false;
                    if (error != null) { _s.Page = Page.Error; _s.Error = error; Invalidate(); return; }
                    _s.Page = Page.Done; _s.Step = 4; _s.Progress = 1;
                    Invalidate();
                    // The Done page stays visible for 1.4 s; then the path returned by Install is
                    // launched and the window closes, which works because Busy is already false.
                    var t = new Timer { Interval = 1400 };
                    t.Tick += (o, e) => { t.Stop(); Installer.Launch(launched); Close(); };
                    t.Start();
                }));
            });
        }

        private void StartUninstall()
        {
            if (_s.Busy) return;
            _s.Busy = true;
            _s.Page = Page.Uninstalling;
            _s.Step = 0;
            _s.Progress = 0;
            _s.Detail = "";
            // Copied to locals so the worker never reads the shared state.
            string dir = _s.InstallDir;
            bool delData = _s.DeleteData;
            Task.Run(() =>
            {
                string error = null;
                try { Installer.Uninstall(dir, delData, Report); }
                catch (Exception ex) { error = Installer.Explain(ex); }
                BeginInvoke(new Action(() =>
                {
                    _s.Busy = false;
                    if (error != null) { _s.Page = Page.Error; _s.Error = error; }
                    else { _s.Page = Page.UninstallDone; _s.Step = 4; _s.Progress = 1; }
                    Invalidate();
                }));
            });
        }

        /// <summary>
        /// Called from the worker thread and only posts the values to the UI thread; OnFrame
        /// redraws them. Any exception from BeginInvoke is swallowed, so a late report cannot fail
        /// the job.
        /// </summary>
        private void Report(int step, double progress, string detail)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    _s.Step = step;
                    _s.Progress = progress;
                    // A null detail keeps the previous text.
                    if (detail != null) _s.Detail = detail;
                }));
            }
            catch { }
        }
    }
}
