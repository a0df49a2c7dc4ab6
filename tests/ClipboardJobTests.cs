/*
 * Drives a running app through real clipboard copies and checks the toast text, the status line,
 * the saved settings and the history store. Toasts are read back as title and preview joined by a
 * bar. Negative checks wait a full second before concluding that nothing appeared.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CtrlCTip.Tests
{
    public class ClipboardJobTests
    {
        [Fact]
        public void CopyByAnotherClientShowsToastWithSummary()
        {
            using (TestApp app = new TestApp(new AppConfig()))
            {
                Assert.Equal("正在监听剪贴板", app.Tool.Status);
                TestApp.Copy("some   text\nnext");
                Assert.True(TestApp.Until(delegate { return app.Toast() != null; }));
                // Runs of spaces and the newline fold into single spaces in the preview.
                Assert.Equal("已复制|some text next", app.Toast());
            }
        }

        [Fact]
        public void SummaryOffShowsTitleOnly()
        {
            using (TestApp app = new TestApp(new AppConfig { ShowPreview = false }))
            {
                TestApp.Copy("secret");
                Assert.True(TestApp.Until(delegate { return app.Toast() == "已复制|"; }));
            }
        }

        [Fact]
        public void EnableSwitchPausesToastsAndIsSaved()
        {
            using (TestApp app = new TestApp(new AppConfig()))
            {
                string status = app.On(delegate
                {
                    // These paths follow the settings page's nesting: the first switch in its
                    // first panel, and a deeper control whose text is the status.
                    SettingsSwitch enabled = app.Window.Controls[0].Controls[0].Controls.OfType<SettingsSwitch>().First();
                    enabled.Checked = false;
                    return app.Window.Controls[0].Controls[0].Controls[0].Controls[0].Controls[2].Text;
                });
                Assert.Equal("已暂停", status);
                // Loading from disk shows the switch change was saved, not only applied.
                Assert.False(AppConfig.Load().Enabled);
                TestApp.Copy("paused");
                Assert.False(TestApp.Until(delegate { return app.Toast() != null; }, 1000));
            }
        }

        [Fact]
        public void IgnoredProcessGetsNeitherToastNorEntry()
        {
            using (TestApp app = new TestApp(new AppConfig { IgnoreProcesses = new[] { "xclip" } }))
            using (Process xclip = TestApp.Copy("from an ignored process", true))
            {
                Assert.False(TestApp.Until(delegate { return app.Toast() != null || app.Store.Entries().Length > 0; }, 1000));
                xclip.Kill();
            }
        }

        [Fact]
        public void RecorderStoresCopyOnceAndLastsAcrossRestart()
        {
            string folder = System.IO.Path.Combine(TestApp.Root, "restart");
            using (TestApp app = new TestApp(new AppConfig(), folder))
            {
                TestApp.Copy("kept");
                Assert.True(TestApp.Until(delegate { return app.Store.Entries().Length == 1; }));
                TestApp.Copy("kept");
                // The identical copy maps to the same file; the pause gives the recorder time to
                // act before counting.
                Thread.Sleep(500);
                Assert.Single(app.Store.Entries());
            }
            // A fresh store over the same folder must read the entry back from its file.
            Assert.Equal("kept", new HistoryStore(folder).Entries().Single().Caption);
        }
    }
}
