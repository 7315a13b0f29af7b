/*
 * Exposes brightness to the kiosk bridge. Clients read the level with the "getBrightness" query
 * and set it by sending "BrightnessChanged", and they receive that same message whenever the
 * implementation raises a change.
 */
using System.Management;
using System.Text.Json.Nodes;

namespace DrasaTra.Brightness;

public interface IBrightnessBridge
{
    void SetBrightness(int value);
    int GetBrightness();
    event EventHandler<int>? BrightnessChanged;

    void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery("getBrightness", [], _args =>
            GetBrightness()
        );
        bridge.RegisterHandler("BrightnessChanged", args =>
        {
            // Only a single numeric argument is accepted, and anything else is ignored.
            if (args.Length != 1) return;
            var arg = args[0];
            if (arg is not { } jsonValue || jsonValue.GetValueKind() != System.Text.Json.JsonValueKind.Number) return;

            SetBrightness(arg.GetValue<int>());
        });
        BrightnessChanged += (sender, value) => bridge.NotifyClient("BrightnessChanged", value);
    }
}
