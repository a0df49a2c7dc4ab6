using System.Windows.Forms;
using Xunit;

namespace CtrlCTip.Tests
{
    /// <summary>
    /// Runs, by its name, before the other pastes: once Mono's clipboard has stalled on a restore,
    /// a later restore in the same process may not reach the target (README).
    /// </summary>
    public class PickerTests
    {
        [Fact]
        public void HoldOpensPickerAndPastesChosenEntry()
        {
            using (TestApp app = ShortcutTests.OpenPicker("first", "second"))
            {
                Assert.Equal("second", app.On(delegate { return app.Picker().SelectedEntry.Caption; }));
                app.Mouse(0x020A, 100, 100, -120);
                Assert.Equal("first", app.On(delegate { return app.Picker().SelectedEntry.Caption; }));
                app.Key(Keys.V, true);
                Assert.True(TestApp.Until(delegate { return app.Target.Text == "first"; }));
                app.Key(Keys.LControlKey, true);
                Assert.Null(app.Picker());
            }
        }
    }
}
