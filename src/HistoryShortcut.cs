/*
 * Intercepts Ctrl+V with a low-level keyboard hook: a short press is replayed as a normal paste,
 * and holding V for one second opens a HistoryPicker at the cursor. While the picker is open, a
 * mouse hook routes the wheel to it. Releasing V or Ctrl commits the selection, while Esc, another
 * key, a click outside or a change of foreground window cancels. A commit has the restore callback
 * put the entry on the clipboard, then sends Ctrl+V once the sequence number confirms that write.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CtrlCTip
{
    internal sealed class HistoryShortcut : IDisposable
    {
        private delegate IntPtr Hook(int code, IntPtr message, IntPtr data);
        /// <summary>
        /// Mirrors the layout of the low-level keyboard hook data: virtual key, scan code, flags,
        /// time and extra info.
        /// </summary>
        private struct KeyEvent { public int key, scan, flags, time; public UIntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort key, scan; public uint flags, time; public UIntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int x, y; public uint data, flags, time; public UIntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] private struct Input { public uint type; public InputData data; }
        /// <summary>
        /// The mouse member makes the union as large as the native INPUT union, so
        /// Marshal.SizeOf(Input) matches what SendInput expects.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct InputData { [FieldOffset(0)] public KeyboardInput keyboard; [FieldOffset(0)] public MouseInput mouse; }

        private const int WhKeyboardLl = 13, WhMouseLl = 14;
        private const uint KeyUp = 0x0080;
        /// <summary>
        /// Value put in the extra-info field of every synthesized key. OnKeyboard lets events
        /// carrying it through untouched, so its own Ctrl+V is not intercepted.
        /// </summary>
        private static readonly UIntPtr ReplayTag = new UIntPtr(0x43545056);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int type, Hook callback, IntPtr module, uint thread);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr msg, IntPtr data);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

        /// <summary>
        /// Hook delegates are kept in fields so the garbage collector cannot reclaim them while
        /// native code still calls them.
        /// </summary>
        private readonly Hook _keyboard, _mouse;
        private readonly IntPtr _keyHook;
        private IntPtr _mouseHook, _target;
        private readonly Func<HistoryEntry[]> _entries;
        private readonly Action<HistoryEntry, IntPtr, Action<uint?>> _restore;
        private readonly Action<string> _error;
        private readonly Action<HistoryEntry, uint> _pasted;
        private readonly Control _dispatcher = new Control();
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private HistoryPicker _picker;
        private bool _held, _cancelled, _disposed;
        internal bool Registered { get { return _keyHook != IntPtr.Zero; } }

        internal HistoryShortcut(Func<HistoryEntry[]> entries, Action<HistoryEntry, IntPtr, Action<uint?>> restore, Action<string> error, Action<HistoryEntry, uint> pasted)
        {
            _entries = entries; _restore = restore; _error = error; _pasted = pasted;
            // Creates the handle on the constructing thread so BeginInvoke on _dispatcher can
            // queue work to it.
            GC.KeepAlive(_dispatcher.Handle);
            _keyboard = OnKeyboard; _mouse = OnMouse; _timer.Tick += OnTimer;
            _keyHook = SetWindowsHookEx(WhKeyboardLl, _keyboard, GetModuleHandle(null), 0);
        }

        private static bool Down(Keys key) { return GetAsyncKeyState((int)key) < 0; }
        private static bool OtherModifier() { return Down(Keys.ShiftKey) || Down(Keys.Menu) || Down(Keys.LWin) || Down(Keys.RWin); }

        private IntPtr OnKeyboard(int code, IntPtr msg, IntPtr data)
        {
            if (code >= 0 && !_disposed)
            {
                KeyEvent e = (KeyEvent)Marshal.PtrToStructure(data, typeof(KeyEvent));
                bool release = (e.flags & KeyUp) != 0;
                if (e.extra != ReplayTag && e.key == (int)Keys.V)
                {
                    if (_held)
                    {
                        // Releasing V ends the hold. Before the picker opens it counts as a plain
                        // tap and is replayed as a paste; otherwise the highlighted entry is
                        // committed. Repeated V key-downs during the hold are swallowed too.
                        if (release) { _held = false; _timer.Stop(); if (!_cancelled) { if (_picker == null) PasteShortcut(_target); else Commit(_picker.SelectedEntry); } _cancelled = false; }
                        return new IntPtr(1);
                    }
                    else if (!release && Down(Keys.ControlKey) && !OtherModifier())
                    {
                        _target = Native.GetForegroundWindow();
                        if (!Native.CanReplayPaste(_target))
                            return CallNextHookEx(IntPtr.Zero, code, msg, data);
                        // Swallowing the first V press keeps the target from pasting while the
                        // one-second timer decides between tap and hold.
                        _held = true; _cancelled = false; _timer.Interval = 1000; _timer.Start(); return new IntPtr(1);
                    }
                }
                if (_held && !_cancelled && e.extra != ReplayTag)
                {
                    if (!release && e.key == (int)Keys.Escape) { Cancel(); return new IntPtr(1); }
                    else if (release && (e.key == (int)Keys.LControlKey || e.key == (int)Keys.RControlKey))
                    {
                        if (_picker != null) Commit(_picker.SelectedEntry);
                        else if (Native.GetForegroundWindow() == _target) { IntPtr target = _target; _dispatcher.BeginInvoke(new Action(delegate { if (!_disposed) PasteShortcut(target); })); }
                        Cancel();
                    }
                    else if (!release && e.key != (int)Keys.LControlKey && e.key != (int)Keys.RControlKey) Cancel();
                }
            }
            return CallNextHookEx(IntPtr.Zero, code, msg, data);
        }

        private void OnTimer(object sender, EventArgs args)
        {
            // Polls on every tick (1000 ms for the first, 100 ms once the picker is open) and
            // cancels as soon as the target window loses the foreground.
            if (!_held || _cancelled || Native.GetForegroundWindow() != _target) { Cancel(); return; }
            if (_picker != null) return;
            _picker = new HistoryPicker(_entries(), Commit);
            try { _picker.OpenAt(Cursor.Position); }
            catch (Win32Exception) { Cancel(); _error("历史窗口未能打开，请重试。"); return; }
            _mouseHook = SetWindowsHookEx(WhMouseLl, _mouse, GetModuleHandle(null), 0); _timer.Interval = 100;
        }

        private IntPtr OnMouse(int code, IntPtr msg, IntPtr data)
        {
            if (code >= 0 && _picker != null)
            {
                if (msg.ToInt32() == 0x020A)
                {
                    // For WM_MOUSEWHEEL, the high word of the mouseData field at offset 8 is the
                    // signed wheel delta. The event is swallowed so the target window does not
                    // scroll.
                    int raw = Marshal.ReadInt32(data, 8);
                    short delta = (short)(raw >> 16);
                    _picker.ScrollSelection(delta); return new IntPtr(1);
                }
                // A left button press outside the picker cancels; presses inside pass on so the
                // picker's OnMouseDown can commit a row.
                if (msg.ToInt32() == 0x0201 && !_picker.Bounds.Contains(Marshal.ReadInt32(data), Marshal.ReadInt32(data, 4))) Cancel();
            }
            return CallNextHookEx(IntPtr.Zero, code, msg, data);
        }

        private void Cancel()
        {
            _cancelled = true; _timer.Stop();
            if (_mouseHook != IntPtr.Zero) { UnhookWindowsHookEx(_mouseHook); _mouseHook = IntPtr.Zero; }
            // The field is cleared before Hide and Dispose, so repeated Cancel calls find no
            // picker and do nothing more.
            if (_picker != null) { HistoryPicker picker = _picker; _picker = null; picker.Hide(); picker.Dispose(); }
        }

        private void Commit(HistoryEntry entry)
        {
            IntPtr target = _target;
            Cancel();
            if (entry == null) return;
            _dispatcher.BeginInvoke(new Action(delegate
            {
                if (_disposed || Native.GetForegroundWindow() != target) return;
                _restore(entry, target, sequence =>
                {
                    // Pastes only if the sequence number reported after the restore still matches,
                    // meaning nothing else changed the clipboard in between. BeginInvoke on a
                    // disposed control throws InvalidOperationException, which is ignored.
                    try { _dispatcher.BeginInvoke(new Action(() => { if (_disposed || Native.GetForegroundWindow() != target) return; if (sequence.HasValue && sequence.Value == Native.GetClipboardSequenceNumber()) PasteShortcut(target, entry); else _error("此条历史未能粘贴，请重试。"); })); }
                    catch (InvalidOperationException) { }
                });
            }));
        }

        private static Input Key(Keys key, bool release)
        {
            Input input = new Input { type = 1 };
            input.data.keyboard.key = (ushort)key;
            input.data.keyboard.flags = release ? (uint)0x0002 : 0;
            input.data.keyboard.extra = ReplayTag;
            return input;
        }

        private void PasteShortcut(IntPtr target, HistoryEntry entry = null)
        {
            // Shift, Alt or Win held down would turn the synthetic keys into a different shortcut,
            // so nothing is sent then.
            if (target == IntPtr.Zero || Native.GetForegroundWindow() != target || OtherModifier()) return;
            bool controlDown = Down(Keys.ControlKey);
            // If Ctrl is still down, only V is sent; otherwise Ctrl is pressed and released around
            // it.
            Input[] inputs = controlDown
                ? new[] { Key(Keys.V, false), Key(Keys.V, true) }
                : new[] { Key(Keys.ControlKey, false), Key(Keys.V, false), Key(Keys.V, true), Key(Keys.ControlKey, true) };
            // Read before sending, so the number passed to _pasted identifies the clipboard
            // contents that were pasted; entry is null for a plain tap.
            uint sequence = Native.GetClipboardSequenceNumber();
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) != inputs.Length)
            {
                _dispatcher.BeginInvoke(new Action(() => { if (!_disposed) _error("当前窗口未接受粘贴快捷键。"); }));
                return;
            }
            _dispatcher.BeginInvoke(new Action(() => { if (!_disposed && Native.GetForegroundWindow() == target) _pasted(entry, sequence); }));
        }

        public void Dispose()
        {
            // Set first so hook callbacks and already queued actions become no-ops.
            _disposed = true;
            if (_keyHook != IntPtr.Zero) UnhookWindowsHookEx(_keyHook);
            Cancel(); _timer.Dispose(); _dispatcher.Dispose();
        }
    }
}
