/*
 * Builds an HTTP handler for outbound fetches that refuses to connect to loopback, private,
 * link-local, multicast and other reserved addresses. The connect callback resolves the host
 * itself, drops blocked addresses, and opens a socket to the first address that remains. If
 * nothing remains, it throws SsrfBlockedException, so the HTTP call fails before any bytes are
 * sent.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// DNS resolution happens per-connect (Dns.GetHostAddressesAsync), so DNS rebinding
/// attacks cannot bypass this filter after the initial resolution.
/// </summary>
internal static class SsrfSafeSocketsHandler
{
  /// <summary>
  /// Turning the proxy off makes the connect callback receive the target host itself, not a proxy
  /// endpoint, so the address checks apply to the real destination.
  /// </summary>
  public static SocketsHttpHandler Create() => new() {
    ConnectCallback = ConnectAsync,
    UseProxy = false,
  };

  private static async ValueTask<System.IO.Stream> ConnectAsync(
    SocketsHttpConnectionContext context,
    CancellationToken cancellationToken)
  {
    var host = context.DnsEndPoint.Host;
    var port = context.DnsEndPoint.Port;

    var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
    if (addresses.Length == 0)
    {
      throw new SsrfBlockedException($"DNS resolution returned no addresses for '{host}'.");
    }

    // Addresses are tried in DNS order. A failed connect to the first allowed address is rethrown,
    // and the remaining addresses are not tried.
    foreach (var address in addresses)
    {
      if (IsBlockedAddress(address))
      {
        continue;
      }

      var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      try
      {
        await socket.ConnectAsync(new IPEndPoint(address, port), cancellationToken);
        // The stream takes ownership of the socket, so disposing the stream closes it. On failure
        // the socket is disposed here instead.
        return new NetworkStream(socket, ownsSocket: true);
      }
      catch
      {
        socket.Dispose();
        throw;
      }
    }

    throw new SsrfBlockedException("All resolved addresses for the client metadata URL are in blocked IP ranges.");
  }

  internal static bool IsBlockedAddress(System.Net.IPAddress address)
  {
    if (System.Net.IPAddress.IsLoopback(address))
    {
      return true;
    }

    // Sixteen bytes fits an IPv6 address. A failed write is treated as blocked, so anything
    // unreadable is refused.
    Span<byte> bytes = stackalloc byte[16];
    if (!address.TryWriteBytes(bytes, out var len))
    {
      return true;
    }

    if (address.AddressFamily == AddressFamily.InterNetwork)
    {
      return IsBlockedIPv4(bytes[..len]);
    }

    if (address.AddressFamily == AddressFamily.InterNetworkV6)
    {
      var v6 = bytes[..len];

      // IPv4-mapped IPv6 (::ffff:x.x.x.x)
      if (IsIPv4MappedIPv6(v6))
      {
        return IsBlockedIPv4(v6[^4..]);
      }

      // Link-local: fe80::/10
      if (v6[0] == 0xFE && (v6[1] & 0xC0) == 0x80)
      {
        return true;
      }

      // Unique-local (ULA): fc00::/7
      if ((v6[0] & 0xFE) == 0xFC)
      {
        return true;
      }

      // Unspecified ::
      if (address.Equals(System.Net.IPAddress.IPv6None))
      {
        return true;
      }

      // Multicast ff00::/8
      if (v6[0] == 0xFF)
      {
        return true;
      }
    }

    // Any address family other than IPv4 or IPv6 falls through and is allowed.
    return false;
  }

  private static bool IsBlockedIPv4(ReadOnlySpan<byte> bytes)
  {
    // 0.0.0.0/8
    if (bytes[0] == 0)
    {
      return true;
    }

    // 127.0.0.0/8 — loopback, also reached through an IPv4-mapped IPv6 address
    if (bytes[0] == 127)
    {
      return true;
    }

    // 10.0.0.0/8
    if (bytes[0] == 10)
    {
      return true;
    }

    // 172.16.0.0/12
    if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
    {
      return true;
    }

    // 192.168.0.0/16
    if (bytes[0] == 192 && bytes[1] == 168)
    {
      return true;
    }

    // 192.0.0.0/24
    if (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 0)
    {
      return true;
    }

    // 169.254.0.0/16 — link-local (cloud metadata endpoint)
    if (bytes[0] == 169 && bytes[1] == 254)
    {
      return true;
    }

    // 100.64.0.0/10 — CGNAT
    if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
    {
      return true;
    }

    // 198.18.0.0/15 — benchmarking
    if (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19))
    {
      return true;
    }

    // 224.0.0.0/4 — multicast
    if (bytes[0] >= 224)
    {
      return true;
    }

    return false;
  }

  /// <summary>
  /// Matches the ::ffff:0:0/96 prefix: ten zero bytes, then two 0xFF bytes, in a 16-byte address.
  /// </summary>
  private static bool IsIPv4MappedIPv6(ReadOnlySpan<byte> bytes)
  {
    return bytes.Length == 16
      && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0
      && bytes[4] == 0 && bytes[5] == 0 && bytes[6] == 0 && bytes[7] == 0
      && bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0xFF && bytes[11] == 0xFF;
  }
}

internal sealed class SsrfBlockedException : Exception
{
  public SsrfBlockedException(string message) : base(message) { }
}
