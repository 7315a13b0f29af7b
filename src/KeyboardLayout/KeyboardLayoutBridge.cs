/*
 * Manages keyboard layouts through user32. The constructor keeps the listed layouts that Windows
 * can load, activates the first and hooks the main window for layout changes. Client requests go
 * through ActivateLayout, which loads the layout, activates it for the process and broadcasts a
 * change request, and both this path and the window hook raise ActiveKeyboardLayoutChanged.
 * GetKeyboardLayouts marks the active entry by comparing the current layout name with each stored
 * id.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;

namespace DrasaTra.KeyboardLayout;

public class KeyboardLayoutBridge : IKeyboardLayoutBridge
{
    private const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;
    private const uint WM_INPUTLANGCHANGE = 0x0051;
    private const int HWND_BROADCAST = 0xFFFF;

    private const uint KLF_ACTIVATE = 0x00000001;
    private const uint KLF_SETFORPROCESS = 0x00000100;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    /// <summary>
    /// This is the broadcast timeout of 30 seconds, and with SMTO_ABORTIFHUNG hung windows are
    /// skipped rather than waited on.
    /// </summary>
    private const uint SENDMESSAGE_TIMEOUT_MS = 30000;
    /// <summary>
    /// Eight hex digits, as in "0000040b", plus the terminating null.
    /// </summary>
    private const int KL_NAMELENGTH = 9;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetKeyboardLayoutName(System.Text.StringBuilder pwszKLID);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr ActivateKeyboardLayout(IntPtr hkl, uint Flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint Flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    private readonly SystemKeyboardLayout[] keyboardLayouts;
    /// Raised when the active keyboard layout is changed.
    public event EventHandler<ActiveKeyboardLayoutChanged>? ActiveKeyboardLayoutChanged;

    public KeyboardLayoutBridge(IntPtr mainWindowHandle)
    {
        var hwndSource = HwndSource.FromHwnd(mainWindowHandle);
        // If the handle has no HwndSource, no hook is added, and layout changes made outside this
        // class raise no event.
        hwndSource?.AddHook(WndProc);
        // Map layout codes to display names with prefix zeroes for compatibility with Windows APIs.
        // Character pairs mapped picked from http://msdn.microsoft.com/en-us/goglobal/bb964662
        SystemKeyboardLayout[] allLayouts = [
            new ("0000040b", new Localized("Suomi", "Finska", "Finnish")),
            new ("0000041d", new Localized("Ruotsi", "Svenska", "Swedish")),
            new ("00000409", new Localized("Englanti", "Engelska", "English")),
            new ("0000040c", new Localized("Ranska", "Franska", "French")),
            new ("00000407", new Localized("Saksa", "Tyska", "German")),
            new ("0000040a", new Localized("Espanja", "Spanska", "Spanish")),
            new ("00000419", new Localized("Venäjä", "Ryska", "Russian")),
            new ("ab100419", new Localized("RuSlav", "RuSlav", "RuSlav")),
            new ("0002083b", new Localized("Pohjoissaame", "Nordsamiska", "Northern Sami")),
            new ("ab10203b", new Localized("Koltansaame", "Skoltsamiska", "Skolt Sami")),
            new ("ab10243b", new Localized("Inarinsaame", "Enaresamiska", "Inari Sami")),
        ];

        // Loading with KLF_ACTIVATE also activates each candidate in turn, which is why the first
        // is activated again afterwards; ids that return a null handle are dropped and list order
        // is kept.
        keyboardLayouts = allLayouts.Where(layout => LoadKeyboardLayout(layout.Id, KLF_ACTIVATE) != IntPtr.Zero).ToArray();
        // At least one listed layout must load, otherwise the empty array has no first element and
        // this line throws.
        ActivateLayout(keyboardLayouts[0].Id);
    }

    /// Returns a list of installed keyboard layouts and their availability.
    public List<KeyboardLayout> GetKeyboardLayouts()
    {
        var activeLayout = new StringBuilder(KL_NAMELENGTH);
        // The return value is ignored, and the buffer receives the active layout id of the calling
        // thread.
        _ = GetKeyboardLayoutName(activeLayout);

        var layouts = new List<KeyboardLayout>(keyboardLayouts.Length);

        foreach (var layout in keyboardLayouts)
        {
            // The comparison ignores case, so a name read back as "AB10203B" still matches
            // "ab10203b".
            var isActive = activeLayout.ToString().Equals(layout.Id, StringComparison.OrdinalIgnoreCase);
            layouts.Add(new KeyboardLayout(layout.Id, isActive, layout.DisplayNames));
        }

        return layouts;
    }

    /// Tries to change the system's active keyboard layout.
    private static void ActivateLayout(string layoutId)
    {
        var hkl = LoadKeyboardLayout(layoutId, KLF_ACTIVATE);

        if (hkl == IntPtr.Zero)
        {
            // Failures surface as exceptions to the caller, which includes the constructor and the
            // client handler.
            throw new Exception($"Loading keyboard layout with id {layoutId} failed with code {Marshal.GetLastWin32Error()}");
        }

        if (ActivateKeyboardLayout(hkl, KLF_SETFORPROCESS) == 0)
        {
            throw new Exception($"Activating keyboard layout with id {layoutId} ({hkl}) failed with code {Marshal.GetLastWin32Error()}");
        }

        // Asks every top-level window to switch to the new layout too, and the result is ignored.
        _ = SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hkl, SMTO_ABORTIFHUNG, SENDMESSAGE_TIMEOUT_MS, out _);
    }

    /// Sets the system active keyboard layout.
    public void RequestActiveKeyboardLayoutChanged(ActiveKeyboardLayoutChanged msg)
    {
        ActivateLayout(msg.Id);
        // The event carries the requested id unchanged, without reading the name back from the
        // system.
        ActiveKeyboardLayoutChanged?.Invoke(this, new ActiveKeyboardLayoutChanged(msg.Id));
    }

    /// When the system's keyboard layout changes, a WM_INPUTLANGCHANGE message is sent to the main window.
    /// This is raised as an ActiveKeyboardLayoutChanged event.
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The id is read back with GetKeyboardLayoutName, so it has the same eight-digit form as
        // the stored ids.
        if (msg == WM_INPUTLANGCHANGE)
        {
            var sb = new StringBuilder(KL_NAMELENGTH);
            _ = GetKeyboardLayoutName(sb);
            ActiveKeyboardLayoutChanged?.Invoke(this, new ActiveKeyboardLayoutChanged(sb.ToString()));
        }
        // Leaves handled false and returns zero, so WPF still processes the message normally.
        return IntPtr.Zero;
    }
    private record struct SystemKeyboardLayout(string Id, Localized DisplayNames);
}
