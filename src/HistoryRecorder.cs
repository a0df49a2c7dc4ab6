/*
 * Records clipboard changes on its own STA thread, which runs a message loop with a hidden
 * control, a clipboard watcher and a 40 ms retry timer. A change is read only if its sequence
 * number differs from the last saved one and the ignore list allows it. A successful capture goes
 * to the store. Restore posts clipboard writes to the same thread, and Dispose stops the loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CtrlCTip
{
    internal sealed class HistoryRecorder : IDisposable
    {
        private readonly HistoryStore _store;
        private readonly AppConfig _config;
        private readonly Thread _thread;
        private volatile Control _dispatcher;
        private Timer _retry;
        private uint _sequence, _saved;
        private int _attempts;
        private volatile bool _stopping;
        internal volatile bool Registered, WriteFailed;

        internal HistoryRecorder(HistoryStore store, AppConfig config)
        {
            _store = store; _config = config;
            _thread = new Thread(Run) { IsBackground = true, Name = "Clipboard history" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        private void Run()
        {
            try
            {
                using (Control dispatcher = new Control())
                using (ClipboardWatcher watcher = new ClipboardWatcher())
                using (Timer retry = new Timer { Interval = 40 })
                {
                    GC.KeepAlive(dispatcher.Handle);
                    // Starting from the current sequence number means contents already on the
                    // clipboard at startup are not recorded.
                    _saved = Native.GetClipboardSequenceNumber();
                    _dispatcher = dispatcher; _retry = retry;
                    retry.Tick += delegate { retry.Stop(); ReadCurrent(); };
                    watcher.ClipboardChanged += delegate
                    {
                        retry.Stop(); _sequence = Native.GetClipboardSequenceNumber(); _attempts = 0;
                        if (_sequence != _saved && !Ignored()) ReadCurrent();
                    };
                    Registered = watcher.IsRegistered;
                    // If Dispose already set _stopping, the loop is skipped, because its exit
                    // request may have found no dispatcher to post to.
                    if (!_stopping) Application.Run();
                }
            }
            catch (Exception) { WriteFailed = true; }
            finally { Registered = false; }
        }

        private bool Ignored() { return ClipboardReader.IsIgnoredProcess(_config.IgnoreProcesses, Native.GetForegroundProcessName(), Native.GetClipboardOwnerProcessName()); }

        private void ReadCurrent()
        {
            uint sequence = _sequence;
            // The sequence number is checked here and again after capture. A read that raced a
            // newer clipboard change is dropped rather than stored under the old number.
            if (_stopping || sequence != Native.GetClipboardSequenceNumber() || Ignored()) return;
            try
            {
                IDataObject data = Clipboard.GetDataObject(); if (data == null) { Retry(); return; }
                byte[] payload; HistoryEntry entry = HistoryEntry.Capture(data, out payload);
                if (entry == null || _stopping || sequence != Native.GetClipboardSequenceNumber()) return;
                _store.Add(entry, payload); _saved = sequence; WriteFailed = false;
            }
            catch (ExternalException) { Retry(); }
            catch (Exception) { WriteFailed = true; }
        }

        /// <summary>
        /// _attempts is reset on each clipboard change, so a change gets at most four timed retries
        /// after its first read.
        /// </summary>
        private void Retry() { if (++_attempts < 5 && !_stopping) _retry.Start(); }

        internal void Restore(HistoryEntry entry, IntPtr target, Action<uint?> completed)
        {
            Control dispatcher = _dispatcher;
            if (dispatcher == null || _stopping) { completed(null); return; }
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs on the recorder thread. completed receives the clipboard sequence number
                // after the write, or null if the recorder is stopping, the target window lost the
                // foreground, or the write failed.
                if (_stopping || Native.GetForegroundWindow() != target) { completed(null); return; }
                try { entry.Restore(); completed(Native.GetClipboardSequenceNumber()); }
                catch (Exception) { completed(null); }
            }));
        }

        public void Dispose()
        {
            _stopping = true;
            Control dispatcher = _dispatcher;
            if (dispatcher != null)
                try { dispatcher.BeginInvoke(new Action(Application.ExitThread)); }
                catch (InvalidOperationException) { }
            // Mono posts the quit of a loop without a form to the first UI thread, so this loop
            // may not end; the wait is bounded and the thread is a background thread.
            _thread.Join(1000);
        }
    }
}
