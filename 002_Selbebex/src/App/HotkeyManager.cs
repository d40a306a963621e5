/*
 * Registers one system-wide hotkey against a hidden message-only window and raises Pressed
 * whenever WM_HOTKEY arrives carrying this class's id. TryRegister first drops any earlier
 * registration, so at most one chord is held at a time. Dispose unregisters before destroying the
 * window handle that the registration is bound to.
 */
using System.Runtime.InteropServices;
using Selbebex.Core.Hotkeys;

namespace Selbebex.App;

/// <summary>
/// Global hotkey via RegisterHotKey on a hidden message-only window.
/// </summary>
internal sealed class HotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// The same id is used to register, to unregister and to filter in WndProc, so all three must
    /// stay in step.
    /// </summary>
    private const int HotkeyId = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private readonly MessageWindow _window;
    private bool _registered;

    /// <summary>Raised on the UI thread (the thread that owns this instance).</summary>
    public Action? Pressed;

    public HotkeyManager()
    {
        _window = new MessageWindow(OnHotkey);
    }

    public bool TryRegister(int modifiers, int virtualKey, out int error)
    {
        // If the new registration fails, the previous chord has already been released and stays
        // released.
        Unregister();
        var flags = HotkeyChord.RegistrationFlags(modifiers);
        if (RegisterHotKey(_window.Handle, HotkeyId, (uint)flags, (uint)virtualKey))
        {
            _registered = true;
            error = 0;
            return true;
        }
        // Read straight after the call, because SetLastError is set on the import.
        error = Marshal.GetLastWin32Error();
        return false;
    }

    public void Unregister()
    {
        // Calling this before any successful registration, or a second time, does nothing.
        if (!_registered) return;
        UnregisterHotKey(_window.Handle, HotkeyId);
        _registered = false;
    }

    private void OnHotkey()
    {
        Pressed?.Invoke();
    }

    public void Dispose()
    {
        Unregister();
        _window.DestroyHandle();
    }

    private sealed class MessageWindow : System.Windows.Forms.NativeWindow
    {
        // HWND_MESSAGE
        private static readonly nint HwndMessage = new(-3);
        private readonly Action _onHotkey;

        public MessageWindow(Action onHotkey)
        {
            _onHotkey = onHotkey;
            // Parenting to HWND_MESSAGE gives a window that is never shown but still receives
            // WM_HOTKEY.
            CreateHandle(new System.Windows.Forms.CreateParams { Parent = HwndMessage });
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WmHotkey && (int)m.WParam == HotkeyId) _onHotkey();
            // Every message, the hotkey included, still goes on to default processing.
            base.WndProc(ref m);
        }
    }
}
