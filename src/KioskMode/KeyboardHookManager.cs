/*
 * Installs a system-wide low-level keyboard hook that swallows key presses a kiosk user could use
 * to leave or disturb the app. SetupHook registers HookCallback and stores the handle in _hookID,
 * which ReleaseHook and CallNextHookEx use later, so SetupHook must run first. On each key-down,
 * HookCallback first turns volume keys into SystemAudio calls, then asks BlockKey, which checks
 * the static key tables either alone or together with the live Shift, Ctrl and Alt states. Keys
 * that are not consumed are passed on to the next hook.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DrasaTra.Audio;

namespace DrasaTra.KioskMode {
    public static class KeyboardHookManager {
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
        
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        /// <summary>
        /// Holding the delegate in a static field keeps it alive while native code calls it through
        /// the hook; a delegate created inline could be garbage collected and the callback would
        /// then fail.
        /// </summary>
        private static readonly LowLevelKeyboardProc _proc = HookCallback;
        private static IntPtr _hookID = IntPtr.Zero;

        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
    
        private static readonly Keys[] windowsKeys = new Keys[] {
        Keys.LWin, Keys.RWin
        };

        private static readonly Keys[] multimediaKeys = new Keys[] {
        Keys.VolumeMute, Keys.VolumeDown, Keys.VolumeUp,
        Keys.MediaNextTrack, Keys.MediaPlayPause, Keys.MediaPreviousTrack,
        Keys.MediaStop
        };

        private static readonly Keys[] otherKeys = new Keys[] {
            Keys.Clear, Keys.Cancel, Keys.Apps, Keys.Scroll, Keys.End, Keys.Home,
            Keys.Insert, Keys.PrintScreen, Keys.Select
        };

        private static readonly Keys[] functionKeys = new Keys[] {
        Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5, Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F10, Keys.F11, Keys.F12,
        Keys.F13, Keys.F14, Keys.F15, Keys.F16, Keys.F17, Keys.F18, Keys.F19, Keys.F20, Keys.F21, Keys.F22, Keys.F23, Keys.F24
        };

        /// <summary>
        /// The combination tables below apply only while every named modifier is held, e.g. P is
        /// blocked only with Ctrl down.
        /// </summary>
        private static readonly Keys[] ctrlCombinations = new Keys[] {
            Keys.Escape, Keys.P
        };

        private static readonly Keys[] shiftCombinations = new Keys[] {
            Keys.Delete, Keys.Insert
        };

        private static readonly Keys[] altCombinations = new Keys[] {
            Keys.F4, Keys.Left, Keys.Right, Keys.Tab
        };

        private static readonly Keys[] shiftAltCombinations = new Keys[] {
            Keys.Tab
        };

        private static readonly Keys[] ctrlShiftCombinations = new Keys[] {
            Keys.Escape
        };

        private static readonly Keys[] ctrlAltCombinations = new Keys[] {
            Keys.Delete
        };

        public static void SetupHook() {
            _hookID = SetHook(_proc);
        }

        public static void ReleaseHook() {
            NativeMethods.UnhookWindowsHookEx(_hookID);
        }

        private static IntPtr SetHook(LowLevelKeyboardProc proc) {
            using (Process curProcess = Process.GetCurrentProcess()) {
                using (var curModule = curProcess.MainModule) {
                    var moduleName = curModule?.ModuleName ?? string.Empty;
                    // Thread id 0 is used because WH_KEYBOARD_LL hooks are global and need the
                    // module handle of the process that owns the callback.
                    return NativeMethods.SetWindowsHookEx(WH_KEYBOARD_LL, proc,
                        NativeMethods.GetModuleHandle(moduleName), 0);
                }
            }
        }

        private static bool IsModifierKeyDown(int key) {
            // Any code other than the three modifiers yields false. The 0x8000 bit is set while
            // the key is physically down at the moment of the call.
            return (key == VK_SHIFT || key == VK_CONTROL || key == VK_MENU) && (NativeMethods.GetAsyncKeyState(key) & 0x8000) != 0;
        }
    
        private static bool BlockKey(Keys key) {
            bool isShiftKeyDown = IsModifierKeyDown(VK_SHIFT);
            bool isControlKeyDown = IsModifierKeyDown(VK_CONTROL);
            bool isAltKeyDown = IsModifierKeyDown(VK_MENU);

            // Example: Tab alone passes all checks, but with Alt held isAltKeyDown is true and
            // altCombinations contains Tab, so Alt+Tab is blocked.
            bool shouldBlock =
                windowsKeys.Contains(key) ||
                multimediaKeys.Contains(key) ||
                otherKeys.Contains(key) ||
                functionKeys.Contains(key) ||
                (isControlKeyDown && ctrlCombinations.Contains(key)) ||
                (isShiftKeyDown && shiftCombinations.Contains(key)) ||
                (isAltKeyDown && altCombinations.Contains(key)) ||
                (isShiftKeyDown && isAltKeyDown && shiftAltCombinations.Contains(key)) ||
                (isControlKeyDown && isShiftKeyDown && ctrlShiftCombinations.Contains(key)) ||
                (isControlKeyDown && isAltKeyDown && ctrlAltCombinations.Contains(key));

            return shouldBlock;
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
            // A negative nCode must go straight to CallNextHookEx. Key-up messages also pass
            // through untouched, and WM_SYSKEYDOWN covers keys pressed while Alt is held.
            if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN)) {
                // lParam points to a KBDLLHOOKSTRUCT whose first field is the virtual-key code.
                Keys key = (Keys)Marshal.ReadInt32(lParam);
            
                // Volume keys are checked first, so they are consumed after the volume change and
                // never reach BlockKey.
                if (HandleVolumeKey(key)) {
                    // A nonzero return stops the key from reaching later hooks and the focused
                    // window.
                    return (IntPtr)1;
                }
                else if (BlockKey(key)) {
                    return (IntPtr)1;
                }
                return NativeMethods.CallNextHookEx(_hookID, nCode, wParam, lParam);
            }
            return NativeMethods.CallNextHookEx(_hookID, nCode, wParam, lParam);
        }
        
        /// <summary>
        /// Every key other than the three volume keys returns false without side effects.
        /// </summary>
        private static bool HandleVolumeKey(Keys key) {
            switch (key) {
                case Keys.VolumeUp:
                    SystemAudio.VolumeUp();
                    return true;
            
                case Keys.VolumeDown:
                    SystemAudio.VolumeDown();
                    return true;
            
                case Keys.VolumeMute:
                    SystemAudio.Mute();
                    return true;
            
                default:
                    return false;
            }
        }
    }
}
