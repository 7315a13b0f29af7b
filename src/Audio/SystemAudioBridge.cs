/*
 * Adapts the SystemAudio singleton to IAudioBridge. The constructor subscribes to SystemAudio's
 * static device events and starts a volume observer for each active playback device. The observers
 * dictionary owns each device and its callback until Unregister detaches and disposes it. Client
 * requests write volume and mute through these stored devices, or switch the default output
 * through a separate audio library.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using NAudio.CoreAudioApi;

namespace DrasaTra.Audio;

/// <summary>
/// System audio bridge that uses <see cref="SystemAudio"/>.
/// </summary>
public class SystemAudioBridge : IAudioBridge, IDisposable
{
    /// <summary>
    /// One id for the process, stamped on every observed endpoint; callbacks whose event context
    /// carries it are ignored.
    /// </summary>
    static readonly Guid notificationGuid = Guid.NewGuid();
    /// <summary>
    /// Maps each device id to the device and the delegate attached to it, so the same delegate can
    /// later be removed.
    /// </summary>
    readonly Dictionary<string, (MMDevice, AudioEndpointVolumeNotificationDelegate)> observers = [];

    public SystemAudioBridge()
    {
        SystemAudio.OnDefaultInputChanged += (sender, deviceId) => ActiveAudioDeviceChanged?.Invoke(this, new ActiveAudioDeviceChanged("input", deviceId));
        SystemAudio.OnDefaultOutputChanged += (sender, deviceId) => ActiveAudioDeviceChanged?.Invoke(this, new ActiveAudioDeviceChanged("output", deviceId));
        // A newly active device gets a fresh observer, and clients are told to re-query the list;
        // the int payload is always 0.
        SystemAudio.OnAudioDeviceAdded += (sender, device) =>
        {
            Register(device);
            AudioDevicesChanged?.Invoke(this, 0);
        };
        SystemAudio.OnAudioDeviceRemoved += (sender, deviceId) =>
        {
            Unregister(deviceId);
            AudioDevicesChanged?.Invoke(this, 0);
        };
        foreach (var device in SystemAudio.GetDevices())
        {
            Register(device);
        }
    }

    public event EventHandler<ActiveAudioDeviceChanged>? ActiveAudioDeviceChanged;
    public event EventHandler<AudioDeviceVolumeChanged>? AudioDeviceVolumeChanged;
    public event EventHandler<int>? AudioDevicesChanged;

    /// <summary>Active audio devices</summary>
    public List<AudioDevice> GetAudioDevices()
    {
        // Volume is the scalar times 100, truncated, so 0.456 gives 45. Active compares the id
        // with the current default for the device's flow.
        return SystemAudio.GetDevices().Select(device => new AudioDevice(
            device.ID,
            device.FriendlyName,
            device.DataFlow is DataFlow.Capture ? "input" : "output",
            [],
            (int)(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100),
            device.AudioEndpointVolume.Mute,
            device.DataFlow is DataFlow.Capture ? device.ID == SystemAudio.DefaultInput()?.ID : device.ID == SystemAudio.DefaultOutput()?.ID
        )).ToList();
    }

    /// <summary>Device activated by user</summary>
    public void RequestActiveAudioDeviceChanged(ActiveAudioDeviceChanged msg)
    {
        // Setting the default input device doesn't seem to work within NAudio on Windows 10

        if (msg.Flow is not "output") return;

        // Matches RealId against the requested id and asks the first match to become default
        // without awaiting the result.
        var coreAudioController = new CoreAudioController();
        foreach (var coreAudioDevice in coreAudioController.GetDevices())
        {
            if (coreAudioDevice.RealId != msg.Id) continue;
            coreAudioDevice.SetAsDefaultAsync();
            break;
        }
    }

    /// <summary>Device volume or mute changed by user</summary>
    public void RequestAudioDeviceVolumeChanged(AudioDeviceVolumeChanged msg)
    {
        // Only observed devices can be changed, and unknown ids are ignored. A value of 40 becomes
        // the scalar 0.4, clamped to 0..1.
        if (observers.TryGetValue(msg.Id, out (MMDevice, AudioEndpointVolumeNotificationDelegate) observer))
        {
            var (device, _) = observer;
            device.AudioEndpointVolume.MasterVolumeLevelScalar = SystemAudio.Volume(msg.Value / 100.0f);
            device.AudioEndpointVolume.Mute = msg.Muted;
        }
    }

    /// <summary>Device volume or mute changed by system</summary>
    void Register(MMDevice? device)
    {
        if (device is null) return;
        var id = device.ID;
        // Removing any earlier entry first keeps Add from throwing on a repeated id and drops the
        // old subscription.
        Unregister(id);
        observers.Add(id, (device, new AudioEndpointVolumeNotificationDelegate(data =>
        {
            if (data.EventContext == notificationGuid) return;

            // Rounded, unlike the truncation in GetAudioDevices, so 0.456 reports 46 here.
            var value = (int)Math.Round(data.MasterVolume * 100);
            var muted = data.Muted;
            AudioDeviceVolumeChanged?.Invoke(this, new AudioDeviceVolumeChanged(id, value, muted));
        })));
        // Assigning a NotificationGuid seems to keep the API silent about internal volume level updates
        device.AudioEndpointVolume.NotificationGuid = notificationGuid;
        device.AudioEndpointVolume.OnVolumeNotification += observers[id].Item2;
    }

    void Unregister(string id)
    {
        if (!observers.Remove(id, out var observer)) return;
        var (device, observerDelegate) = observer;
        device.AudioEndpointVolume.OnVolumeNotification -= observerDelegate;
        device.Dispose();
    }

    public void Dispose()
    {
        // The keys are copied first because Unregister removes entries during the loop.
        foreach (var id in observers.Keys.ToArray())
        {
            Unregister(id);
        }
        GC.SuppressFinalize(this);
    }
}
