using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CtrlCTip
{
    /// <summary>
    /// Reads the clipboard for the toast. A clipboard that cannot be opened reads as absent.
    /// </summary>
    internal static class ClipboardReader
    {
        /// <summary>
        /// Set by applications whose copies should not be watched, such as password managers.
        /// </summary>
        private const string ExclusionFormat = "ExcludeClipboardContentFromMonitorProcessing";

        /// <summary>
        /// Each run of white space becomes one space; longer text is cut to maxLength with "…".
        /// </summary>
        internal static string BuildPreview(string text, int maxLength)
        {
            string folded = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            return folded.Length <= maxLength ? folded : folded.Substring(0, Math.Max(0, maxLength - 1)) + "…";
        }

        /// <summary>
        /// Names compare case-insensitively, with or without ".exe".
        /// </summary>
        internal static bool IsIgnoredProcess(IEnumerable<string> names, string foreground, string owner)
        {
            if (names == null) { return false; }
            foreach (string name in names)
            {
                string bare = BareName(name);
                if (bare.Length > 0 && (bare == BareName(foreground) || bare == BareName(owner))) { return true; }
            }
            return false;
        }

        private static string BareName(string name)
        {
            name = (name ?? "").Trim().ToLowerInvariant();
            return name.EndsWith(".exe") ? name.Substring(0, name.Length - 4) : name;
        }

        internal static bool IsExcluded(IDataObject data) { return data.GetDataPresent(ExclusionFormat, false); }

        internal static bool HasFormat(string name)
        {
            try { return Clipboard.ContainsData(name); }
            catch (Exception) { return false; }
        }

        internal static bool IsContentExcludedFromMonitoring() { return HasFormat(ExclusionFormat); }

        internal static bool HasMonitorExclusion() { return IsContentExcludedFromMonitoring(); }

        /// <summary>
        /// Files, then images, then text; null when the clipboard cannot be read.
        /// </summary>
        internal static ToastContent Read(int previewLength)
        {
            IDataObject data;
            try { data = Clipboard.GetDataObject(); }
            catch (Exception) { return null; }
            if (data == null) { return null; }
            string summary = null;
            string[] files = data.GetData(DataFormats.FileDrop, false) as string[];
            if (files != null && files.Length > 0) { summary = files.Length + " 个文件 · " + Path.GetFileName(files[0]); }
            else if (data.GetDataPresent(DataFormats.Bitmap))
            {
                using (Image image = data.GetData(DataFormats.Bitmap) as Image)
                { if (image != null) { summary = image.Width + " × " + image.Height; } }
            }
            else { summary = BuildPreview(data.GetData(DataFormats.UnicodeText) as string, previewLength); }
            return new ToastContent("已复制", string.IsNullOrEmpty(summary) ? null : summary);
        }
    }
}
