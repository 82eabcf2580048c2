/*
 * Frames the JSON messages of a control channel behind a four-byte big-endian length, with bodies
 * capped at MaxControl bytes in both directions. CertificateMatches pins a peer by the SHA-256 of
 * its public key and by its validity dates. TransportTls supplies client options and checks the
 * negotiated protocol. Handshake separately reads one varint-prefixed packet, validates its
 * fields, and returns the bytes it consumed along with the final field.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Text.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using Socket = System.Net.Sockets.Socket;
using Stream = System.IO.Stream;
using SocketType = System.Net.Sockets.SocketType;
using System.Threading.Channels;

namespace MimeRen.Services;
static class TransportProtocol {
    public const int MaxControl = 2048;

    public static bool CertificateMatches(
        X509Certificate? certificate,
        string pin)
    {
        // A pin is the 64-character hex form of a 32-byte SHA-256 digest, so any other length
        // fails before parsing.
        if (certificate == null || pin.Length != 64)
            return false;
        try {
            using var cert = new X509Certificate2(certificate);
            var now = DateTime.UtcNow;
            // Passes only inside the validity window and only when the SubjectPublicKeyInfo hash
            // equals the pin, compared in fixed time; a pin with non-hex characters ends in the
            // FormatException branch.
            return now >= cert.NotBefore.ToUniversalTime() &&
                now <= cert.NotAfter.ToUniversalTime() &&
                CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(
                        cert.PublicKey.ExportSubjectPublicKeyInfo()),
                    Convert.FromHexString(pin));
        } catch (CryptographicException) {
            return false;
        } catch (FormatException) {
            return false;
        }
    }

    public static async Task Write(
        Stream stream,
        object value,
        CancellationToken cancel)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value);
        // The size check runs before anything is written, so an oversized value leaves the stream
        // unframed rather than half-written.
        if (body.Length > MaxControl)
            throw new InvalidDataException();
        byte[] frame = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        await stream.WriteAsync(frame, cancel);
        await stream.WriteAsync(body, cancel);
        await stream.FlushAsync(cancel);
    }

    public static async Task<JsonDocument> Read(
        Stream stream,
        CancellationToken cancel)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, cancel);
        int size = BinaryPrimitives.ReadInt32BigEndian(header);
        // Two bytes is the smallest JSON object, "{}", so anything shorter or over MaxControl is
        // rejected before the body is read.
        if (size < 2 || size > MaxControl)
            throw new InvalidDataException();
        byte[] data = new byte[size];
        await stream.ReadExactlyAsync(data, cancel);
        // The caller owns and must dispose the returned document, which is why a non-object root
        // is disposed here before throwing.
        var document = JsonDocument.Parse(data, new() { MaxDepth = 8 });
        if (document.RootElement.ValueKind != JsonValueKind.Object) {
            document.Dispose();
            throw new InvalidDataException();
        }
        return document;
    }

    /// <summary>
    /// Reads base-128 groups, low bits first, with 0x80 marking continuation. For example, 0xAC
    /// 0x02 gives 0x2C | 2&lt;&lt;7 = 300. A fifth byte may carry only its low 4 bits.
    /// </summary>
    static async Task<int> VarInt(
        Stream stream,
        List<byte> raw,
        CancellationToken cancel)
    {
        int result = 0;
        byte[] one = new byte[1];
        for (int i = 0; i < 5; i++) {
            await stream.ReadExactlyAsync(one, cancel);
            raw.Add(one[0]);
            if (i == 4 && (one[0] & 0xF0) != 0)
                throw new InvalidDataException();
            result |= (one[0] & 0x7F) << i * 7;
            if ((one[0] & 0x80) == 0)
                return result;
        }
        throw new InvalidDataException();
    }

    public static async Task<(byte[] Raw, int Next)> Handshake(
        Stream stream,
        CancellationToken cancel)
    {
        // raw keeps the length prefix and body exactly as received, while the nested parses write
        // into discard.
        var raw = new List<byte>();
        int length = await VarInt(stream, raw, cancel);
        if (length < 6 || length > 4096)
            throw new InvalidDataException();
        byte[] data = new byte[length];
        await stream.ReadExactlyAsync(data, cancel);
        raw.AddRange(data);
        await using var frame = new MemoryStream(data);
        var discard = new List<byte>();
        if (await VarInt(frame, discard, cancel) != 0 ||
            await VarInt(frame, discard, cancel) < 0)
            throw new InvalidDataException();
        int hostLength = await VarInt(frame, discard, cancel);
        // The host must fit in 1..1024 bytes and leave room for two more bytes plus the final
        // varint. For example, a length of 16 with the position at 3 allows hostLength up to 10.
        if (hostLength < 1 ||
            hostLength > 1024 ||
            frame.Position + hostLength + 2 >= length)
            throw new InvalidDataException();
        frame.Position += hostLength + 2;
        int next = await VarInt(frame, discard, cancel);
        // The final varint must be 1 or 2 and must end exactly at the body's end, so trailing
        // bytes are rejected.
        if (next is not (1 or 2) || frame.Position != length)
            throw new InvalidDataException();
        return (raw.ToArray(), next);
    }
}
static class TransportTls {
    /// <summary>
    /// Limits the client to TLS 1.2 and 1.3 with renegotiation off, using host as the target name.
    /// </summary>
    internal static SslClientAuthenticationOptions Options(string host) =>
        new() {
            TargetHost = host,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                System.Security.Authentication.SslProtocols.Tls13,
            AllowRenegotiation = false
        };

    internal static bool Allowed(
        System.Security.Authentication.SslProtocols protocol) =>
        protocol is System.Security.Authentication.SslProtocols.Tls12 or
            System.Security.Authentication.SslProtocols.Tls13;
}
