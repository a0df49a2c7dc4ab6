using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Xunit.TestCollectionOrderer("CtrlCTip.Tests.ByName", "Program.Tests")]

namespace CtrlCTip.Tests
{
    /// <summary>
    /// Once Mono has put a DataObject with a stream format on the clipboard, as a history paste
    /// does, it fails to read another program's copy; and a restored text passes to GTK, which may
    /// take the clipboard later. So the classes run by name: copies, the picker, rules, then pastes.
    /// </summary>
    public sealed class ByName : Xunit.ITestCollectionOrderer
    {
        public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections)
        {
            return collections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The program's parts joined as Program.Main joins them, on one thread with its own message
    /// loop for the whole run, beside a target window whose text box has the focus. The user's keys and mouse go in
    /// through the stand-in's FeedKey and FeedMouse on that thread.
    /// </summary>
    internal sealed class TestApp : IDisposable
    {
        [DllImport("user32.dll")] private static extern int FeedKey(uint key, bool up);
        [DllImport("user32.dll")] private static extern int FeedMouse(uint message, int x, int y, int wheel);

        /// <summary>
        /// config.json and the history live in a folder of this run.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "tests-" + Process.GetCurrentProcess().Id);
        internal readonly AppConfig Config;
        internal readonly List<string> Errors = new List<string>();
        internal HistoryStore Store;
        internal HistoryRecorder Recorder;
        internal ClipboardTool Tool;
        internal HistoryShortcut Shortcut;
        internal Form Window;
        /// <summary>
        /// Another program's window: its own AppDomain gives it its own X connection and focus.
        /// </summary>
        internal readonly TargetBox Target;
        private static readonly AppDomain _domain = AppDomain.CreateDomain("target", null,
            new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(TestApp).Assembly.Location) });

        /// <summary>
        /// The thread of Program.Main: its first window makes it own Mono's clipboard window, as the
        /// main thread does. Each recorder's quit lands on it, so its loop starts again.
        /// </summary>
        private static Control _host;

        static TestApp()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            ManualResetEvent ready = new ManualResetEvent(false);
            Control made = null;
            Thread host = new Thread(delegate() { made = new Control(); GC.KeepAlive(made.Handle); ready.Set(); for (;;) { Application.Run(); } });
            host.IsBackground = true;
            host.SetApartmentState(ApartmentState.STA);
            host.Start();
            ready.WaitOne();
            _host = made;
        }

        internal static void OnHost(Action work) { _host.Invoke(work); }

        internal TestApp(AppConfig config, string history = null)
        {
            Config = config;
            history = history ?? Path.Combine(Root, Guid.NewGuid().ToString());
            Target = (TargetBox)_domain.CreateInstanceAndUnwrap(typeof(TargetBox).Assembly.FullName, typeof(TargetBox).FullName);
            OnHost(delegate
            {
                Tool = new ClipboardTool(Config.Save);
                Tool.ApplyConfig(Config);
                Store = new HistoryStore(history);
                Recorder = new HistoryRecorder(Store, Config);
                Shortcut = new HistoryShortcut(Store.Entries, Recorder.Restore, Errors.Add, Tool.OnPasted);
                Window = new Form { Text = Tool.Name, Width = 520, Height = 400 };
                Window.Controls.Add(Tool.CreatePage());
                Window.Show();
            });
            // Xvfb runs no window manager: keys go to the window under the pointer.
            Mouse(0x0200, 850, 200, 0);
            Until(delegate { return Recorder.Registered; });
        }

        internal T On<T>(Func<T> work) { return (T)_host.Invoke(work); }

        internal void On(Action work) { OnHost(work); }

        internal void Key(Keys key, bool up) { On(delegate { FeedKey((uint)key, up); }); }

        internal void Mouse(int message, int x, int y, int wheel) { On(delegate { FeedMouse((uint)message, x, y, wheel); }); }

        /// <summary>
        /// The title and summary of the toast on screen, or null.
        /// </summary>
        internal string Toast()
        {
            return On(delegate
            {
                ToastForm toast = Application.OpenForms.OfType<ToastForm>().FirstOrDefault(form => form.Visible);
                return toast == null ? null : toast.Content.Title + "|" + toast.Content.Preview;
            });
        }

        /// <summary>
        /// The open picker, which Mono does not count among the open forms.
        /// </summary>
        internal HistoryPicker Picker()
        {
            return On(delegate { return (HistoryPicker)typeof(HistoryShortcut).GetField("_picker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Shortcut); });
        }

        /// <summary>
        /// Polls until the condition holds. Mono's clipboard can stall a thread for about 90 s when
        /// several threads read it at once (README), so a wait for something to happen is long.
        /// </summary>
        internal static bool Until(Func<bool> condition, int milliseconds = 120000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition()) { if (clock.ElapsedMilliseconds > milliseconds) return false; Thread.Sleep(20); }
            return true;
        }

        /// <summary>
        /// Copies text with xclip, another X client; quiet keeps it in the foreground, so its
        /// process stays alive while it owns the clipboard.
        /// </summary>
        internal static Process Copy(string text, bool quiet = false)
        {
            Process xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard" + (quiet ? " -quiet" : ""))
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            xclip.StandardInput.Write(text);
            xclip.StandardInput.Close();
            if (!quiet) { xclip.WaitForExit(); }
            return xclip;
        }

        public void Dispose()
        {
            // In Program.Main's order: the window, the shortcut, the recorder, the tool.
            On(delegate { Window.Dispose(); Shortcut.Dispose(); Recorder.Dispose(); Tool.Dispose(); });
            Target.Close();
        }
    }

    /// <summary>
    /// A window with a focused text box at 700,100, on a thread of its own.
    /// </summary>
    internal sealed class TargetBox : MarshalByRefObject
    {
        private readonly Form _form = new Form { Text = "Target", Left = 700, Top = 100, Width = 300, Height = 200, StartPosition = FormStartPosition.Manual };
        private readonly TextBox _box = new TextBox { Multiline = true, Dock = DockStyle.Fill };

        public TargetBox()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            _form.Controls.Add(_box);
            _form.Shown += delegate { _form.Activate(); _box.Focus(); ready.Set(); };
            Thread thread = new Thread(delegate() { Application.Run(_form); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }

        public string Text { get { return (string)_form.Invoke(new Func<string>(delegate { return _box.Text; })); } }

        public void Close() { _form.Invoke(new Action(_form.Close)); }
    }
}
