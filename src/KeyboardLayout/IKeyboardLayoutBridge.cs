using System.Text.Json.Nodes;
using System.Windows;

namespace DrasaTra.KeyboardLayout;

/// Operations supported to manipulate keyboard-layouts.
public interface IKeyboardLayoutBridge
{
    event EventHandler<ActiveKeyboardLayoutChanged>? ActiveKeyboardLayoutChanged;

    /// Retrieves the supported keyboard layouts available on the system, marking the active one.
    List<KeyboardLayout> GetKeyboardLayouts();

    /// A request from the connected client that the devices keyboard layout should be changed.
    void RequestActiveKeyboardLayoutChanged(ActiveKeyboardLayoutChanged msg);

    void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery("getKeyboardLayouts", [], _args =>
            GetKeyboardLayouts()
        );
        bridge.RegisterHandler("ActiveKeyboardLayoutChanged", args =>
        {
            if (args.Length != 1) return;
            var arg = args[0];
            if (arg is not { } jsonValue || jsonValue.GetValueKind() != System.Text.Json.JsonValueKind.String) return;
            RequestActiveKeyboardLayoutChanged(new ActiveKeyboardLayoutChanged(arg.GetValue<string>()));
        });
        // Notify the client when the active layout changes
        this.ActiveKeyboardLayoutChanged += (_sender, args) =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                bridge.NotifyClient("ActiveKeyboardLayoutChanged", args.Id);
            });
        };
    }
}


/// Represents a keyboard layout installed on the current system.
public record struct KeyboardLayout(string Id, bool Active, Localized DisplayNames)
{
    /// Temporary for backwards compatibility, use DisplayNames.Fi instead.
    [Obsolete("Included for backwards compatibility, can be removed later")]
    public readonly string DisplayName => this.DisplayNames.Fi;
}
/// Sent from the JS side to update the active keyboard layout.
public record struct ActiveKeyboardLayoutChanged(string Id);
