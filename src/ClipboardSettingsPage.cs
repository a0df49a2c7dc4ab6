/*
 * Builds the clipboard tool's settings page: a header with icon, title, live status and a preview
 * button, followed by switches for enabling, the content summary and sound, and then a two-choice
 * position selector. The page keeps no settings of its own; each control change is forwarded to
 * the tool or to the callbacks that ClipboardTool.CreatePage passes in, and those callbacks update
 * the shared config and save it. Rows are stacked in a single-column, auto-sized table docked to
 * the top, so the page scrolls when its area is smaller than the content.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CtrlCTip
{
    internal sealed class ClipboardSettingsPage : UserControl
    {
        /// <summary>
        /// The fonts and the icon bitmap are owned by this page and released in Dispose.
        /// </summary>
        private readonly Font _titleFont = new Font("Microsoft YaHei UI", 17, FontStyle.Bold);
        private readonly Font _statusFont = new Font("Microsoft YaHei UI", 9);
        private readonly Bitmap _icon = IconFactory.RenderBitmap(96, true);

        public ClipboardSettingsPage(ClipboardTool tool, AppConfig config,
            Action<bool> setPreview, Action<bool> setSound, Action<string> setPosition, Action preview)
        {
            Dock = DockStyle.Fill;
            // Positions and sizes below are written for 96 DPI; DPI autoscaling enlarges them on
            // denser screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            BackColor = Color.White;
            Padding = new Padding(26, 18, 26, 14);

            // With AddRows, controls are appended without a preset RowCount, and the loop at the
            // end gives each row an auto-size style.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Column 0 takes the remaining width for the identity block, and column 1 sizes itself
            // to the preview button.
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Height = 72,
                Margin = new Padding(0, 0, 0, 8),
                ColumnCount = 2,
                RowCount = 1
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The identity panel uses absolute positions: the title at x 54 clears the 43-pixel
            // icon, and the status sits beneath it at y 37.
            var identity = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 1) };
            var icon = new PictureBox
            {
                Location = new Point(0, 8),
                Size = new Size(43, 43),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = _icon
            };
            var title = new Label { Text = tool.Name, Font = _titleFont, AutoSize = true, Location = new Point(54, 0) };
            var status = new Label
            {
                Text = tool.Status,
                Font = _statusFont,
                AutoSize = true,
                ForeColor = SettingsStyle.Muted,
                Location = new Point(57, 37)
            };
            var previewButton = new PreviewButton();
            previewButton.Click += delegate { preview(); };
            identity.Controls.AddRange(new Control[] { icon, title, status });
            // Anchored only to the right, the button stays at the cell's right edge and is centred
            // vertically.
            previewButton.Anchor = AnchorStyles.Right;
            previewButton.Margin = new Padding(8, 0, 0, 10);
            header.Controls.Add(identity, 0, 0);
            header.Controls.Add(previewButton, 1, 0);
            // Draws the same bottom divider line that each switch paints for itself.
            header.Paint += delegate(object sender, PaintEventArgs e) { SettingsStyle.Divider(e.Graphics, header); };

            var enabled = new SettingsSwitch("启用复制提示", tool.Enabled);
            // The status label is refreshed after SetEnabled because the watcher may have just
            // been created, released or failed to register; it is not refreshed anywhere else.
            enabled.CheckedChanged += delegate
            {
                tool.SetEnabled(enabled.Checked);
                status.Text = tool.Status;
            };
            var summary = new SettingsSwitch("显示内容摘要", config.ShowPreview);
            summary.CheckedChanged += delegate { setPreview(summary.Checked); };
            var sound = new SettingsSwitch("播放提示音", config.Sound);
            sound.CheckedChanged += delegate { setSound(sound.Checked); };

            TableLayoutPanel row = new TableLayoutPanel();
            row.Height = 60;
            row.Margin = Padding.Empty;
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 2;
            row.RowCount = 1;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label name = new Label { Text = "提示位置", TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            // Index 1 maps to the stored value "corner"; any other stored value selects index 0,
            // and choosing that index writes "cursor".
            Control segments = SettingsStyle.Segments("提示位置", new string[] { "鼠标旁边", "屏幕右下角" },
                config.Position == "corner" ? 1 : 0, delegate(int index)
                {
                    setPosition(index == 1 ? "corner" : "cursor");
                });
            name.Margin = Padding.Empty;
            row.Controls.Add(name, 0, 0);
            row.Controls.Add(segments, 1, 0);

            // The array order is the top-to-bottom order on the page.
            Control[] controls = new Control[] { header, enabled, summary, sound, row };
            foreach (Control control in controls)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.Controls.Add(control);
            }

            Controls.Add(root);
        }

        protected override void Dispose(bool disposing)
        {
            // The owned fonts and image are released after the base disposal has already disposed
            // the child controls that use them.
            base.Dispose(disposing);
            if (disposing)
            {
                _icon.Dispose();
                _titleFont.Dispose();
                _statusFont.Dispose();
            }
        }
    }
}
