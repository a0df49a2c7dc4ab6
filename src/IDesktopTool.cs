using System.Windows.Forms;

namespace CtrlCTip
{
    /// <summary>
    /// A tool shown in the main window: its name, on/off state, status line and settings page.
    /// </summary>
    internal interface IDesktopTool
    {
        string Name { get; }
        bool Enabled { get; }
        string Status { get; }
        void ApplyConfig(AppConfig config);
        void SetEnabled(bool enabled);
        Control CreatePage();
    }
}
