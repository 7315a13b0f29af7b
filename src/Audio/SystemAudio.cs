using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace DrasaTra.Audio;

/// <summary>
/// Manage system's audio devices: volumes, mute status and default devices.
/// </summary>
public sealed class SystemAudio : IMMNotificationClient, IDisposable
{
    static readonly Lazy<SystemAudio> instance = new(() => new SystemAudio());
    internal static SystemAudio Instance { get => instance.Value; }

    readonly MMDeviceEnumerator deviceEnumerator;

    SystemAudio()
    {
        deviceEnumerator = new MMDeviceEnumerator();
        deviceEnumerator.RegisterEndpointNotificationCallback(this);
    }

    internal static event EventHandler<MMDevice>? OnAudioDeviceAdded;
    internal static event EventHandler<string>? OnAudioDeviceRemoved;

    internal static event EventHandler<string>? OnDefaultInputChanged;
    internal static event EventHandler<string>? OnDefaultOutputChanged;

    /// <summary>
    /// Increase the volume of the default output device by one step.
    /// </summary>
    public static void VolumeUp()
    {
        var device = DefaultOutput();
        if (device is null) return;
        device.AudioEndpointVolume.VolumeStepUp();
        device.AudioEndpointVolume.Mute = false;
    }

    /// <summary>
    /// Lower the volume of the default output device by one step.
    /// </summary>
    public static void VolumeDown()
    {
        var device = DefaultOutput();
        if (device is null) return;
        device.AudioEndpointVolume.VolumeStepDown();
        device.AudioEndpointVolume.Mute = false;
    }

    /// <summary>
    /// Toggle the mute status of the default output device.
    /// </summary>
    public static void Mute()
    {
        var device = DefaultOutput();
        if (device is null) return;
        device.AudioEndpointVolume.Mute = !device.AudioEndpointVolume.Mute;
    }

    /// <summary>
    /// All active audio playback devices.
    /// </summary>
    public static IEnumerable<MMDevice> GetDevices()
    {
        return Instance.deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
    }

    /// <summary>
    /// Check that the given <paramref name="value"/> is a valid audio device volume.
    /// </summary>
    /// <param name="value">Volume level scalar to check</param>
    public static float Volume(float value) => Math.Clamp(value, 0.0f, 1.0f);

    /// <summary>
    /// Get the system's default input device. For example, the device that would record the user's voice if they started a Zoom call.
    /// </summary>
    /// <returns>Audio capture device</returns>
    public static MMDevice? DefaultInput()
    {
        const DataFlow dataFlow = DataFlow.Capture;
        const Role role = Role.Multimedia;
        return Instance.deviceEnumerator.HasDefaultAudioEndpoint(dataFlow, role)
            ? Instance.deviceEnumerator.GetDefaultAudioEndpoint(dataFlow, role)
            : null;
    }

    /// <summary>
    /// Get the system's default output device. For example, the device that would play back the music that the user has started playing.
    /// </summary>
    /// <returns>Audio playback device</returns>
    public static MMDevice? DefaultOutput()
    {
        const DataFlow dataFlow = DataFlow.Render;
        const Role role = Role.Multimedia;
        return Instance.deviceEnumerator.HasDefaultAudioEndpoint(dataFlow, role)
            ? Instance.deviceEnumerator.GetDefaultAudioEndpoint(dataFlow, role)
            : null;
    }

    /// <summary>The state of the audio device with the given <paramref name="deviceId"/> was changed by the system.</summary>
    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
    {
        if (newState is DeviceState.Active)
        {
            var device = deviceEnumerator.GetDevice(deviceId);
            if (device is null) return;
            OnAudioDeviceAdded?.Invoke(Instance, device);
        }
        else
        {
            OnAudioDeviceRemoved?.Invoke(Instance, deviceId);
        }
    }

    /// <summary>A new audio <paramref name="deviceId"/> was added by the system.</summary>
    public void OnDeviceAdded(string deviceId)
    {
        var device = deviceEnumerator.GetDevice(deviceId);
        if (device is null) return;
        OnAudioDeviceAdded?.Invoke(Instance, device);
    }

    /// <summary>The audio device with the given <paramref name="deviceId"/> was removed or unplugged from the system.</summary>
    public void OnDeviceRemoved(string deviceId)
    {
        OnAudioDeviceRemoved?.Invoke(Instance, deviceId);
    }

    /// <summary>
    /// The audio device chosen by the user for the given <paramref name="flow"/>, e.g. Zoom can be
    /// configured to record sound on a specific microphone or to play back sound on a specific speaker device.
    /// </summary>
    /// <param name="flow"><see cref="DataFlow"/> of the <paramref name="defaultDeviceId"/> device</param>
    /// <param name="role">Only <see cref="Role.Multimedia" /> is handled. Other device roles are ignored.</param>
    /// <param name="defaultDeviceId">Audio device id, reference to either the default input or default output device</param>
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        if (role is not Role.Multimedia) return;

        if (flow is DataFlow.Capture)
        {
            OnDefaultInputChanged?.Invoke(Instance, defaultDeviceId);
        }

        if (flow is DataFlow.Render)
        {
            OnDefaultOutputChanged?.Invoke(Instance, defaultDeviceId);
        }
    }

    /// <summary>
    /// Notifies when the audio device <paramref name="key"/> property has changed.
    /// </summary>
    /// <param name="pwstrDeviceId">Audio device id</param>
    /// <param name="key">Property key that changed</param>
    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        // Intentionally not used
    }

    public void Dispose()
    {
        deviceEnumerator.UnregisterEndpointNotificationCallback(this);
        deviceEnumerator.Dispose();
    }
}
