/*
 * Exercises the Ctrl+V shortcut end to end through simulated key and mouse input. A quick press
 * pastes the current clipboard, while holding the keys opens the history picker. The tests check
 * that cancelling or an empty history pastes nothing, and that a clipboard change between restore
 * and paste is reported. They also check how wheel deltas move the picker's selection. OpenPicker
 * seeds the store directly and returns an app that the caller must dispose.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CtrlCTip.Tests
{
    public class ShortcutTests
    {
        [Fact]
        public void QuickCtrlVPastesClipboardOnce()
        {
            using (TestApp app = new TestApp(new AppConfig()))
            {
                TestApp.Copy("hello");
                app.Key(Keys.LControlKey, false);
                app.Key(Keys.V, false);
                app.Key(Keys.V, true);
                app.Key(Keys.LControlKey, true);
                // Releasing V before the picker opens pastes and shows the paste toast with no
                // preview.
                Assert.True(TestApp.Until(delegate { return app.Toast() == "已粘贴|"; }));
                Assert.True(TestApp.Until(delegate { return app.Target.Text == "hello"; }));
            }
        }

        /// <summary>
        /// Stores the texts as the recorder does, then holds Ctrl+V until the picker opens.
        /// </summary>
        internal static TestApp OpenPicker(params string[] texts)
        {
            TestApp app = new TestApp(new AppConfig());
            foreach (string text in texts) { RulesTests.Capture(new DataObject(DataFormats.UnicodeText, text), app.Store); }
            app.Key(Keys.LControlKey, false);
            app.Key(Keys.V, false);
            // V and Ctrl stay held here; each caller releases them itself.
            Assert.True(TestApp.Until(delegate { return app.Picker() != null; }));
            return app;
        }

        [Theory]
        [InlineData("escape")]
        [InlineData("click outside")]
        [InlineData("other key")]
        public void CancelClosesPickerAndPastesNothing(string how)
        {
            using (TestApp app = OpenPicker("kept"))
            {
                if (how == "escape") { app.Key(Keys.Escape, false); }
                else if (how == "click outside") { app.Mouse(0x0201, 5, 5, 0); app.Mouse(0x0202, 5, 5, 0); }
                else { app.Key(Keys.A, false); app.Key(Keys.A, true); }
                Assert.Null(app.Picker());
                // Releasing the keys after a cancel must not paste the listed entry.
                app.Key(Keys.V, true);
                app.Key(Keys.LControlKey, true);
                Thread.Sleep(500);
                Assert.Equal("", app.Target.Text);
            }
        }

        [Fact]
        public void EmptyHistoryOpensEmptyPickerAndPastesNothing()
        {
            using (TestApp app = OpenPicker())
            {
                // With no entries nothing is selected, so the release has nothing to restore.
                Assert.Null(app.On(delegate { return app.Picker().SelectedEntry; }));
                app.Key(Keys.V, true);
                app.Key(Keys.LControlKey, true);
                Thread.Sleep(500);
                Assert.Null(app.Picker());
                Assert.Equal("", app.Target.Text);
            }
        }

        [Fact]
        public void ClipboardChangedBeforePasteShowsError()
        {
            using (TestApp app = OpenPicker("old"))
            {
                // Taken before the release so the wait below can tell when the restore has written
                // the clipboard.
                uint before = Native.GetClipboardSequenceNumber();
                app.Key(Keys.V, true);
                // Holds the shortcut's thread from the restore until another copy has landed, so
                // the paste that the restore queued finds a newer clipboard.
                app.On(delegate
                {
                    TestApp.Until(delegate { return Native.GetClipboardSequenceNumber() != before; });
                    Thread.Sleep(300);
                    uint restored = Native.GetClipboardSequenceNumber();
                    TestApp.Copy("newer");
                    TestApp.Until(delegate { return Native.GetClipboardSequenceNumber() != restored; });
                });
                // The clipboard no longer holds the restored entry, so an error is reported and
                // nothing is pasted.
                Assert.True(TestApp.Until(delegate { return app.Errors.Contains("此条历史未能粘贴，请重试。"); }));
                app.Key(Keys.LControlKey, true);
                Assert.Equal("", app.Target.Text);
            }
        }

        [Fact]
        public void ScrollSelectionAccumulatesDeltasClampsAndKeepsSelectionVisible()
        {
            HistoryEntry[] items = Enumerable.Range(0, 10).Select(i => new HistoryEntry { Caption = "item " + i }).ToArray();
            TestApp.OnHost(delegate
            {
                using (HistoryPicker picker = new HistoryPicker(items, delegate { }))
                {
                    picker.OpenAt(new System.Drawing.Point(100, 100));
                    // Deltas add up until a full 120 notch. The first -60 moves nothing, and -60
                    // plus -70 is -130, one step with -10 left over. Then -10 plus -110 makes
                    // another step. Negative deltas move toward later items.
                    picker.ScrollSelection(-60);
                    Assert.Same(items[0], picker.SelectedEntry);
                    picker.ScrollSelection(-70);
                    Assert.Same(items[1], picker.SelectedEntry);
                    picker.ScrollSelection(-110);
                    Assert.Same(items[2], picker.SelectedEntry);
                    picker.ScrollSelection(-120 * 20);
                    // A long scroll stops at the last item, and the first visible row moves to 3
                    // so item 9 stays in view.
                    Assert.Same(items[9], picker.SelectedEntry);
                    Assert.Equal(3, typeof(HistoryPicker).GetField("_first", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(picker));
                    picker.ScrollSelection(120 * 20);
                    Assert.Same(items[0], picker.SelectedEntry);
                    // Scrolling back clamps at item 0, and the view returns to the top.
                    Assert.Equal(0, typeof(HistoryPicker).GetField("_first", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(picker));
                }
            });
        }
    }
}
