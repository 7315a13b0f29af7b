/*
 * The user32 calls and constants of SystemMouseSettingsBridge. TOUCHPAD_PARAMETERS_V1 follows
 * Windows' own layout; its two 32-bit groups of bit fields are reached through bool properties.
 */
using System.Runtime.InteropServices;

namespace DrasaTra.MouseSettings;

internal static class NativeMethods
{
    internal const uint SPI_GETMOUSESPEED = 0x0070;
    internal const uint SPI_SETMOUSESPEED = 0x0071;
    internal const uint SPI_GETTOUCHPADPARAMETERS = 0x00AE;
    internal const uint SPI_SETTOUCHPADPARAMETERS = 0x00AF;

    internal const uint SPIF_NONE = 0x00;
    internal const uint SPIF_UPDATEINIFILE = 0x01;
    internal const uint SPIF_SENDCHANGE = 0x02;

    internal const int SM_SWAPBUTTON = 23;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SwapMouseButton([MarshalAs(UnmanagedType.Bool)] bool fSwap);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nint pvParam, uint fWinIni);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref TOUCHPAD_PARAMETERS_V1 pvParam, uint fWinIni);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SystemParametersInfoGet(uint uiAction, uint uiParam, out int pvParam, uint fWinIni);

    [DllImport("user32.dll")]
    internal static extern int GetSystemMetrics(int nIndex);

    [StructLayout(LayoutKind.Sequential)]
    internal struct TOUCHPAD_PARAMETERS_V1
    {
        private const uint TapEnabledBit = 1u << 2;
        private const uint TapAndDragEnabledBit = 1u << 3;
        private const uint TwoFingerTapEnabledBit = 1u << 4;

        public uint versionNumber;
        public uint maxSupportedContacts;
        public int legacyTouchpadFeatures;
        /// <summary>touchpadPresent ... clickForceSupported, then 25 reserved bits.</summary>
        public uint systemFlags;
        /// <summary>allowActiveWhenMousePresent, feedbackEnabled, tapEnabled, tapAndDragEnabled,
        /// twoFingerTapEnabled, ... scrollDirectionReversed, then 22 reserved bits.</summary>
        public uint settingFlags;
        public int sensitivityLevel;
        public uint cursorSpeed;
        public uint feedbackIntensity;
        public uint clickForceSensitivity;
        public uint rightClickZoneWidth;
        public uint rightClickZoneHeight;

        public bool tapEnabled
        {
            readonly get => (settingFlags & TapEnabledBit) != 0;
            set => SetSettingFlag(TapEnabledBit, value);
        }

        public bool tapAndDragEnabled
        {
            readonly get => (settingFlags & TapAndDragEnabledBit) != 0;
            set => SetSettingFlag(TapAndDragEnabledBit, value);
        }

        public bool twoFingerTapEnabled
        {
            readonly get => (settingFlags & TwoFingerTapEnabledBit) != 0;
            set => SetSettingFlag(TwoFingerTapEnabledBit, value);
        }

        private void SetSettingFlag(uint bit, bool value)
        {
            settingFlags = value ? settingFlags | bit : settingFlags & ~bit;
        }
    }
}
