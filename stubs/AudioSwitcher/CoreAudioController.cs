/*
 * Stand-in for the AudioSwitcher.AudioApi.CoreAudio package, which no registry here serves. It holds
 * only what SystemAudioBridge calls: the controller enumerates the active Core Audio endpoints
 * through NAudio, each device's RealId is the endpoint id that NAudio's MMDevice.ID gives, and
 * SetAsDefaultAsync makes that endpoint Windows' default one through the policy-config COM
 * interface of the Windows audio service.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace AudioSwitcher.AudioApi.CoreAudio;

public sealed class CoreAudioController
{
    /// <summary>The active playback and recording endpoints.</summary>
    public IEnumerable<CoreAudioDevice> GetDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<CoreAudioDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active))
        {
            using (device)
            {
                devices.Add(new CoreAudioDevice(device.ID));
            }
        }
        return devices;
    }
}

public sealed class CoreAudioDevice
{
    internal CoreAudioDevice(string realId)
    {
        RealId = realId;
    }

    /// <summary>The Core Audio endpoint id.</summary>
    public string RealId { get; }

    /// <summary>Makes this endpoint the default one for the console and multimedia roles.</summary>
    public Task<bool> SetAsDefaultAsync()
    {
        return Task.Run(() =>
        {
            var policyConfig = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                return policyConfig.SetDefaultEndpoint(RealId, Role.Console) == 0
                    && policyConfig.SetDefaultEndpoint(RealId, Role.Multimedia) == 0;
            }
            finally
            {
                Marshal.ReleaseComObject(policyConfig);
            }
        });
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient
    {
    }

    /// <summary>
    /// The endpoint policy interface of the Windows audio service. Only SetDefaultEndpoint is
    /// called; the methods before it hold their places in the vtable.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat(nint deviceId, nint format);
        [PreserveSig] int GetDeviceFormat(nint deviceId, int isDefault, nint format);
        [PreserveSig] int ResetDeviceFormat(nint deviceId);
        [PreserveSig] int SetDeviceFormat(nint deviceId, nint endpointFormat, nint mixFormat);
        [PreserveSig] int GetProcessingPeriod(nint deviceId, int isDefault, nint defaultPeriod, nint minimumPeriod);
        [PreserveSig] int SetProcessingPeriod(nint deviceId, nint period);
        [PreserveSig] int GetShareMode(nint deviceId, nint mode);
        [PreserveSig] int SetShareMode(nint deviceId, nint mode);
        [PreserveSig] int GetPropertyValue(nint deviceId, nint key, nint value);
        [PreserveSig] int SetPropertyValue(nint deviceId, nint key, nint value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        [PreserveSig] int SetEndpointVisibility(nint deviceId, int visible);
    }
}
