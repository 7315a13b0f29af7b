/*
 * Raises a data-less change event whenever the Windows WLAN auto-configuration module reports a
 * connection starting, completing or failing, or a disconnect. The constructor opens a wlanapi
 * client handle and registers OnWlanNotification for ACM notifications. That handle is the only
 * shared state, released by Dispose or by a failed registration. Notifications arrive on a wlanapi
 * thread, so subscribers run there and must look up any network details themselves.
 */
using System.Runtime.InteropServices;

namespace DrasaTra.Networking;

/// <summary>
/// Subscribes to wlanapi ACM notifications for connection and disconnection
/// events and fires <see cref="ActiveNetworkChanged"/>.
/// </summary>
public sealed class WiFiWatcher : IDisposable
{
    /// <summary>
    /// Signature handed to native code. The notification data is marshalled by reference using the
    /// sequential layout of WLAN_NOTIFICATION_DATA.
    /// </summary>
    private delegate void WlanNotificationCallback(ref WLAN_NOTIFICATION_DATA data, nint context);

    private const int WLAN_NOTIFICATION_SOURCE_ACM = 0x00000008;

    [DllImport("wlanapi.dll", SetLastError = true)]
    private static extern int WlanOpenHandle(uint dwClientVersion, nint pReserved, out uint pdwNegotiatedVersion, out nint phClientHandle);
    [DllImport("wlanapi.dll", SetLastError = true)]
    private static extern int WlanCloseHandle(nint hClientHandle, nint pReserved);

    [DllImport("wlanapi.dll", SetLastError = true)]
    private static extern int WlanRegisterNotification(
        nint hClientHandle,
        int dwNotifSource,
        bool bIgnoreDuplicate,
        WlanNotificationCallback funcCallback,
        nint pCallbackContext,
        nint pReserved,
        nint pdwPrevNotifSource);

    /// <summary>
    /// Field order and types must match the native structure, because it is read field by field
    /// from the pointer that wlanapi passes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_NOTIFICATION_DATA
    {
        public int NotificationSource;
        public int NotificationCode;
        public Guid InterfaceGuid;
        public int dwDataSize;
        public nint pData;
    }

    /// <summary>
    /// Keeping the delegate in a field keeps it reachable for the object's lifetime. Native code
    /// holds only a function pointer, and a collected delegate would leave that pointer dangling.
    /// </summary>
    private readonly WlanNotificationCallback _callback;
    private nint _clientHandle;

    public event EventHandler<ActiveNetworkChanged>? ActiveNetworkChanged;

    public WiFiWatcher()
    {
        int result = WlanOpenHandle(2, 0, out _, out _clientHandle);
        if (result != 0)
        {
            throw new InvalidOperationException($"WlanOpenHandle failed: {result}");
        }

        _callback = OnWlanNotification;

        result = WlanRegisterNotification(
            _clientHandle,
            WLAN_NOTIFICATION_SOURCE_ACM,
            false,
            _callback,
            0,
            0,
            0);

        if (result != 0)
        {
            // The handle is closed before throwing, because a throwing constructor returns no
            // object whose Dispose could release it.
            CloseWlanHandle();
            throw new InvalidOperationException($"WlanRegisterNotification failed: {result}");
        }
    }

    private void OnWlanNotification(ref WLAN_NOTIFICATION_DATA data, nint context)
    {
        try
        {
            // Notifications from other sources are ignored, leaving only the ACM codes below.
            if (data.NotificationSource != WLAN_NOTIFICATION_SOURCE_ACM)
            {
                return;
            }

            switch (data.NotificationCode)
            {
                case 9:  // wlan_notification_acm_connection_start
                case 10: // wlan_notification_acm_connection_complete
                case 11: // wlan_notification_acm_connection_attempt_fail
                case 20: // wlan_notification_acm_disconnecting
                case 21: // wlan_notification_acm_disconnected
                    ActiveNetworkChanged?.Invoke(this, new ActiveNetworkChanged());
                    break;

                default:
                    break;
            }
        }
        catch (Exception)
        {
            // Never let an exception propagate into the unmanaged wlanapi
            // notification thread.
        }
    }

    public void Dispose()
    {
        CloseWlanHandle();
        GC.SuppressFinalize(this);
    }

    private void CloseWlanHandle()
    {
        // Zeroing the handle after closing makes repeated Dispose calls a no-op.
        if (_clientHandle != 0)
        {
            WlanCloseHandle(_clientHandle, 0);
            _clientHandle = 0;
        }
    }
}
