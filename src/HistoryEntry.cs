/*
 * Converts clipboard contents into a history record plus a separate payload byte array, and later
 * puts a stored payload back on the clipboard. Capture asks MayRecord first, then takes the first
 * format present out of file list, PNG, bitmap and Unicode text. The record keeps only a kind, a
 * caption and, for images, a PNG thumbnail. Restore reads the payload from PathName at
 * PayloadOffset and marks its clipboard data with ReplayFormat; MayRecord refuses that marker, so
 * replayed entries are not recorded again.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CtrlCTip
{
    internal sealed class HistoryEntry
    {
        internal const string ReplayFormat = "CtrlCTip.HistoryReplay";
        internal string PathName, Kind, Caption;
        internal byte[] Thumbnail;
        /// <summary>
        /// Start of this entry's payload in the file at PathName; Restore reads from here to the
        /// end of the file.
        /// </summary>
        internal long PayloadOffset;

        internal static bool MayRecord(IDataObject data)
        {
            if (data == null || ClipboardReader.IsExcluded(data) || data.GetDataPresent(ReplayFormat, false)) return false;
            // Without the CanIncludeInClipboardHistory flag the data may be kept. With the flag,
            // the value must be 1, either as an int or as at least four bytes (array or stream)
            // that BitConverter reads as 1; any other type means no.
            if (!data.GetDataPresent("CanIncludeInClipboardHistory", false)) return true;
            object value = data.GetData("CanIncludeInClipboardHistory", false);
            if (value is int) return (int)value == 1;
            byte[] bytes = value as byte[]; MemoryStream stream = value as MemoryStream; if (stream != null) bytes = stream.ToArray();
            return bytes != null && bytes.Length >= 4 && BitConverter.ToInt32(bytes, 0) == 1;
        }

        internal static HistoryEntry Capture(IDataObject data, out byte[] payload)
        {
            payload = null;
            if (!MayRecord(data)) return null;
            if (data.GetDataPresent(DataFormats.FileDrop, false))
            {
                string[] files = data.GetData(DataFormats.FileDrop, false) as string[];
                if (files == null || files.Length == 0) return null;
                // Paths are joined with NUL, a character no Windows path contains, so Restore can
                // split them back exactly.
                payload = Encoding.UTF8.GetBytes(string.Join("\0", files));
                return new HistoryEntry { Kind = "文件", Caption = files.Length + " 个文件 · " + Path.GetFileName(files[0]) };
            }
            if (data.GetDataPresent("PNG", false))
            {
                // The original PNG bytes, taken from a stream or an array, become the payload
                // unchanged; only the Bitmap branch re-encodes.
                object raw = data.GetData("PNG", false); MemoryStream memory = raw as MemoryStream; byte[] bytes = memory == null ? raw as byte[] : memory.ToArray();
                if (bytes != null)
                    using (MemoryStream stream = new MemoryStream(bytes))
                    using (Image image = Image.FromStream(stream)) return CaptureImage(image, bytes, out payload);
            }
            if (data.GetDataPresent(DataFormats.Bitmap))
                using (Image image = data.GetData(DataFormats.Bitmap) as Image) if (image != null) return CaptureImage(image, null, out payload);
            string text = data.GetData(DataFormats.UnicodeText) as string;
            if (string.IsNullOrEmpty(text)) return null;
            payload = Encoding.UTF8.GetBytes(text); string preview = ClipboardReader.BuildPreview(text, 100);
            return new HistoryEntry { Kind = "文本", Caption = string.IsNullOrWhiteSpace(preview) ? "空白文本" : preview };
        }

        private static HistoryEntry CaptureImage(Image image, byte[] original, out byte[] payload)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                if (original == null) image.Save(stream, ImageFormat.Png);
                payload = original ?? stream.ToArray();
            }
            // Fits the thumbnail in 84×52 without enlarging. An 800×400 image gets min(1, 0.105,
            // 0.13) = 0.105 and becomes 84×42, and a 40×20 image keeps ratio 1. Math.Max stops a
            // 2000×1 image from getting height 0.
            float ratio = Math.Min(1, Math.Min(84f / image.Width, 52f / image.Height));
            using (Bitmap thumb = new Bitmap(Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio))))
            using (Graphics graphics = Graphics.FromImage(thumb))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.DrawImage(image, 0, 0, thumb.Width, thumb.Height); thumb.Save(stream, ImageFormat.Png);
                return new HistoryEntry { Kind = "图片", Caption = image.Width + " × " + image.Height, Thumbnail = stream.ToArray() };
            }
        }

        internal void Restore()
        {
            // The checked cast throws OverflowException rather than wrapping if the payload is
            // over int.MaxValue bytes.
            byte[] content; using (BinaryReader reader = new BinaryReader(File.OpenRead(PathName))) { reader.BaseStream.Position = PayloadOffset; content = reader.ReadBytes(checked((int)(reader.BaseStream.Length - PayloadOffset))); }
            DataObject data = new DataObject(); data.SetData(ReplayFormat, false, new MemoryStream(new byte[] { 1 }));
            if (Kind == "图片")
            {
                // Image.FromStream moved the stream, so its position is reset before SetDataObject
                // copies the data (five tries, 20 ms apart). This happens while the stream and
                // bitmap are still undisposed.
                using (MemoryStream stream = new MemoryStream(content)) using (Image image = Image.FromStream(stream)) using (Bitmap bitmap = new Bitmap(image)) { data.SetData("PNG", false, stream); data.SetData(DataFormats.Bitmap, true, bitmap); stream.Position = 0; Clipboard.SetDataObject(data, true, 5, 20); }
                return;
            }
            string text = Encoding.UTF8.GetString(content);
            if (Kind == "文件") data.SetData(DataFormats.FileDrop, true, text.Split(new[] { '\0' })); else data.SetText(text, TextDataFormat.UnicodeText);
            Clipboard.SetDataObject(data, true, 5, 20);
        }
    }
}
