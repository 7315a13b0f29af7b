/*
 * Defines the audio device record, the two change messages and what an audio backend must supply
 * to the kiosk bridge. Register wires both directions. The getAudioDevices query and two handlers
 * turn the client's JSON arguments into typed request calls. The interface's three events go back
 * to the client as notifications with the same names and argument order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrasaTra.Audio;

public record AudioDevice(
    string Id,
    string DisplayName,
    string Flow,
    string[] Tags,
    int Volume,
    bool Mute,
    bool Active
);

public interface IAudioBridge
{
    event EventHandler<ActiveAudioDeviceChanged>? ActiveAudioDeviceChanged;
    event EventHandler<AudioDeviceVolumeChanged>? AudioDeviceVolumeChanged;
    event EventHandler<int>? AudioDevicesChanged;

    List<AudioDevice> GetAudioDevices();
    void RequestActiveAudioDeviceChanged(ActiveAudioDeviceChanged msg);
    void RequestAudioDeviceVolumeChanged(AudioDeviceVolumeChanged msg);

    void Register(KioskBridge bridge)
    {
        bridge.RegisterQuery("getAudioDevices", [], args => GetAudioDevices());
        bridge.RegisterHandler("ActiveAudioDeviceChanged", args =>
        {
            // Arguments must be exactly flow then id, both JSON strings; any other count or kind
            // drops the message silently.
            if (args.Length != 2) return;
            var flow = args[0];
            if (flow?.GetValueKind() is not JsonValueKind.String) return;
            var id = args[1];
            if (id?.GetValueKind() is not JsonValueKind.String) return;
            RequestActiveAudioDeviceChanged(new ActiveAudioDeviceChanged(
                flow.GetValue<string>(),
                id.GetValue<string>()
            ));
        });
        bridge.RegisterHandler("AudioDeviceVolumeChanged", args =>
        {
            if (args.Length != 3) return;
            var id = args[0];
            if (id?.GetValueKind() is not JsonValueKind.String) return;
            var value = args[1];
            if (value?.GetValueKind() is not JsonValueKind.Number) return;
            var muted = args[2];
            // Mute must be a JSON true or false. For example, ["dev1", 40, false] passes all three
            // checks and is forwarded.
            if (muted?.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False)) return;
            RequestAudioDeviceVolumeChanged(new AudioDeviceVolumeChanged(
                id.GetValue<string>(),
                value.GetValue<int>(),
                muted.GetValue<bool>()
            ));
        });
        // Dispatcher.Invoke runs each notification on the application's UI thread and blocks the
        // raising thread until it finishes.
        ActiveAudioDeviceChanged += (sender, value) => System.Windows.Application.Current.Dispatcher.Invoke(() => bridge.NotifyClient("ActiveAudioDeviceChanged", [value.Flow, value.Id]));
        AudioDeviceVolumeChanged += (sender, value) => System.Windows.Application.Current.Dispatcher.Invoke(() => bridge.NotifyClient("AudioDeviceVolumeChanged", [value.Id, value.Value, value.Muted]));
        AudioDevicesChanged += (sender, value) => System.Windows.Application.Current.Dispatcher.Invoke(() => bridge.NotifyClient("AudioDevicesChanged", []));
    }
}

public record ActiveAudioDeviceChanged(
    string Flow,
    string Id
);

public record AudioDeviceVolumeChanged(
    string Id,
    int Value,
    bool Muted
);
