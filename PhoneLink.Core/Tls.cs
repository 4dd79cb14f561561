using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>
/// TLS with certificates on both sides. TLS itself accepts any certificate: trust is decided by
/// fingerprint (pins) above this layer.
/// </summary>
public static class Tls
{
    private static bool AcceptAny(object s, X509Certificate? c, X509Chain? ch, SslPolicyErrors e) => true;

    /// <summary>Tablet side.</summary>
    public static async Task<LinkConnection> ConnectAsync(string host, int port, DeviceIdentity identity, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                RemoteCertificateValidationCallback = AcceptAny,
                // The selection callback hands over our certificate even when the server's
                // acceptable-issuer list does not name its self-signed issuer.
                LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
                ClientCertificates = new X509CertificateCollection { identity.Certificate },
            }, ct).ConfigureAwait(false);
            return Wrap(ssl);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>PC side: the tablet must present a certificate.</summary>
    internal static async Task<LinkConnection> AcceptAsync(Stream stream, DeviceIdentity identity, CancellationToken ct)
    {
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = identity.Certificate,
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = AcceptAny,
            }, ct).ConfigureAwait(false);
            return Wrap(ssl);
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static LinkConnection Wrap(SslStream ssl)
    {
        if (ssl.RemoteCertificate is not { } rc)
        {
            ssl.Dispose();
            throw new IOException("Peer sent no certificate");
        }
        using var cert = new X509Certificate2(rc);
        return new LinkConnection(ssl, DeviceIdentity.FingerprintOf(cert));
    }
}
