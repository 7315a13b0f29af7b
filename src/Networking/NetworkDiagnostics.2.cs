using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DrasaTra.Networking;

public static class NetworkDiagnostics
{
    private const int DnsLookupTimeoutMs = 2000;

    /// <summary>
    /// Collects a lightweight snapshot describing the local network environment. Any failure
    /// is caught and returned as a dictionary describing the error, so collecting diagnostics
    /// never throws to the caller.
    /// </summary>
    public static async Task<Dictionary<string, object?>> CollectAsync(Uri? targetUri)
    {
        try
        {
            var snapshot = new Dictionary<string, object?>
            {
                ["clientTime"] = DateTimeOffset.Now.ToString("o"),
                ["timeZone"] = TimeZoneInfo.Local.Id,
                ["networkAvailable"] = NetworkInterface.GetIsNetworkAvailable(),
                ["adapters"] = GetAdapters(),
            };

            if (targetUri is not null)
                snapshot["dnsLookup"] = await ResolveAsync(targetUri);

            return snapshot;
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object?>
            {
                ["error"] = ex.Message,
                ["errorType"] = ex.GetType().Name,
            };
        }
    }

    private static List<Dictionary<string, object?>> GetAdapters()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(nic => !nic.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase))
            .Select(SerializeAdapter)
            .ToList();
    }

    private static Dictionary<string, object?> SerializeAdapter(NetworkInterface nic)
    {
        try
        {
            var properties = nic.GetIPProperties();

            IPv4InterfaceProperties? ipv4 = null;
            try { ipv4 = properties.GetIPv4Properties(); } catch { /* unavailable */ }

            return new Dictionary<string, object?>
            {
                ["name"] = nic.Name,
                ["description"] = nic.Description,
                ["type"] = nic.NetworkInterfaceType.ToString(),
                ["status"] = nic.OperationalStatus.ToString(),
                ["speedBps"] = nic.Speed,
                ["macAddress"] = BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':'),
                ["dhcpEnabled"] = ipv4?.IsDhcpEnabled,
                ["mtu"] = ipv4?.Mtu,
                ["addresses"] = properties.UnicastAddresses
                    .Select(a => new Dictionary<string, object?>
                    {
                        ["address"] = a.Address.ToString(),
                        ["family"] = a.Address.AddressFamily.ToString(),
                        ["prefixLength"] = a.PrefixLength,
                    })
                    .ToList(),
                ["gateways"] = properties.GatewayAddresses.Select(g => g.Address.ToString()).ToList(),
                ["dnsServers"] = properties.DnsAddresses.Select(d => d.ToString()).ToList(),
                ["dnsSuffix"] = properties.DnsSuffix,
                ["dhcpServers"] = properties.DhcpServerAddresses.Select(d => d.ToString()).ToList(),
            };
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object?>
            {
                ["name"] = nic.Name,
                ["error"] = ex.Message,
            };
        }
    }

    private static async Task<Dictionary<string, object?>> ResolveAsync(Uri uri)
    {
        var startedAt = Environment.TickCount64;
        try
        {
            using var cts = new CancellationTokenSource(DnsLookupTimeoutMs);
            var addresses = await Dns.GetHostAddressesAsync(uri.Host, cts.Token);
            return new Dictionary<string, object?>
            {
                ["host"] = uri.Host,
                ["addresses"] = addresses.Select(a => a.ToString()).ToList(),
                ["elapsedMs"] = Environment.TickCount64 - startedAt,
            };
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object?>
            {
                ["host"] = uri.Host,
                ["error"] = ex.Message,
                ["errorType"] = ex.GetType().Name,
                ["elapsedMs"] = Environment.TickCount64 - startedAt,
            };
        }
    }
}
