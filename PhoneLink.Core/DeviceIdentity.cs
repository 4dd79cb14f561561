using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>A device's self-signed certificate; its SHA-256 fingerprint is the device id.</summary>
public sealed class DeviceIdentity
{
    private DeviceIdentity(string name, X509Certificate2 cert)
    {
        Name = name;
        Certificate = cert;
        Fingerprint = FingerprintOf(cert);
    }

    public string Name { get; }
    /// <summary>Lower-case hex SHA-256 of the certificate.</summary>
    public string Fingerprint { get; }
    public X509Certificate2 Certificate { get; }

    /// <summary>Loads the PFX at <paramref name="pfxPath"/>, creating it on first use.</summary>
    public static DeviceIdentity LoadOrCreate(string pfxPath, string name)
    {
        if (File.Exists(pfxPath))
            return new DeviceIdentity(name, X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null));
        var pfx = CreatePfx(name);
        var dir = Path.GetDirectoryName(Path.GetFullPath(pfxPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(pfxPath, pfx);
        return new DeviceIdentity(name, X509CertificateLoader.LoadPkcs12(pfx, null));
    }

    /// <summary>An identity that lives only in memory.</summary>
    public static DeviceIdentity CreateEphemeral(string name) =>
        // Reimported from PFX: SslStream cannot serve a certificate whose key is ephemeral on every platform.
        new(name, X509CertificateLoader.LoadPkcs12(CreatePfx(name), null));

    internal static string FingerprintOf(X509Certificate2 cert) => Convert.ToHexStringLower(SHA256.HashData(cert.RawData));

    private static byte[] CreatePfx(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var cn = new X500DistinguishedNameBuilder();
        cn.AddCommonName(string.IsNullOrWhiteSpace(name) ? "PhoneLink device" : name);
        var req = new CertificateRequest(cn.Build(), key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        using var cert = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
        return cert.Export(X509ContentType.Pfx);
    }
}
