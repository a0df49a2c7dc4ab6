/*
 * Shows history entries in a borderless topmost window that never takes focus, so the window being
 * pasted into keeps the keyboard. OpenAt sizes and places the window from the DPI near a screen
 * point. ScrollSelection moves the highlight, OnMouseDown commits a clicked row through the commit
 * callback, and OnPaint draws the visible rows starting at _first. SelectedEntry exposes the
 * highlighted entry to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CtrlCTip
{
    internal sealed class HistoryPicker : Form
    {
        private readonly HistoryEntry[] _items;
        private readonly Action<HistoryEntry> _commit;
        /// <summary>
        /// Decoded thumbnails keyed by item index, filled on first paint; a null value marks
        /// thumbnail bytes that failed to decode, so they are not decoded again.
        /// </summary>
        private readonly Dictionary<int, Bitmap> _images = new Dictionary<int, Bitmap>();
        private readonly Font _body = new Font("Microsoft YaHei UI", 10);
        private readonly Font _title = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
        /// <summary>
        /// _selected is the highlighted index and _first is the index of the top visible row. The
        /// other fields are pixel layout sizes that stay zero until OpenAt computes them; painting
        /// and hit testing both read them.
        /// </summary>
        private int _selected, _first, _wheelDelta, _row, _head, _foot, _rows, _pad;
        internal HistoryEntry SelectedEntry { get { return _items.Length == 0 ? null : _items[_selected]; } }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);

        internal HistoryPicker(HistoryEntry[] items, Action<HistoryEntry> commit)
        {
            _items = items;
            _commit = commit;
            Text = "复制历史";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            Font = _body;
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00000080 | 0x08000000; return p; } // tool window, no activate.
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0021) { m.Result = new IntPtr(3); return; } // mouse activate: do not activate.
            base.WndProc(ref m);
        }

        internal void OpenAt(Point point)
        {
            // Sizes scale with the DPI near the point, never below 1; at 144 DPI the scale is 1.5,
            // so _pad is 18 and rows are at least 69 pixels tall.
            float scale = Math.Max(1, Native.GetDpiNear(point) / 96f);
            Rectangle work = Screen.FromPoint(point).WorkingArea;
            _pad = (int)(12 * scale);
            _head = Math.Max(_title.Height + _pad, (int)(42 * scale));
            _row = Math.Max(_body.Height + _pad, (int)(46 * scale));
            _foot = Math.Max(_body.Height + _pad, (int)(36 * scale));
            // Shows at most seven rows, no more than there are items and no more than fit the
            // working area, but always at least one. With ten items, scale 1 and a 1040-pixel
            // working area, (1040 − 42 − 36) / 46 = 20 rows fit, so 7 are shown, assuming the
            // font-based minimums are smaller.
            _rows = Math.Max(1, Math.Min(Math.Min(7, Math.Max(1, _items.Length)), (work.Height - _head - _foot) / _row));
            int width = Math.Min(work.Width, (int)(360 * scale));
            int height = _head + _foot + _rows * _row;
            // Places the window to the right of and below the point, clamped into the working area
            // horizontally; it flips above the point if it would pass the bottom edge.
            int x = Math.Max(work.Left, Math.Min(work.Right - width, point.X + _pad));
            int y = point.Y + _pad; if (y + height > work.Bottom) y = Math.Max(work.Top, point.Y - height - _pad);
            Bounds = new Rectangle(x, y, width, height);
            const uint flags = 0x0010 | 0x0040; // no activate, show window.
            // The -1 handle is HWND_TOPMOST, which keeps the list above the target window. A
            // failure surfaces as Win32Exception, which the shortcut handler catches to abandon
            // opening.
            if (!SetWindowPos(Handle, new IntPtr(-1), x, y, width, height, flags))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            Native.ApplyRoundedCorners(Handle, Color.FromArgb(207, 208, 223));
        }

        internal void ScrollSelection(int delta)
        {
            // Wheel deltas accumulate until a full 120-unit notch. The C# remainder keeps its
            // sign, so −180 gives one notch down and leaves −60 for the next event.
            _wheelDelta += delta; int notches = _wheelDelta / 120; _wheelDelta %= 120;
            if (_items.Length == 0 || notches == 0) return;
            // A positive delta (wheel turned away from the user) moves toward index 0, and the
            // result is clamped to the list.
            _selected = Math.Max(0, Math.Min(_items.Length - 1, _selected - notches));
            // Scrolls just enough to keep the selection visible: with 7 rows, _first 0 and
            // _selected 9, _first becomes 9 − 7 + 1 = 3.
            _first = Math.Max(0, Math.Min(_selected, Math.Max(_first, _selected - _rows + 1)));
            Invalidate();
        }
        protected override void OnMouseWheel(MouseEventArgs e) { ScrollSelection(e.Delta); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || e.Y < _head || e.Y >= _head + _rows * _row) return;
            // The clicked row is counted from _first; clicks on empty rows after the last item are
            // ignored.
            int index = _first + (e.Y - _head) / _row; if (index < _items.Length) _commit(_items[index]);
        }

        private void Caption(Graphics g, string text, Font font, Rectangle r, Color color, bool right)
        {
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, text, font, r, color, right ? flags | TextFormatFlags.Right : flags);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle head = new Rectangle(_pad, 0, Width - 2 * _pad, _head);
            Caption(g, Text, _title, head, SettingsStyle.Ink, false);
            if (_items.Length > 0)
                Caption(g, (_selected + 1) + " / " + _items.Length, _body, head, SettingsStyle.Muted, true);
            if (_items.Length == 0)
                Caption(g, "还没有记录，先复制一段文字或一张图片。", _body, new Rectangle(_pad, _head, Width - 2 * _pad, _row), SettingsStyle.Muted, false);
            for (int r = 0; r < _rows && _first + r < _items.Length; r++)
            {
                int index = _first + r; HistoryEntry item = _items[index];
                Rectangle row = new Rectangle(_pad / 2, _head + r * _row, Width - _pad, _row);
                if (index == _selected) SettingsStyle.Box(g, row, _pad / 2, Color.FromArgb(236, 236, 251), Color.Empty);
                // The thumbnail column is as wide as a row is tall plus one pad, and the caption
                // starts half a pad to its right.
                int textLeft = _row + _pad;
                Rectangle thumb = new Rectangle(_pad, row.Y, textLeft, row.Height);
                Bitmap image;
                if (item.Thumbnail != null && item.Thumbnail.Length > 0 && !_images.ContainsKey(index))
                    try
                    {
                        using (MemoryStream s = new MemoryStream(item.Thumbnail))
                        using (Image loaded = Image.FromStream(s)) _images[index] = new Bitmap(loaded);
                    }
                    catch (ArgumentException) { _images[index] = null; }
                if (_images.TryGetValue(index, out image) && image != null)
                {
                    // Fits the cached image inside the column with 4 and 8 pixels of margin,
                    // keeping its aspect ratio, and centers it. Entries without a usable thumbnail
                    // show their kind label instead.
                    float ratio = Math.Min((thumb.Width - 4) / (float)image.Width, (thumb.Height - 8) / (float)image.Height);
                    int drawWidth = (int)(image.Width * ratio), drawHeight = (int)(image.Height * ratio);
                    g.DrawImage(image, thumb.X + (thumb.Width - drawWidth) / 2, thumb.Y + (thumb.Height - drawHeight) / 2, drawWidth, drawHeight);
                }
                else Caption(g, item.Kind, _body, thumb, SettingsStyle.Accent, false);
                int left = thumb.Right + _pad / 2;
                Caption(g, item.Caption, _body, new Rectangle(left, row.Y, Width - left - _pad, row.Height), SettingsStyle.Ink, false);
            }
            Caption(g, "滚轮选择 · 松开 V 或点击粘贴 · Esc 取消", _body, new Rectangle(_pad, Height - _foot, Width - 2 * _pad, _foot), SettingsStyle.Muted, false);
            ControlPaint.DrawBorder(g, ClientRectangle, Color.FromArgb(215, 216, 225), ButtonBorderStyle.Solid);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { foreach (Bitmap image in _images.Values) if (image != null) image.Dispose(); _images.Clear(); _body.Dispose(); _title.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
