/*
 * Checks the plain rules: configuration defaults and persistence, preview folding, process
 * matching, history order, and the flags that decide whether clipboard data may be recorded.
 * Capture turns a DataObject into an entry and payload and adds them to a store. The shortcut
 * tests also use it to seed history.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CtrlCTip.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Reading TestApp.Root runs TestApp's type initializer before any test here; KeepAlive
        /// only gives the value a use.
        /// </summary>
        static RulesTests() { GC.KeepAlive(TestApp.Root); }

        [Fact]
        public void ConfigHasDefaultsSurvivesSaveAndLoadAndIgnoresBrokenFile()
        {
            File.Delete(AppConfig.FilePath);
            AppConfig config = AppConfig.Load();
            Assert.True(config.Enabled && config.ShowPreview && !config.Sound);
            Assert.Equal("cursor", config.Position);
            Assert.Empty(config.IgnoreProcesses);
            config.Position = "corner";
            config.Sound = true;
            config.IgnoreProcesses = new[] { "xclip" };
            config.Save();
            AppConfig loaded = AppConfig.Load();
            Assert.Equal("corner", loaded.Position);
            Assert.True(loaded.Sound);
            Assert.Equal(new[] { "xclip" }, loaded.IgnoreProcesses);
            // A file that is not JSON makes Load fall back to the defaults rather than throw.
            File.WriteAllText(AppConfig.FilePath, "{ not json");
            Assert.Equal("cursor", AppConfig.Load().Position);
        }

        [Fact]
        public void BuildPreviewFoldsWhiteSpaceAndCutsWithEllipsis()
        {
            Assert.Equal("a b c", ClipboardReader.BuildPreview("  a\r\n\t b   c \n", 40));
            // The cut length counts the ellipsis: four characters plus one make five.
            Assert.Equal("abcd…", ClipboardReader.BuildPreview("abcdefgh", 5));
            Assert.Equal("", ClipboardReader.BuildPreview(" \n ", 5));
        }

        [Fact]
        public void IgnoredProcessMatchesEitherNameWithOrWithoutExe()
        {
            string[] list = { "KeePass.exe", "xclip" };
            Assert.True(ClipboardReader.IsIgnoredProcess(list, "keepass", null));
            // Matching ignores case and an .exe suffix on either side, and either of the two names
            // may match.
            Assert.True(ClipboardReader.IsIgnoredProcess(list, "mono", "XCLIP.EXE"));
            Assert.False(ClipboardReader.IsIgnoredProcess(list, "mono", "xsel"));
            // A null list matches nothing.
            Assert.False(ClipboardReader.IsIgnoredProcess(null, "xclip", "xclip"));
        }

        internal static HistoryEntry Capture(DataObject data, HistoryStore store)
        {
            byte[] payload;
            HistoryEntry entry = HistoryEntry.Capture(data, out payload);
            store.Add(entry, payload);
            return entry;
        }

        [Fact]
        public void StoreListsNewestFirstAcrossStores()
        {
            // A new GUID folder keeps earlier runs' files out of the order being checked.
            string folder = Path.Combine(TestApp.Root, Guid.NewGuid().ToString());
            HistoryStore store = new HistoryStore(folder);
            DataObject text = new DataObject(DataFormats.UnicodeText, "some   text");
            DataObject image = new DataObject(DataFormats.Bitmap, new Bitmap(40, 30));
            string[] files = { "/etc/hosts", "/etc/passwd" };
            DataObject list = new DataObject(DataFormats.FileDrop, files);
            Capture(text, store);
            Capture(image, store);
            Capture(list, store);
            // Adding the text again rewrites its file with a newer time. The reloaded store lists
            // it first and holds three entries, not four, and the image, added first of the rest,
            // comes last.
            Capture(text, store);
            HistoryEntry[] entries = new HistoryStore(folder).Entries();
            Assert.Equal(new[] { "some text", "2 个文件 · hosts", "40 × 30" }, entries.Select(entry => entry.Caption));
            Assert.NotNull(entries[2].Thumbnail);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(0, false)]
        [InlineData(new byte[] { 1, 0, 0, 0 }, true)]
        public void MayRecordFollowsHistoryFlag(object flag, bool recorded)
        {
            DataObject data = new DataObject(DataFormats.UnicodeText, "x");
            // InlineData cannot hold a stream, so byte arrays are wrapped in a MemoryStream here;
            // any other non-null flag is stored as it is.
            if (flag is byte[]) { data.SetData("CanIncludeInClipboardHistory", new MemoryStream((byte[])flag)); }
            else if (flag != null) { data.SetData("CanIncludeInClipboardHistory", flag); }
            Assert.Equal(recorded, HistoryEntry.MayRecord(data));
        }

        [Fact]
        public void MayRecordSkipsExcludedAndReplayedData()
        {
            DataObject excluded = new DataObject(DataFormats.UnicodeText, "x");
            // The exclusion format counts by its presence alone, even with an empty stream.
            excluded.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[0]));
            Assert.False(HistoryEntry.MayRecord(excluded));
            DataObject replayed = new DataObject(DataFormats.UnicodeText, "x");
            replayed.SetData(HistoryEntry.ReplayFormat, new MemoryStream(new byte[] { 1 }));
            Assert.False(HistoryEntry.MayRecord(replayed));
        }
    }
}
