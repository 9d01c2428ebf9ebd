/*
 * Finds usable local IPv4 LAN addresses and prepares the machine to accept TCP connections.
 * GetAvailableLanEndpoints walks every active adapter, drops loopback, tunnel and keyword-matched
 * virtual adapters, and lists each remaining IPv4 address ranked by gateway, then wireless.
 * GetPrimaryIpAddress builds on that list, and FindAvailablePort supplies a port number.
 * EnsureFirewallRuleAsync uses IsRunningAsAdmin to act only in an elevated process. Exceptions are
 * swallowed throughout and callers get empty lists, fallbacks or false instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;

namespace WiMeCo.Desktop.Networking;

/// <summary>
/// One entry per IPv4 address, so an adapter with two addresses yields two entries with the same
/// name and flags.
/// </summary>
public sealed class NetworkEndpointInfo
{
    public string AdapterName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public bool IsWireless { get; set; }
    public bool HasGateway { get; set; }
    
    public string DisplayLabel => $"{IpAddress} ({AdapterName})";
}

public static class NetworkAdapterHelper
{
    /// <summary>
    /// Matched as substrings of the lowercased adapter name and description, so "tun" also excludes
    /// any adapter whose text merely contains those letters.
    /// </summary>
    private static readonly string[] BlockedKeywords = {
        "virtual", "vmware", "vbox", "hyper-v", "vethernet", "wsl", "loopback", "tap-", "tun",
        "wireguard", "zerotier", "tailscale", "bluetooth"
    };

    public static List<NetworkEndpointInfo> GetAvailableLanEndpoints()
    {
        var endpoints = new List<NetworkEndpointInfo>();
        
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                // Name and description are joined and lowercased, so a keyword in either one
                // excludes the adapter.
                var id = (ni.Name + " " + ni.Description).ToLowerInvariant();
                if (BlockedKeywords.Any(kw => id.Contains(kw))) continue;

                var props = ni.GetIPProperties();

                var hasGateway = props.GatewayAddresses.Any(g => 
                    g?.Address != null && 
                    g.Address.AddressFamily == AddressFamily.InterNetwork && 
                    !g.Address.Equals(IPAddress.Any));

                foreach (var addr in props.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(addr.Address)) continue;

                    var ipStr = addr.Address.ToString();
                    // Addresses in 169.254.x.x are link-local self-assigned addresses, so they are
                    // skipped.
                    if (ipStr.StartsWith("169.254.")) continue;

                    endpoints.Add(new NetworkEndpointInfo
                    {
                        AdapterName = ni.Name,
                        IpAddress = ipStr,
                        IsWireless = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                        HasGateway = hasGateway
                    });
                }
            }
        }
        catch { }

        // Ordering is stable, so entries with a gateway come first, then wireless before wired,
        // with enumeration order kept among ties: gateway-wired comes before nogateway-wireless.
        return endpoints
            .OrderByDescending(e => e.HasGateway)
            .ThenByDescending(e => e.IsWireless)
            .ToList();
    }

    public static string GetPrimaryIpAddress(string? preferredIp = null)
    {
        var endpoints = GetAvailableLanEndpoints();
        
        if (!string.IsNullOrWhiteSpace(preferredIp))
        {
            var preferred = endpoints.FirstOrDefault(e => e.IpAddress == preferredIp);
            if (preferred != null) return preferred.IpAddress;
        }

        return endpoints.FirstOrDefault()?.IpAddress ?? "127.0.0.1";
    }

    /// <summary>
    /// Returns the preferred port if no active TCP listener uses it. Otherwise, or if the check
    /// throws, it binds to port 0 on loopback so the system assigns a free port, then reads that
    /// port and releases it.
    /// </summary>
    public static int FindAvailablePort(int preferredPort = 8930)
    {
        try
        {
            var props = IPGlobalProperties.GetIPGlobalProperties();
            var listeners = props.GetActiveTcpListeners();
            if (!listeners.Any(ep => ep.Port == preferredPort))
            {
                return preferredPort;
            }
        }
        catch { }

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Returns false on any exception, so a failed check looks the same as not being an
    /// administrator.
    /// </summary>
    public static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs on the thread pool and returns immediately without a rule when the process is not
    /// elevated. It waits at most 3000 ms for netsh, and any failure is swallowed, so the task
    /// always completes without an error.
    /// </summary>
    public static Task EnsureFirewallRuleAsync(int port)
    {
        return Task.Run(() =>
        {
            try
            {
                if (!IsRunningAsAdmin()) return;
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall add rule name=\"WiMeCo_Server\" dir=in action=allow protocol=TCP localport={port}",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using var netsh = System.Diagnostics.Process.Start(psi);
                netsh?.WaitForExit(3000);
            }
            catch { }
        });
    }
}
