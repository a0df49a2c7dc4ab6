using System;
using System.IO;
using System.Web.Script.Serialization;

namespace CtrlCTip
{
    /// <summary>
    /// The settings shared by the tool and its page, kept in config.json under ApplicationData.
    /// </summary>
    internal sealed class AppConfig
    {
        public bool Enabled = true, ShowPreview = true, Sound;
        /// <summary>
        /// "cursor" places the toast beside the mouse pointer, "corner" at the bottom right.
        /// </summary>
        public string Position = "cursor";
        public int PreviewLength = 40;
        /// <summary>
        /// Process names whose copies are neither announced nor recorded.
        /// </summary>
        public string[] IgnoreProcesses = new string[0];

        internal static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), typeof(AppConfig).Namespace, "config.json"); }
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppConfig Load()
        {
            try { return new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig(); }
            catch (Exception) { return new AppConfig(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }
    }
}
