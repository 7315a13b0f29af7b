/*
 * Defines the mouse-settings operations and, through the default Register method, exposes them to
 * the web interface. One query returns the current state, and three handlers check a single JSON
 * argument before calling the setters. Every MouseSettingsChanged event is forwarded to the
 * client.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrasaTra.MouseSettings;

public interface IMouseSettingsBridge
{
    event EventHandler<MouseSettingsState> MouseSettingsChanged;

    MouseSettingsState GetMouseSettings();

    void SetMouseHandedness(MouseHandedness mouseHandedness);

    void SetPointerSpeed(int speed);

    void SetIsTapClick(bool isTapClick);

    void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery<MouseSettingsState>("getMouseSettings", [], args => GetMouseSettings());

        bridge.RegisterHandler("SetMouseHandedness", args =>
        {
            // A call without exactly one argument, or with the wrong JSON kind, is dropped
            // silently, with no reply to the client.
            if (args.Length != 1) return;

            JsonValue? arg = args[0];
            if (arg?.GetValueKind() != JsonValueKind.String) return;

            // The string must match an enum member name exactly, such as "left", because this
            // Enum.Parse overload is case-sensitive.
            SetMouseHandedness(Enum.Parse<MouseHandedness>(arg.GetValue<string>()));
        });

        bridge.RegisterHandler("SetPointerSpeed", args =>
        {
            if (args.Length != 1) return;

            JsonValue? arg = args[0];
            if (arg?.GetValueKind() != JsonValueKind.Number) return;

            SetPointerSpeed(arg.GetValue<int>());
        });

        bridge.RegisterHandler("SetIsTapClick", args =>
        {
            if (args.Length != 1) return;

            JsonValue? arg = args[0];
            if (arg?.GetValueKind() != JsonValueKind.True && arg?.GetValueKind() != JsonValueKind.False) return;

            SetIsTapClick(arg.GetValue<bool>());
        });

        MouseSettingsChanged += (_, state) =>
        {
            // Invoke runs the notification synchronously on the WPF dispatcher thread, whichever
            // thread raised the event.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                bridge.NotifyClient("MouseSettingsChanged", state);
            });
        };
    }
}
