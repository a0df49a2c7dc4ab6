/*
 * Shows a small toast when the clipboard changes or when a history entry is pasted, with an
 * optional text preview and an optional sound. ClipboardWatcher owns a hidden native window
 * registered as a clipboard format listener and raises ClipboardChanged for each update message.
 * ClipboardTool answers by filtering ignored processes and starting a 90 ms timer; on the tick it
 * re-checks the clipboard sequence number and a token so that only the latest change is read and
 * shown. OnPasted records the sequence number of a paste so that the copy toast for that same
 * sequence is suppressed. ApplyConfig must run before any member that reads _config, and each
 * settings change is persisted through the save callback.
 */
using System;
using System.Windows.Forms;

namespace CtrlCTip
{
    internal sealed class ClipboardTool : IDesktopTool, IDisposable
    {
        private readonly Action _save;
        /// <summary>
        /// Debounce timer: a change is read 90 ms after its update message rather than inside the
        /// handler, so a burst of updates collapses into one read.
        /// </summary>
        private readonly Timer _readTimer = new Timer();
        private ClipboardWatcher _watcher;
        private ToastForm _toast;
        private AppConfig _config;
        /// <summary>
        /// Incremented by ApplyConfig and by every clipboard update; a tick compares its captured
        /// copy after reading, so a read overtaken by a newer event is dropped.
        /// </summary>
        private int _readToken;
        /// <summary>
        /// The second value is only meaningful once _hasPasteSequence is set, so its initial zero
        /// never suppresses a copy toast.
        /// </summary>
        private uint _clipboardSequence, _lastPasteSequence;
        private bool _disposed, _hasPasteSequence;

        public ClipboardTool(Action save) { _save = save; _readTimer.Interval = 90; _readTimer.Tick += OnReadTimerTick; }
        public string Name { get { return "复制提示"; } }
        public bool Enabled { get { return _config.Enabled; } }
        /// <summary>
        /// A paused tool reports paused even when no watcher exists; listener failure is reported
        /// only while enabled.
        /// </summary>
        public string Status { get { return !Enabled ? "已暂停" : _watcher == null || !_watcher.IsRegistered ? "剪贴板监听失败" : "正在监听剪贴板"; } }

        public void ApplyConfig(AppConfig config)
        {
            _readToken++;
            _readTimer.Stop();
            ClearToast();
            _config = config;
            // A watcher whose registration failed is thrown away and rebuilt, so reapplying the
            // config retries registration; disabling releases the watcher entirely.
            if (_watcher != null && (!Enabled || !_watcher.IsRegistered))
            {
                _watcher.Dispose();
                _watcher = null;
            }
            if (Enabled && _watcher == null)
            {
                _watcher = new ClipboardWatcher();
                _watcher.ClipboardChanged += OnClipboardChanged;
            }
        }

        public void SetEnabled(bool enabled)
        {
            // Mutates the shared config in place, reapplies it so the watcher is created or
            // released, and only then persists it.
            _config.Enabled = enabled;
            ApplyConfig(_config);
            _save();
        }

        public Control CreatePage()
        {
            // Each callback writes the shared config and saves it; turning the preview off also
            // hides the current toast. The preview callback shows a sample toast directly, so it
            // plays no sound.
            return new ClipboardSettingsPage(this, _config,
                delegate(bool show) { _config.ShowPreview = show; if (!show) { ClearToast(); } _save(); },
                delegate(bool sound) { _config.Sound = sound; _save(); },
                delegate(string position) { _config.Position = position; _save(); },
                delegate { ShowToast(new ToastContent("已复制", _config.ShowPreview ? "这是一段示例文字" : null), 0); });
        }

        private void ClearToast()
        {
            // Only the toast held in _toast is released here; toasts that finish on their own are
            // released by OnToastFinished.
            if (_toast == null) { return; }
            _toast.HideToast();
            _toast.Dispose();
            _toast = null;
        }

        public void Dispose()
        {
            // Set first so that later timer ticks, watcher events and ShowToast calls return
            // early.
            _disposed = true;
            _readTimer.Dispose();
            if (_watcher != null) { _watcher.Dispose(); }
            ClearToast();
        }

        private void OnClipboardChanged(object sender, EventArgs e)
        {
            // The pending read is cancelled before the enabled and ignore checks, so even an
            // ignored update cancels the toast for an earlier change.
            _readToken++;
            _readTimer.Stop();
            _clipboardSequence = Native.GetClipboardSequenceNumber();
            if (_disposed || !_config.Enabled) { return; }
            string foreground = Native.GetForegroundProcessName(), owner = Native.GetClipboardOwnerProcessName();
            bool ignored = ClipboardReader.IsIgnoredProcess(_config.IgnoreProcesses, foreground, owner);
            Logger.Debug("clipboard: foreground=" + (foreground ?? "<null>") + " owner=" + (owner ?? "<null>") +
                " ignored=" + ignored);
            if (ignored) { return; }
            // Because the timer was stopped above, Start begins a fresh interval: updates at 0 and
            // 50 ms lead to a single read at 140 ms.
            _readTimer.Start();
        }

        private void OnReadTimerTick(object sender, EventArgs e)
        {
            _readTimer.Stop();
            // Captured before the read because ClipboardReader.Read may take time and newer
            // updates can arrive meanwhile; both are compared again after the read.
            int token = _readToken;
            uint sequence = _clipboardSequence;
            // Skips the read when the clipboard changed after this update (that update schedules
            // its own read), when a paste already reported this sequence, or when the clipboard
            // carries the history replay format.
            if (_disposed || !_config.Enabled || sequence != Native.GetClipboardSequenceNumber() ||
                (_hasPasteSequence && sequence == _lastPasteSequence) ||
                ClipboardReader.HasFormat(HistoryEntry.ReplayFormat)) { return; }
            if (_config.ShowPreview && ClipboardReader.IsContentExcludedFromMonitoring())
            { Logger.Debug("clipboard: content excluded by source app"); return; }
            ToastContent content;
            // A failed or null read falls back to a caption-only toast instead of skipping the
            // notification.
            try { content = _config.ShowPreview ? ClipboardReader.Read(_config.PreviewLength) : new ToastContent("已复制", null); }
            catch (Exception) { content = new ToastContent("已复制", null); }
            if (content == null) { content = new ToastContent("已复制", null); }
            if (token != _readToken || sequence != Native.GetClipboardSequenceNumber() ||
                (_hasPasteSequence && sequence == _lastPasteSequence)) { Logger.Debug("clipboard: superseded by a newer event"); return; }
            Notify(content);
        }

        internal void OnPasted(HistoryEntry entry, uint sequence)
        {
            // The paste sequence is recorded before the remaining checks, so the copy toast for it
            // stays suppressed even when the paste toast itself is skipped.
            if (_disposed || !Enabled || sequence != Native.GetClipboardSequenceNumber()) { return; }
            _hasPasteSequence = true;
            _lastPasteSequence = sequence;
            if (Native.CountClipboardFormats() == 0 || ClipboardReader.HasMonitorExclusion() ||
                   ClipboardReader.IsIgnoredProcess(_config.IgnoreProcesses,
                       Native.GetForegroundProcessName(), Native.GetClipboardOwnerProcessName())) { return; }
            string preview = entry != null && _config.ShowPreview ?
                   ClipboardReader.BuildPreview(entry.Caption, _config.PreviewLength) : null;
            Notify(new ToastContent("已粘贴", preview));
        }

        private void Notify(ToastContent content)
        {
            if (_config.Sound) { try { System.Media.SystemSounds.Asterisk.Play(); } catch (Exception) { } }
            ShowToast(content, 0);
        }

        private void ShowToast(ToastContent content, int holdOverrideMs)
        {
            if (_disposed) { return; }
            // Only one toast exists at a time; the previous one is hidden and disposed first.
            ClearToast();
            ToastForm toast = null;
            try
            {
                toast = new ToastForm();
                toast.Finished += OnToastFinished;
                toast.ShowContent(content, _config, holdOverrideMs);
                // Stored only after ShowContent succeeds; on failure the new form is disposed and
                // _toast stays null, since ClearToast already cleared it.
                _toast = toast;
            }
            catch (Exception) { if (toast != null) { try { toast.Dispose(); } catch (Exception) { } } }
        }

        private void OnToastFinished(object sender, EventArgs e)
        {
            ToastForm toast = sender as ToastForm;
            if (toast == null) { return; }
            // The reference is cleared only if this is still the current toast, so a newer toast
            // is not lost.
            if (ReferenceEquals(_toast, toast)) { _toast = null; }
            // Disposal is posted with BeginInvoke so the form is not disposed inside its own
            // Finished event; if posting throws, for example when the form has no handle, it is
            // disposed directly.
            try { toast.BeginInvoke(new Action(delegate { try { toast.Dispose(); } catch (Exception) { } })); }
            catch (Exception) { try { toast.Dispose(); } catch (Exception) { } }
        }
    }

    internal sealed class ClipboardWatcher : NativeWindow, IDisposable
    {
        /// <summary>
        /// Extended window style that keeps the hidden window off the taskbar and the Alt+Tab list.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x80;
        private bool _registered, _disposed;
        public event EventHandler ClipboardChanged;

        public ClipboardWatcher()
        {
            CreateParams createParams = new CreateParams();
            createParams.Caption = "CtrlCTip.ClipboardWatcher";
            createParams.ExStyle = WS_EX_TOOLWINDOW;
            CreateHandle(createParams);
            // A failed or throwing registration leaves IsRegistered false, which ClipboardTool
            // reports in its status and retries on the next ApplyConfig.
            try { _registered = Native.AddClipboardFormatListener(Handle); }
            catch (Exception) { _registered = false; }
        }

        public bool IsRegistered { get { return _registered; } }
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == Native.WM_CLIPBOARDUPDATE && !_disposed)
            {
                EventHandler handler = ClipboardChanged;
                // Handler exceptions are swallowed so that the message still reaches base.WndProc.
                if (handler != null) { try { handler(this, EventArgs.Empty); } catch (Exception) { } }
            }
            base.WndProc(ref message);
        }

        public void Dispose()
        {
            // Repeat calls do nothing; the listener is removed before the window handle is
            // destroyed.
            if (_disposed) { return; }
            _disposed = true;
            if (_registered) { try { Native.RemoveClipboardFormatListener(Handle); } catch (Exception) { } _registered = false; }
            // Mono's DestroyHandle throws for a window that belongs to no control.
            if (Handle != IntPtr.Zero) { try { DestroyHandle(); } catch (InvalidCastException) { } }
        }
    }
}
