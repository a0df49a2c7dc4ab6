/*
 * Shows a short notice without taking focus. ShowContent sizes the window from its text, places
 * it, rounds its corners and starts a Forms timer. On the tick the toast hides and Finished is
 * raised on the UI thread. OnPaint draws whatever content was shown last.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CtrlCTip
{
    /// <summary>
    /// A small borderless topmost window that never takes focus. It hides itself after a short
    /// hold and then raises Finished.
    /// </summary>
    internal sealed class ToastForm : Form
    {
        private const int HoldMs = 1600;
        private readonly Font _titleFont = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
        private readonly Font _previewFont = new Font("Microsoft YaHei UI", 9);
        private readonly Timer _hold = new Timer();
        private ToastContent _content;
        public event EventHandler Finished;

        public ToastForm()
        {
            Text = "CtrlCTip.Toast";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            DoubleBuffered = true;
            BackColor = Color.White;
            // HideToast stops the timer, so each ShowContent yields only one tick and one
            // Finished.
            _hold.Tick += delegate { HideToast(); EventHandler handler = Finished; if (handler != null) { handler(this, EventArgs.Empty); } };
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00000080 | 0x08000000; return p; } // tool window, no activate.
        }

        internal ToastContent Content { get { return _content; } }

        /// <summary>
        /// "corner" places the toast at the bottom right of the working area; any other position
        /// beside the mouse pointer. Either way it stays inside the screen.
        /// </summary>
        public void ShowContent(ToastContent content, AppConfig config, int holdOverrideMs)
        {
            _content = content;
            bool preview = !string.IsNullOrEmpty(content.Preview);
            int width = TextRenderer.MeasureText(content.Title, _titleFont).Width;
            if (preview) { width = Math.Max(width, TextRenderer.MeasureText(content.Preview, _previewFont).Width); }
            // Width is the widest text plus 32, kept between 120 and 320. A 50 px title gives 120;
            // a 400 px title gives 320 and is cut by the ellipsis in OnPaint. Height makes room
            // for a second line only when there is a preview.
            Size size = new Size(Math.Max(120, Math.Min(320, width + 32)), preview ? 60 : 38);
            Point cursor = Cursor.Position;
            Rectangle work = Screen.FromPoint(cursor).WorkingArea;
            Point place = config.Position == "corner" ? new Point(work.Right - size.Width - 16, work.Bottom - size.Height - 16) :
                new Point(cursor.X + 16, cursor.Y + 20);
            // Clamp example: with the working area's right edge at 1920, a width of 120 and the
            // pointer at x 1850, the place is 1866, pulled back to 1800. Max is applied last, so a
            // toast wider than the area lines up with its left or top edge.
            Bounds = new Rectangle(Math.Max(work.Left, Math.Min(work.Right - size.Width, place.X)),
                Math.Max(work.Top, Math.Min(work.Bottom - size.Height, place.Y)), size.Width, size.Height);
            Show();
            Native.ApplyRoundedCorners(Handle, Color.FromArgb(207, 208, 223));
            // Forces a repaint with the new content even when the window was already shown at the
            // same bounds.
            Invalidate();
            // Zero or a negative override falls back to the 1600 ms default.
            _hold.Interval = holdOverrideMs > 0 ? holdOverrideMs : HoldMs;
            _hold.Start();
        }

        public void HideToast()
        {
            _hold.Stop();
            Hide();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_content == null) { return; }
            // NoPrefix keeps ampersands in copied text from being drawn as underlines.
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            bool preview = !string.IsNullOrEmpty(_content.Preview);
            TextRenderer.DrawText(e.Graphics, _content.Title, _titleFont, new Rectangle(14, 6, Width - 28, 26), SettingsStyle.Ink, flags);
            if (preview) { TextRenderer.DrawText(e.Graphics, _content.Preview, _previewFont, new Rectangle(14, 30, Width - 28, 22), SettingsStyle.Muted, flags); }
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.FromArgb(207, 208, 223), ButtonBorderStyle.Solid);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _hold.Dispose(); _titleFont.Dispose(); _previewFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
