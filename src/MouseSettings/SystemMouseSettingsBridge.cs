/*
 * Applies pointer settings directly to Windows through NativeMethods: button swap, mouse speed,
 * and touchpad tap settings via SystemParametersInfo. Each setter writes the system value and then
 * raises MouseSettingsChanged with a fresh GetMouseSettings read, so listeners see what Windows
 * actually holds. Touchpad changes go through UpdateTouchpadParameters, which reads the current
 * structure and writes back a modified copy. They are skipped silently when no touchpad data can
 * be read.
 */
using System.Runtime.InteropServices;
using static DrasaTra.MouseSettings.NativeMethods;

namespace DrasaTra.MouseSettings;

public class SystemMouseSettingsBridge : IMouseSettingsBridge
{
    public SystemMouseSettingsBridge()
    {
        // Re-applying the current values at startup clamps the speed into range and copies it to
        // the touchpad. It also makes the tap-and-drag and two-finger-tap flags follow tapEnabled.
        SetPointerSpeed(GetPointerSpeed());

        TOUCHPAD_PARAMETERS_V1? touchpadParameters = GetTouchpadParameters();
        if (touchpadParameters is not null)
        {
            SetIsTapClick(touchpadParameters.Value.tapEnabled);
        }
    }

    public event EventHandler<MouseSettingsState>? MouseSettingsChanged;

    public MouseSettingsState GetMouseSettings()
    {
        var touchpadParameters = GetTouchpadParameters();

        return new MouseSettingsState
        {
            MouseHandedness = GetMouseHandednessValue(),
            Speed = GetPointerSpeed(),
            IsTapClick = touchpadParameters?.tapEnabled
        };
    }

    public void SetMouseHandedness(MouseHandedness mouseHandedness)
    {
        // Passing true moves the primary button to the right side for left-handed use, and false
        // restores the default layout.
        NativeMethods.SwapMouseButton(mouseHandedness == MouseHandedness.left);

        MouseSettingsChanged?.Invoke(this, GetMouseSettings());
    }

    public void SetPointerSpeed(int speed)
    {
        // Out-of-range values are pinned, so 0 becomes 1 and 25 becomes 20. The same clamped value
        // also becomes the touchpad cursor speed.
        int pointerSpeed = Math.Clamp(speed, 1, 20);
        NativeMethods.SystemParametersInfo(SPI_SETMOUSESPEED, 0u, new nint(pointerSpeed), SPIF_NONE);
        UpdateTouchpadParameters(parameters =>
        {
            parameters.cursorSpeed = (uint)pointerSpeed;

            return parameters;
        });

        MouseSettingsChanged?.Invoke(this, GetMouseSettings());
    }

    public void SetIsTapClick(bool isTapClick)
    {
        UpdateTouchpadParameters(parameters =>
        {
            parameters.tapEnabled = isTapClick;
            // All three tap gestures switch together, so the state reports only tapEnabled.
            parameters.tapAndDragEnabled = isTapClick;
            parameters.twoFingerTapEnabled = isTapClick;

            return parameters;
        });

        MouseSettingsChanged?.Invoke(this, GetMouseSettings());
    }

    private static MouseHandedness GetMouseHandednessValue()
    {
        return NativeMethods.GetSystemMetrics(SM_SWAPBUTTON) != 0 ? MouseHandedness.left : MouseHandedness.right;
    }

    private static int GetPointerSpeed()
    {
        NativeMethods.SystemParametersInfoGet(SPI_GETMOUSESPEED, 0u, out int speed, SPIF_NONE);
        return speed;
    }

    private static TOUCHPAD_PARAMETERS_V1? GetTouchpadParameters()
    {
        TOUCHPAD_PARAMETERS_V1 parameters = new()
        {
            versionNumber = 1
        };

        // The size argument and versionNumber 1 tell Windows which structure version to fill. A
        // false return means there is no readable touchpad data and yields null.
        if (!NativeMethods.SystemParametersInfo(
                SPI_GETTOUCHPADPARAMETERS,
                (uint)Marshal.SizeOf<TOUCHPAD_PARAMETERS_V1>(),
                ref parameters,
                SPIF_NONE))
        {
            return null;
        }

        return parameters;
    }

    private static void UpdateTouchpadParameters(Func<TOUCHPAD_PARAMETERS_V1, TOUCHPAD_PARAMETERS_V1> update)
    {
        var current = GetTouchpadParameters();
        if (current is null)
        {
            return;
        }

        var parameters = update(current.Value);
        // versionNumber is reset after the callback, so the written structure always claims
        // version 1 whatever update did.
        parameters.versionNumber = 1;
        // SPIF_UPDATEINIFILE persists the change to the user profile, and SPIF_SENDCHANGE
        // broadcasts it to other windows.
        NativeMethods.SystemParametersInfo(SPI_SETTOUCHPADPARAMETERS, (uint)Marshal.SizeOf<TOUCHPAD_PARAMETERS_V1>(),
            ref parameters, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
    }
}
