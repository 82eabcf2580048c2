// Stands in for the public certificate authorities that sign the real servers' certificates: a local CA
// (ca.pem + ca.key in the data folder, made on first start) that issues a certificate for any host on demand.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValvoRo.Stubs;

public sealed class CertificateAuthority
{
    readonly X509Certificate2 root;
    readonly ConcurrentDictionary<string, X509Certificate2> issued = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The CA certificate, PEM; clients trust it through SSL_CERT_FILE.</summary>
    public string PemPath { get; }

    public CertificateAuthority(string directory)
    {
        PemPath = Path.Combine(directory, "ca.pem");
        var keyPath = Path.Combine(directory, "ca.key");
        if (File.Exists(PemPath) && File.Exists(keyPath))
        {
            root = X509Certificate2.CreateFromPemFile(PemPath, keyPath);
            return;
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ValvoRo Stubs Local CA, O=ValvoRo Stubs", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        root = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(PemPath, root.ExportCertificatePem());
    }

    /// <summary>A certificate (with its private key) for the host name or IP address, signed by this CA.</summary>
    public X509Certificate2 For(string host) => issued.GetOrAdd(host, Issue);

    /// <summary>
    /// Unlike a public certificate authority, this one signs for whatever host name or IP address
    /// it is asked for, with no check that the asker controls that host.
    /// </summary>
    X509Certificate2 Issue(string host)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(host);
        var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var address)) san.AddIpAddress(address); else san.AddDnsName(host);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        var now = DateTimeOffset.UtcNow;
        var notAfter = now.AddYears(1) < root.NotAfter ? now.AddYears(1) : new DateTimeOffset(root.NotAfter.ToUniversalTime());
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)(serial[0] & 0x7f | 0x01);
        using var certificate = request.Create(root, now.AddDays(-1), notAfter, serial);
        return certificate.CopyWithPrivateKey(key);
    }
}
