/*
 * Gathers a point-in-time snapshot of the machine's network state as nested string-keyed
 * dictionaries of plain values, ready for JSON serialization. CollectAsync builds the top-level
 * map from the clock, the time zone and the availability flag. It then adds one entry per filtered
 * adapter through GetAdapters and SerializeAdapter, and can append a DNS lookup from ResolveAsync.
 * Failures become error entries at each level instead of exceptions, so a caller always gets a
 * dictionary back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DrasaTra.Networking;

public static class NetworkDiagnostics
{
    /// <summary>
    /// Upper bound for the DNS lookup. ResolveAsync cancels at this point and reports the
    /// cancellation as an error entry that carries the elapsed time.
    /// </summary>
    private const int DnsLookupTimeoutMs = 2000;

    /// <summary>
    /// Returns clientTime in round-trip "o" format, the local time zone id, networkAvailable and
    /// adapters, plus dnsLookup when a target is given. Any exception while building the map
    /// replaces the whole result with just error and errorType.
    /// </summary>
    public static async Task<Dictionary<string, object?>> CollectAsync(System.Uri? targetUri)
    {
        try
        {
            var snapshot = new Dictionary<string, object?>
            {
                ["clientTime"] = System.DateTimeOffset.Now.ToString("o"),
                ["timeZone"] = System.TimeZoneInfo.Local.Id,
                ["networkAvailable"] = NetworkInterface.GetIsNetworkAvailable(),
                ["adapters"] = GetAdapters(),
            };
            // A null target skips the DNS section, so a caller can collect adapter data alone.
            if (targetUri is not null)
            {
                snapshot["dnsLookup"] = await ResolveAsync(targetUri);
            }
            return snapshot;
        }
        catch (System.Exception exception)
        {
            return new Dictionary<string, object?>
            {
                ["error"] = exception.Message,
                ["errorType"] = exception.GetType().Name,
            };
        }
    }

    /// <summary>
    /// Keeps only adapters that are up, are not loopback and whose description lacks "virtual" in
    /// any letter case, so down or disabled adapters never appear.
    /// </summary>
    private static List<Dictionary<string, object?>> GetAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(nic => !nic.Description.Contains("virtual", System.StringComparison.OrdinalIgnoreCase))
            .Select(SerializeAdapter)
            .ToList();

    private static Dictionary<string, object?> SerializeAdapter(NetworkInterface nic)
    {
        try
        {
            var properties = nic.GetIPProperties();
            IPv4InterfaceProperties? ipv4 = null;
            // Adapters without IPv4 settings can throw here. Leaving ipv4 null makes dhcpEnabled
            // and mtu serialize as null instead of dropping the whole adapter entry.
            try { ipv4 = properties.GetIPv4Properties(); } catch { }

            // MAC bytes become colon-separated hex pairs, so bytes 00 1A 2B give "00:1A:2B". An
            // adapter with no physical address yields an empty string.
            return new Dictionary<string, object?>
            {
                ["name"] = nic.Name,
                ["description"] = nic.Description,
                ["type"] = nic.NetworkInterfaceType.ToString(),
                ["status"] = nic.OperationalStatus.ToString(),
                ["speedBps"] = nic.Speed,
                ["macAddress"] = System.BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':'),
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
        catch (System.Exception exception)
        {
            // A failure on one adapter records only its name and the message, so the rest of the
            // list is still collected.
            return new Dictionary<string, object?>
            {
                ["name"] = nic.Name,
                ["error"] = exception.Message,
            };
        }
    }

    private static async Task<Dictionary<string, object?>> ResolveAsync(System.Uri uri)
    {
        // TickCount64 is a monotonic millisecond counter, so elapsedMs is unaffected by clock
        // changes. It is reported on both success and failure.
        long startedAt = System.Environment.TickCount64;
        try
        {
            using var cts = new CancellationTokenSource(DnsLookupTimeoutMs);
            // A timeout surfaces as a cancellation exception and lands in the catch below, with
            // elapsedMs near DnsLookupTimeoutMs.
            var addresses = await Dns.GetHostAddressesAsync(uri.Host, cts.Token);
            return new Dictionary<string, object?>
            {
                ["host"] = uri.Host,
                ["addresses"] = addresses.Select(a => a.ToString()).ToList(),
                ["elapsedMs"] = System.Environment.TickCount64 - startedAt,
            };
        }
        catch (System.Exception exception)
        {
            return new Dictionary<string, object?>
            {
                ["host"] = uri.Host,
                ["error"] = exception.Message,
                ["errorType"] = exception.GetType().Name,
                ["elapsedMs"] = System.Environment.TickCount64 - startedAt,
            };
        }
    }
}
