// Stand-in for the maker's Garvora.Device.Bridge library: HTTP and TLS to a bridge on the LAN,
// pinned to the SHA-256 fingerprint of the bridge's certificate.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvora.Core.Support;

namespace Garvora.Device.Bridge;

public static class LanHttp
{
    /// <summary>https when a fingerprint is pinned, http when it is null.</summary>
    public static string BaseUrl(string host, int port, string? fingerprint) =>
        $"{(fingerprint is null ? "http" : "https")}://{host}:{port}";

    /// <summary>An HttpClient that, for a pinned fingerprint, accepts only that certificate. Another
    /// one is reported to <paramref name="watch"/> and fails with a <see cref="LanCertChangedException"/>.</summary>
    public static HttpClient Client(string? fingerprint, TimeSpan? timeout = null, ICoreLog? log = null, LanCertWatch? watch = null)
    {
        var handler = new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(5) };
        if (fingerprint is not null)
        {
            var pinned = fingerprint.ToUpperInvariant();
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
            {
                var presented = cert is null ? "" : LanTls.Fingerprint(cert);
                if (presented == pinned) return true;
                log?.Warn("lan-tls", $"certificate {presented} is not the pinned {pinned}");
                watch?.Report(pinned, presented);
                throw new LanCertChangedException(pinned, presented);
            };
        }
        return new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
    }
}

/// <summary>The bridge presented another certificate than the pinned one.</summary>
public sealed class LanCertChangedException(string pinned, string presented)
    : Exception($"The bridge's certificate changed (expected {pinned}, got {presented}).")
{
    public string Presented { get; } = presented;
}

/// <summary>What a TLS handshake with a bridge showed.</summary>
public sealed record LanProbe(string Fingerprint);

public static class LanTls
{
    public static string Fingerprint(X509Certificate cert) =>
        Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>The certificate change somewhere in an exception's chain, if any.</summary>
    public static LanCertChangedException? CertChangeIn(Exception? ex)
    {
        for (; ex is not null; ex = ex.InnerException)
        {
            if (ex is LanCertChangedException changed) return changed;
        }
        return null;
    }

    /// <summary>A TLS handshake that reads the fingerprint the bridge presents; null when it can't be reached.</summary>
    public static async Task<LanProbe?> ProbeAsync(string host, int port)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token);
            string? seen = null;
            await using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
            {
                seen = cert is null ? null : Fingerprint(cert);
                return true;
            });
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, timeout.Token);
            return seen is null ? null : new LanProbe(seen);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
            return null;
        }
    }
}

/// <summary>Where clients report a changed certificate: (pinned, presented).</summary>
public sealed class LanCertWatch
{
    public event Action<string, string>? Changed;

    public void Report(string pinned, string presented) => Changed?.Invoke(pinned, presented);
}
