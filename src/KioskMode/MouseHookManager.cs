/*
 * Installs a global low-level mouse hook. It passes on movement, the wheel and left and right
 * button presses and releases, and it swallows every other mouse message, such as middle-button
 * clicks. SetupHook stores the hook handle that ReleaseHook later unhooks.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace DrasaTra.KioskMode;
public static class MouseHookManager
{
    public static void SetupHook()
    {
        _hookID = SetHook(_proc);
    }
    public static void ReleaseHook()
    {
        NativeMethods.UnhookWindowsHookEx(_hookID);
    }

    private const int WH_MOUSE_LL = 14;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;
    /// <summary>
    /// The delegate is kept in a static field so that the callback passed to native code is not
    /// garbage-collected while the hook is installed.
    /// </summary>
    private static LowLevelMouseProc _proc = HookCallback;

    private static IntPtr _hookID = IntPtr.Zero;

    private static IntPtr SetHook(LowLevelMouseProc proc)
    {
        using var curProcess = Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule;
        var moduleName = curModule?.ModuleName ?? string.Empty;
        return NativeMethods.SetWindowsHookEx(WH_MOUSE_LL, proc,
          NativeMethods.GetModuleHandle(moduleName), 0);
    }

    private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on untouched.
        if (nCode >= 0)
        {
            // Let left and right clicks through
            switch (GetButton(wParam.ToInt32()))
            {
                case MouseButtons.Left:
                case MouseButtons.Right:
                    return NativeMethods.CallNextHookEx(_hookID, nCode, wParam, lParam);
            }
            // Block all other mouse input except movement and the wheel
            if (wParam.ToInt32() != WM_MOUSEMOVE && wParam.ToInt32() != WM_MOUSEWHEEL)
            {
                // A nonzero return swallows the message, for example a middle-button press.
                return 1;
            }
        }
        return NativeMethods.CallNextHookEx(_hookID, nCode, wParam, lParam);
    }
    private static MouseButtons GetButton(int wParam)
    {
        switch (wParam)
        {
            case WM_LBUTTONDOWN:
            case WM_LBUTTONUP:
                return MouseButtons.Left;
            case WM_RBUTTONDOWN:
            case WM_RBUTTONUP:
                return MouseButtons.Right;
        }
        // Every message not listed above maps to None, including movement and middle-button
        // messages, so HookCallback falls through to its movement and wheel check.
        return MouseButtons.None;
    }
}
