/*
 * Tracks which wired and Wi-Fi networks the machine is connected to, and raises
 * ActiveNetworksChanged when either set changes. Ethernet is re-read from adapters on every
 * address-change event, and Wi-Fi SSIDs are re-read on a background task when the WiFiWatcher
 * fires. Each snapshot is an immutable frozen set that is swapped whole through a volatile field.
 * Dispose detaches both subscriptions.
 */
using System;
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace DrasaTra.Networking;

public class NetworkBridge : INetworkBridge, IDisposable
{
    private WiFiWatcher? wiFiWatcher;
    /// <summary>
    /// Stays empty unless the WLAN service was running at construction, because only then is the
    /// watcher created.
    /// </summary>
    private volatile FrozenSet<Network> wifiNetworks = FrozenSet<Network>.Empty;
    private volatile FrozenSet<Network> ethernetNetworks = FrozenSet<Network>.Empty;

    public NetworkBridge()
    {
        // Monitor changes in network address
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChange;
        // Seeded synchronously, so the first address event compares against the real state rather
        // than an empty set.
        ethernetNetworks = GetActiveEthernetNetworks().ToFrozenSet();

        // The constructor returns before wifiNetworks is filled, and the event raised at the end
        // tells subscribers to query again.
        Task.Run(async () =>
        {
            if (IsWifiEnabled())
            {
                // Monitor changes in Wifi network
                wiFiWatcher = new WiFiWatcher();
                wiFiWatcher.ActiveNetworkChanged += OnWifiChange;
                var wifiNetworks = await GetActiveWifiNetworksAsync();
                this.wifiNetworks = wifiNetworks.ToFrozenSet();
                ActiveNetworksChanged?.Invoke(this, new());
            }
        });
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChange;
        // wiFiWatcher is null when Wi-Fi was off at construction or the background setup has not
        // run yet.
        if (wiFiWatcher != null)
        {
            wiFiWatcher.ActiveNetworkChanged -= OnWifiChange;
            wiFiWatcher.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    public event EventHandler<ActiveNetworkChanged>? ActiveNetworksChanged;

    public List<Network> GetActiveNetworks()
    {
        var networks = new List<Network>();
        // Wi-Fi comes from the cache, but Ethernet is enumerated afresh on each call, so it can
        // show adapter changes before any event.
        networks.AddRange(wifiNetworks);
        networks.AddRange(GetActiveEthernetNetworks());
        return networks;
    }

    #region Monitor changes in network address

    static bool IsWifiEnabled()
    {
        // Wi-Fi counts as available only while the WLAN AutoConfig service is running, and this is
        // checked only once.
        using var controller = new ServiceController("WlanSvc");
        return controller.Status == ServiceControllerStatus.Running;
    }

    private void OnNetworkAddressChange(object? sender, EventArgs e)
    {
        var networks = GetActiveEthernetNetworks().ToFrozenSet();
        // SetEquals ignores order, so an address event that leaves the adapter names unchanged
        // raises nothing.
        if (!ethernetNetworks.SetEquals(networks))
        {
            ethernetNetworks = networks;
            ActiveNetworksChanged?.Invoke(this, new());
        }
    }

    private void OnWifiChange(object? sender, ActiveNetworkChanged e)
    {
        Task.Run(async () =>
        {
            var networks = (await GetActiveWifiNetworksAsync()).ToFrozenSet();
            // The event fires only when the SSID set differs from the cached one.
            if (!wifiNetworks.SetEquals(networks))
            {
                wifiNetworks = networks;
                ActiveNetworksChanged?.Invoke(this, new());
            }
        });
    }

    #endregion

    static IEnumerable<Network> GetActiveEthernetNetworks()
    {
        // An adapter counts if it is up, has one of four Ethernet types, and has no "virtual" in
        // its description in any letter case. The query is lazy and re-enumerates on each
        // iteration.
        var networks = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .Where(nic =>
                nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
            )
            .Where(nic => !nic.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase))
            .Select(nic => new Network(nic.Name, NetworkType.ethernet));
        return networks;
    }

    private static async Task<IEnumerable<Network>> GetActiveWifiNetworksAsync()
    {
        try
        {
            var connectionFilter = new ConnectionProfileFilter
            {
                IsConnected = true,
                IsWlanConnectionProfile = true
            };

            // Get SSIDs
            var connectionProfiles =
                await NetworkInformation.FindConnectionProfilesAsync(connectionFilter);
            var networks = new List<Network>();
            foreach (var profile in connectionProfiles)
            {
                // Profiles without WLAN details or with a blank SSID are skipped.
                var details = profile.WlanConnectionProfileDetails;
                if (details != null)
                {
                    var ssid = details.GetConnectedSsid();
                    if (!string.IsNullOrWhiteSpace(ssid))
                    {
                        networks.Add(new Network(ssid, NetworkType.wifi));
                    }
                }
            }
            return networks;
        }
        catch (Exception)
        {
            // Any failure in the profile lookup reads as having no Wi-Fi connections.
            return [];
        }
    }
}
