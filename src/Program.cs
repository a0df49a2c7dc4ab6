/*
 * Loads the settings and builds the clipboard tool, history store, recorder and shortcut, then
 * shows the tool's page in a centered window until it closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CtrlCTip
{
    internal static class Program
    {
        /// <summary>
        /// Creates the parts, joins them, and runs the main window; closing it disposes them all.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppConfig config = AppConfig.Load();
            // The tool receives config.Save as a callback so it can write the configuration back.
            using (ClipboardTool tool = new ClipboardTool(config.Save))
            {
                tool.ApplyConfig(config);
                // History lives under the local application data folder, in a subfolder named
                // after this namespace, then History.
                HistoryStore store = new HistoryStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(Program).Namespace, "History"));
                // The shortcut reads the store's live list through Entries and restores picks
                // through the recorder. It reports errors in a message box captioned with the
                // tool's name.
                using (HistoryRecorder recorder = new HistoryRecorder(store, config))
                using (HistoryShortcut shortcut = new HistoryShortcut(store.Entries, recorder.Restore,
                    delegate(string message) { MessageBox.Show(message, tool.Name); }, tool.OnPasted))
                using (Form window = new Form { Text = tool.Name, ClientSize = new Size(520, 400), StartPosition = FormStartPosition.CenterScreen })
                {
                    window.Controls.Add(tool.CreatePage());
                    Application.Run(window);
                }
            }
        }
    }
}
