using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PeDeF.Core.Licensing;

/// <summary>Inhalt eines Lizenzschlüssels.</summary>
public sealed record LicenseInfo(string Name, string Email, int Seats, DateTime IssuedUtc,
                                 DateTime? ExpiresUtc = null);

/// <summary>
/// Ausstellung und Prüfung von Seriennummern. Signiert wird mit P-256 (kompakt, kurz, jederzeit verifizierbar);
/// der <b>private</b> Schlüssel gehört in ein separates Ausstellungswerkzeug — er darf nie an Nutzer gelangen.
/// Zum Prüfen genügt der <b>öffentliche</b> Schlüssel; damit lassen sich nur Keys prüfen, keine erzeugen.
/// </summary>
public static class LicenseService
{
    // Base32 (RFC 4648, ohne Padding) — unzweideutig abtippbar (kein 0/O, 1/I).
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>Neues Schlüsselpaar: öffentlicher Schlüssel (Base64, für den Code) und privater Schlüssel (Base64, streng geheim).</summary>
    public static (string PublicKeyB64, string PrivateKeyB64) GenerateKeyPair()
    {
        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        string publicB64 = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        string privateB64 = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        return (publicB64, privateB64);
    }

    /// <summary>Stellt einen signierten Lizenzschlüssel aus — nur das Ausstellungswerkzeug mit dem privaten Schlüssel kann das.</summary>
    public static string CreateLicense(LicenseInfo info, string privateKeyB64)
    {
        ArgumentNullException.ThrowIfNull(info);

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(info, JsonOptions);
        // The payload length must fit the two length bytes in front of it, so at most 65535 bytes.
        if (payload.Length > 0xFFFF) throw new InvalidOperationException(Loc.T("Lizenzdaten zu groß."));

        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A malformed or non-P-256 private key makes this import throw; the exception goes to the
        // caller.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyB64), out _);

        // SignData produces the fixed-size IEEE P1363 form, 64 bytes for P-256, which Validate
        // reads back as everything after the payload.
        byte[] signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256);

        // Envelope: [längeHigh, längeLow] + Nutzdaten + Signatur → Base32, zu 6-Zeichen-Gruppen.
        byte[] envelope = new byte[2 + payload.Length + signature.Length];
        envelope[0] = (byte)(payload.Length >> 8);
        envelope[1] = (byte)(payload.Length & 0xFF);
        Array.Copy(payload, 0, envelope, 2, payload.Length);
        Array.Copy(signature, 0, envelope, 2 + payload.Length, signature.Length);

        return Group(Base32Encode(envelope));
    }

    /// <summary>Prüft einen Lizenzschlüssel (auch mit Bindestrichen/Kleinschreibung). Liefert gültige <see cref="LicenseInfo"/> oder <c>null</c>.</summary>
    public static LicenseInfo? Validate(string licenseKey, string publicKeyB64)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return null;

        try
        {
            // Dashes and any other characters outside the alphabet are skipped while decoding, and
            // lower case is accepted.
            byte[] envelope = Base32Decode(licenseKey);
            if (envelope.Length < 2) return null;

            int payloadLen = (envelope[0] << 8) | envelope[1];
            // The stated length must be positive and fit inside the envelope; whatever follows it
            // is taken as the signature.
            if (payloadLen <= 0 || 2 + payloadLen > envelope.Length) return null;

            byte[] payload = new byte[payloadLen];
            Array.Copy(envelope, 2, payload, 0, payloadLen);
            byte[] signature = new byte[envelope.Length - 2 - payloadLen];
            Array.Copy(envelope, 2 + payloadLen, signature, 0, signature.Length);

            using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);

            // Only the exact signed bytes are deserialized, so fields cannot be changed without
            // breaking the signature.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                return null;

            LicenseInfo? info = JsonSerializer.Deserialize<LicenseInfo>(payload, JsonOptions);
            if (info is null) return null;

            // A key without an expiry date never expires; an expired key yields null like an
            // invalid one.
            if (info.ExpiresUtc is { } expires && expires < DateTime.UtcNow) return null;

            return info;
        }
        catch { return null; }
    }

    // --- Base32 mit 6-Zeichen-Gruppierung ---

    private static string Base32Encode(byte[] data)
    {
        // Five bits per character, rounded up: 3 bytes (24 bits) give 5 characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);

        int buffer = 0, bitsLeft = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;

            while (bitsLeft >= 5)
            {
                bitsLeft -= 5;
                sb.Append(Base32Alphabet[(buffer >> bitsLeft) & 0x1F]);
            }
        }
        // Remaining bits are padded with zeros on the right to fill one last character; no '='
        // padding is written.
        if (bitsLeft > 0)
            sb.Append(Base32Alphabet[(buffer << (5 - bitsLeft)) & 0x1F]);

        return sb.ToString();
    }

    private static byte[] Base32Decode(string s)
    {
        int buffer = 0, bitsLeft = 0;
        var result = new List<byte>((s.Length * 5) / 8 + 1);

        foreach (char c in s)
        {
            int val = Base32Alphabet.IndexOf(char.ToUpperInvariant(c));
            if (val < 0) continue;

            buffer = (buffer << 5) | val;
            bitsLeft += 5;

            // Only full bytes are emitted; the leftover padding bits of the last character are
            // dropped, restoring the original byte count.
            if (bitsLeft >= 8)
            {
                bitsLeft -= 8;
                result.Add((byte)((buffer >> bitsLeft) & 0xFF));
            }
        }
        return result.ToArray();
    }

    private static string Group(string raw)
    {
        var sb = new StringBuilder(raw.Length + raw.Length / 6);
        for (int i = 0; i < raw.Length; i++)
        {
            // A dash goes before every sixth character, so 14 characters become
            // "ABCDEF-GHIJKL-MN".
            if (i > 0 && i % 6 == 0) sb.Append('-');
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }
}
