/*
 * Checks an outbound URL before the server fetches it: the string must be an absolute http or
 * https URL, the host must not be a loopback or internal-looking name, and every address DNS
 * returns for it must fall outside the blocked ranges. Any failed step returns a Result with
 * Allowed false, a reason and no addresses. On success the resolved addresses are returned so the
 * caller can connect to the same addresses that were checked.
 */
using System.Net;
using System.Net.Sockets;

namespace Evnobex.Ai.Proxy.Tools;

/// <summary>
/// Outbound URL guard used by the proxy host (and any other server-side fetchers)
/// to refuse SSRF: re-resolves DNS at call time and rejects loopback, RFC 1918,
/// link-local, multicast, and unique-local addresses (both v4 and v6). Also
/// rejects "localhost"-style hostnames before they reach DNS.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public static class SsrfGuard
{
    public sealed record Result(bool Allowed, string? Reason, IPAddress[]? SafeAddresses);

    public static async Task<Result> ValidateAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new Result(false, "URL is required.", null);

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return new Result(false, "URL is malformed.", null);

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return new Result(false, $"Scheme '{uri.Scheme}' is not allowed (only http and https).", null);

        // Lowercased so "LOCALHOST" or "Printer.LAN" match the name checks; the DNS lookup below
        // still uses the original host.
        var host = uri.Host.ToLowerInvariant();
        if (host == "localhost" || host == "ip6-localhost" || host == "ip6-loopback")
            return new Result(false, "Loopback host is not allowed.", null);
        if (host.EndsWith(".local", StringComparison.Ordinal)
            || host.EndsWith(".internal", StringComparison.Ordinal)
            || host.EndsWith(".lan", StringComparison.Ordinal))
        {
            return new Result(false, "Internal-network host is not allowed.", null);
        }

        IPAddress[] addresses;
        try
        {
            // Any exception here, cancellation included, becomes a failed Result rather than
            // propagating.
            addresses = await Dns.GetHostAddressesAsync(uri.Host, ct);
        }
        catch
        {
            return new Result(false, "DNS resolution failed.", null);
        }

        if (addresses.Length == 0)
            return new Result(false, "Host did not resolve to any address.", null);

        // One blocked address rejects the whole host, even when its other addresses are public.
        foreach (var addr in addresses)
        {
            if (IsBlockedAddress(addr))
                return new Result(false, $"Host resolved to a blocked address range ({addr}).", null);
        }

        return new Result(true, null, addresses);
    }

    public static bool IsBlockedAddress(IPAddress addr)
    {
        if (addr.IsIPv4MappedToIPv6) addr = addr.MapToIPv4();

        if (addr.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = addr.GetAddressBytes();
            // 0.0.0.0/8
            if (bytes[0] == 0) return true;
            // 10.0.0.0/8
            if (bytes[0] == 10) return true;
            // 127.0.0.0/8
            if (bytes[0] == 127) return true;
            // 169.254.0.0/16
            if (bytes[0] == 169 && bytes[1] == 254) return true;
            // 172.16.0.0/12
            if (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) return true;
            // 100.64.0.0/10 (CGNAT)
            if (bytes[0] == 100 && (bytes[1] & 0xC0) == 64) return true;
            // 192.0.0.0/16
            if (bytes[0] == 192 && bytes[1] == 0) return true;
            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            // 198.18.0.0/15 (benchmark)
            if (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19)) return true;
            // 198.51.100.0/24
            if (bytes[0] == 198 && bytes[1] == 51 && bytes[2] == 100) return true;
            // 203.0.113.0/24
            if (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113) return true;
            // 224.0.0.0/4 multicast
            if ((bytes[0] & 0xF0) == 0xE0) return true;
            // 240.0.0.0/4 reserved
            if ((bytes[0] & 0xF0) == 0xF0) return true;
            return false;
        }

        if (addr.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Unspecified, loopback, link-local, site-local and multicast use the framework's
            // checks; the unique-local test masks the low bit of the first byte, so both 0xFC and
            // 0xFD prefixes are blocked.
            if (addr.Equals(IPAddress.IPv6Any)) return true;
            if (IPAddress.IsLoopback(addr)) return true;
            if (addr.IsIPv6LinkLocal) return true;
            if (addr.IsIPv6SiteLocal) return true;
            if (addr.IsIPv6Multicast) return true;
            // fc00::/7 unique-local
            if ((addr.GetAddressBytes()[0] & 0xFE) == 0xFC) return true;
            return false;
        }

        // Unknown family — fail closed.
        return true;
    }
}
