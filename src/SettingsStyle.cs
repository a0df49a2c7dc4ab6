/*
 * Shared drawing helpers and three owner-drawn controls for the settings pages: a push button with
 * an optional eye icon, segmented choices built on radio buttons, and a toggle switch. Each
 * control paints itself in OnPaint through SettingsStyle.Box, which fills a rounded rectangle and
 * can optionally stroke it. The button and the segment choices size themselves from text measured
 * with the same prefix, single-line and padding flags used for drawing. Geometry scales from each
 * control's own Padding or Height, so its proportions hold when autoscaling changes those values.
 * Hover and pressed states are worked out at paint time from the cursor position and mouse
 * capture, not stored in fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CtrlCTip
{
    internal static class SettingsStyle
    {
        public static readonly Color Ink = Color.FromArgb(43, 44, 54);
        public static readonly Color Muted = Color.FromArgb(99, 102, 117);
        public static readonly Color Accent = Color.FromArgb(88, 86, 164);
        public static readonly Color Track = Color.FromArgb(240, 240, 245);
        /// <summary>
        /// Turns off ampersand mnemonics and TextRenderer's extra padding; Center shares these
        /// flags, so measured and drawn widths agree.
        /// </summary>
        private const TextFormatFlags CaptionFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        public const TextFormatFlags Center = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        /// <summary>
        /// The choices are radio buttons that share the track as their parent, so checking one
        /// unchecks the others. CheckedChanged fires for both the newly checked and the unchecked
        /// choice, but the Checked filter means select receives only the new index.
        /// </summary>
        public static TableLayoutPanel Segments(string name, string[] labels, int selected, Action<int> select)
        {
            TableLayoutPanel track = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = Math.Max(1, labels.Length), RowCount = 1,
                Padding = new Padding(3), Anchor = AnchorStyles.Right, Margin = Padding.Empty, AccessibleName = name
            };
            track.Paint += delegate(object sender, PaintEventArgs e)
            { Box(e.Graphics, track.ClientRectangle, 8 * track.Height / 34F, Track, Color.Empty); };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copied so that each closure keeps its own index instead of the loop's final
                // value.
                int index = i;
                // A selected value outside the label range leaves every choice unchecked.
                SegmentChoice choice = new SegmentChoice(labels[i], i == selected);
                track.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                track.Controls.Add(choice, i, 0);
                choice.CheckedChanged += delegate { if (choice.Checked) { select(index); } };
            }
            return track;
        }

        public static Size MeasureCaption(Control button)
        {
            using (Graphics graphics = button.CreateGraphics())
            {
                return TextRenderer.MeasureText(graphics, button.Text, button.Font, Size.Empty, CaptionFlags);
            }
        }

        public static Rectangle CaptionBounds(Control button)
        {
            Padding padding = button.Padding;
            // Client area minus padding, clamped to zero when the padding exceeds the size.
            return new Rectangle(padding.Left, padding.Top,
                Math.Max(0, button.ClientSize.Width - padding.Horizontal),
                Math.Max(0, button.ClientSize.Height - padding.Vertical));
        }

        public static bool Hover(Control control)
        { return control.ClientRectangle.Contains(control.PointToClient(Control.MousePosition)); }

        public static void Box(Graphics g, RectangleF bounds, float radius, Color fill, Color border)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by half a pixel so a one-pixel border stroke lands on pixel centres inside the
            // bounds.
            bounds.Inflate(-.5F, -.5F);
            // The radius is capped at half the inset height: a 21-pixel rail asked for 10.5
            // becomes 20 pixels tall and gets a radius of 10, which makes a full pill shape.
            using (GraphicsPath path = DrawingUtil.RoundedRect(bounds, Math.Min(radius, bounds.Height / 2)))
            using (SolidBrush brush = new SolidBrush(fill))
            {
                g.FillPath(brush, path);
                // A Color.Empty border means fill only.
                if (!border.IsEmpty) { using (Pen pen = new Pen(border)) { g.DrawPath(pen, path); } }
            }
        }

        public static void Divider(Graphics g, Control row)
        {
            using (Pen pen = new Pen(Color.FromArgb(235, 235, 240)))
            { g.DrawLine(pen, 0, row.Height - 1, row.Width - 1, row.Height - 1); }
        }
    }

    internal class SettingsButton : Button
    {
        private readonly bool _showEye;

        internal SettingsButton(string caption, bool showEye = false)
        {
            _showEye = showEye;
            Text = caption;
            Padding = new Padding(13, 8, 13, 8);
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AutoSize = true;
            Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Space reserved for the eye icon is three times the top padding, which is 24 px at the
        /// default padding of 8.
        /// </summary>
        private int IconSpace { get { return _showEye ? Padding.Top * 3 : 0; } }

        /// <summary>
        /// The proposed size is ignored. For example, a 60×17 caption with the eye and padding 13/8
        /// gives a width of 26 + 24 + 60 = 110 and a height of 16 + max(17, 16) = 33.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text = SettingsStyle.MeasureCaption(this);
            Padding padding = Padding;
            return new Size(padding.Horizontal + IconSpace + text.Width,
                Padding.Vertical + Math.Max(text.Height, 2 * Padding.Top));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Padding padding = Padding;
            // Scale relative to the default top padding of 8, so the eye stroke and corner radius
            // follow the padding.
            float scale = padding.Top / 8F;
            bool hover = Enabled && SettingsStyle.Hover(this);
            // Pressed applies only while the cursor is over the button, the control holds mouse
            // capture and the left button is down.
            bool pressed = hover && Capture && MouseButtons == MouseButtons.Left;
            Color fill = pressed ? Color.FromArgb(226, 226, 239) : hover ? Color.FromArgb(241, 241, 248) : Color.White;
            Color border = Focused && ShowFocusCues ? SettingsStyle.Accent : Color.FromArgb(208, 209, 219);
            // Cleared to white first so the anti-aliased rounded corners blend into the white
            // page.
            g.Clear(Color.White);
            SettingsStyle.Box(g, ClientRectangle, 8F * scale, fill, border);
            if (_showEye)
            {
                using (Pen pen = new Pen(SettingsStyle.Ink, 1.4F * scale))
                using (GraphicsPath eye = new GraphicsPath())
                {
                    GraphicsState state = g.Save();
                    // Moves the origin to the left padding and vertical middle; the eye spans
                    // 15×scale wide with a 4×scale pupil centred at x 7.5, and Save/Restore
                    // removes the transform before the text is drawn.
                    g.TranslateTransform(Padding.Left, Height / 2F);
                    eye.AddBezier(0, 0, 4 * scale, -7 * scale, 11 * scale, -7 * scale, 15 * scale, 0);
                    eye.AddBezier(15 * scale, 0, 11 * scale, 7 * scale, 4 * scale, 7 * scale, 0, 0);
                    g.DrawPath(pen, eye);
                    g.DrawEllipse(pen, 5.5F * scale, -2 * scale, 4 * scale, 4 * scale);
                    g.Restore(state);
                }
            }
            Rectangle content = SettingsStyle.CaptionBounds(this);
            // The caption is shifted past the icon space so the centred text does not overlap the
            // eye.
            content.X += IconSpace;
            content.Width = Math.Max(0, content.Width - IconSpace);
            TextRenderer.DrawText(g, Text, Font, content, Enabled ? SettingsStyle.Ink : SystemColors.GrayText, SettingsStyle.Center);
        }
    }

    internal sealed class PreviewButton : SettingsButton
    { public PreviewButton() : base("预览提示", true) { } }

    internal sealed class SegmentChoice : RadioButton
    {
        public SegmentChoice(string text, bool selected)
        {
            // The button appearance draws each choice as a segment, while selection still follows
            // radio-button rules.
            Text = text; Appearance = Appearance.Button; FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand;
            Checked = selected; Padding = new Padding(12, 6, 12, 6); Margin = Padding.Empty; AutoSize = true;
            DoubleBuffered = true;
        }

        public override Size GetPreferredSize(Size proposedSize)
        { return SettingsStyle.MeasureCaption(this) + Padding.Size; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(SettingsStyle.Track);
            bool hover = SettingsStyle.Hover(this);
            // Checked segments fill white, hovered ones fill a light tint, and others match the
            // track; focus then replaces the border and a left-button press replaces the fill.
            Color fill = Checked ? Color.White : hover ? Color.FromArgb(230, 230, 239) : SettingsStyle.Track;
            Color border = Checked ? Color.FromArgb(214, 215, 224) : Color.Empty;
            if (Focused && ShowFocusCues) { border = SettingsStyle.Accent; }
            if (hover && Capture && MouseButtons == MouseButtons.Left) { fill = Color.FromArgb(224, 224, 235); }
            // The radius scales with height: 6 px at a height of 28.
            SettingsStyle.Box(g, ClientRectangle, 6 * Height / 28F, fill, border);
            TextRenderer.DrawText(g, Text, Font, SettingsStyle.CaptionBounds(this), Checked ? SettingsStyle.Ink : SettingsStyle.Muted, SettingsStyle.Center);
        }
    }

    internal sealed class SettingsSwitch : CheckBox
    {
        public SettingsSwitch(string label, bool selected)
        {
            Text = label; Checked = selected;
            // The fixed height of 51 is the reference that OnPaint divides by to get its scale.
            AutoSize = false; Dock = DockStyle.Fill; Height = 51; Margin = Padding.Empty;
            Cursor = Cursors.Hand; DoubleBuffered = true;
            // UserPaint hands all drawing to OnPaint; ResizeRedraw is needed because the geometry
            // depends on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float scale = Height / 51F;
            bool hover = SettingsStyle.Hover(this);
            bool pressed = hover && Capture && MouseButtons == MouseButtons.Left;
            g.Clear(Color.White);
            // The rail is 37×21 at scale 1, right-aligned and centred vertically: with Width 400
            // and Height 51 it sits at x 363 and y 15.
            RectangleF rail = new RectangleF(Width - 37 * scale, (Height - 21 * scale) / 2F, 37 * scale, 21 * scale);
            Color fill = Checked ? (hover ? Color.FromArgb(74, 72, 148) : SettingsStyle.Accent) :
                (hover ? Color.FromArgb(229, 229, 238) : SettingsStyle.Track);
            Color border = Checked ? fill : Color.FromArgb(175, 177, 191);
            SettingsStyle.Box(g, rail, rail.Height / 2F, fill, border);
            float diameter = 13F * scale;
            float expanded = pressed ? 16F * scale : diameter;
            // When checked, the thumb is anchored 4 px from the rail's right end, so pressing
            // widens it leftwards: x goes from 400 − 4 − 13 = 383 to 380. Its top at 15 + 4 = 19
            // leaves a 4 px gap above and below the 13 px thumb.
            float x = Checked ? rail.Right - 4F * scale - expanded : rail.Left + 4F * scale;
            RectangleF thumb = new RectangleF(x, rail.Top + 4F * scale, expanded, diameter);
            SettingsStyle.Box(g, thumb, diameter / 2F, Checked ? Color.White : Color.FromArgb(123, 126, 141), Color.Empty);
            // The label stops 8 px before the rail so long text does not run under it.
            Rectangle textBounds = new Rectangle(0, 0, (int)rail.Left - 8, Height);
            TextRenderer.DrawText(g, Text, Font, textBounds, SettingsStyle.Ink,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            SettingsStyle.Divider(g, this);
            // The focus rectangle is inset by 1 px horizontally and 2 px vertically, keeping it
            // clear of the bottom divider.
            if (Focused && ShowFocusCues) { ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -1, -2)); }
        }
    }
}
