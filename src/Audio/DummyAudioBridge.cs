/*
 * Simulates an audio backend with a fixed in-memory device list. Each instance starts a background
 * thread that periodically switches the active output. Both request methods rebuild the shared
 * static list under a lock and swap in the new list, then raise the matching event with the
 * request message.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DrasaTra.Audio;

public class DummyAudioBridge : IAudioBridge
{
    public event EventHandler<ActiveAudioDeviceChanged>? ActiveAudioDeviceChanged;
    public event EventHandler<AudioDeviceVolumeChanged>? AudioDeviceVolumeChanged;
    public event EventHandler<int>? AudioDevicesChanged;

    /// <summary>
    /// Shared by all instances. The constructor arguments are id, name, flow, tags, volume, mute
    /// and active.
    /// </summary>
    static List<AudioDevice> audioDevices = new() {
        new AudioDevice("terva", "Terva", "output", new[]{ "speaker" }, 69, false, true),
        new AudioDevice("puu", "Puu", "input", Array.Empty<string>(), 70, false, false),
        new AudioDevice("kukka", "Kukka", "output", new[]{ "joku muu" }, 20, false, false),
    };
    static readonly object audioDevicesLock = new();

    public DummyAudioBridge()
    {
        var thr = new Thread(() => {
            var rnd = new Random();
            while(true) {
                Thread.Sleep(rnd.Next(1000, 3000));
                // Next(0, 4) yields 0–3, so only 3 picks "terva", a one-in-four chance.
                RequestActiveAudioDeviceChanged(new("output", rnd.Next(0, 4) > 2? "terva" : "kukka"));
            }
        });
        // A background thread, so its endless loop does not keep the process alive.
        thr.IsBackground = true;
        thr.Start();
    }

    public List<AudioDevice> GetAudioDevices()
        => audioDevices;

    public void RequestActiveAudioDeviceChanged(ActiveAudioDeviceChanged msg)
    {
        lock (audioDevicesLock) {
            List<AudioDevice> newDevices = new();
            foreach(var device in audioDevices) {
                // Within the message's flow, only the device with the matching id becomes active.
                // Devices of other flows keep their active state.
                newDevices.Add(new(device.Id, device.DisplayName, device.Flow, device.Tags, device.Volume, device.Mute, device.Flow == msg.Flow ? device.Id == msg.Id : device.Active));
            }

            audioDevices = newDevices;
        }

        // Raised after the lock is released.
        ActiveAudioDeviceChanged?.Invoke(this, msg);
    }

    public void RequestAudioDeviceVolumeChanged(AudioDeviceVolumeChanged msg)
    {
        lock (audioDevicesLock) {
            List<AudioDevice> newDevices = new();
            foreach(var device in audioDevices) {
                // Only the device whose id matches takes the new volume and mute.
                newDevices.Add(new(device.Id, device.DisplayName, device.Flow, device.Tags, device.Id == msg.Id ? msg.Value : device.Volume, device.Id == msg.Id ? msg.Muted : device.Mute, device.Active));
            }

            audioDevices = newDevices;
        }

        AudioDeviceVolumeChanged?.Invoke(this, msg);
    }
}
