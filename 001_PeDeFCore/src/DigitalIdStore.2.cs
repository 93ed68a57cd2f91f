using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PeDeF.Core;

/// <summary>
///     署名に使うデジタルIDを、利用者のフォルダに保存して列挙・読込・削除する。
///     秘密鍵を含む PKCS#12 のバイト列はファイルを読むときにだけ取り出し、ここに長く保持しない。
/// </summary>
public sealed class DigitalIdStore
{
    private readonly string _directory;

    public DigitalIdStore(string directory)
    {
        _directory = directory;
    }

    /// <summary>利用者のアプリケーションデータの下にある既定のフォルダを使う。</summary>
    public static DigitalIdStore Default()
    {
        return new DigitalIdStore(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeDeF", "certificates"));
    }

    public IReadOnlyList<DigitalId> List()
    {
        if (!Directory.Exists(_directory)) return [];
        var result = new List<DigitalId>();
        foreach (var json in Directory.GetFiles(_directory, "*.json"))
        {
            try
            {
                var id = JsonSerializer.Deserialize<DigitalId>(File.ReadAllText(json));
                // Entries whose .pfx is gone are skipped rather than shown as unusable IDs.
                if (id is not null && File.Exists(id.Path)) result.Add(id);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // 壊れたメタデータは一覧から外す。手で消せるよう例外にはしない。
            }
        }
        return result.OrderBy(static i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public DigitalId Import(byte[] pfx, string password)
    {
        ArgumentNullException.ThrowIfNull(pfx);
        // The loaded certificate only supplies metadata and the key check; the original bytes are
        // what gets stored.
        using var certificate = Load(pfx, password);
        if (!certificate.HasPrivateKey)
            throw new InvalidOperationException(Loc.T("Die Datei enthält keinen privaten Schlüssel – zum Signieren ungeeignet."));
        return Store(pfx, certificate);
    }

    public DigitalId CreateSelfSigned(DigitalIdRequest request, string password)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException(Loc.T("Bitte einen Namen angeben."), nameof(request));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException(Loc.T("Bitte ein Passwort für die digitale ID vergeben."), nameof(password));

        var distinguishedName = new X500DistinguishedNameBuilder();
        distinguishedName.AddCommonName(request.Name.Trim());
        if (!string.IsNullOrWhiteSpace(request.Organization)) distinguishedName.AddOrganizationName(request.Organization.Trim());
        if (!string.IsNullOrWhiteSpace(request.Email)) distinguishedName.AddEmailAddress(request.Email.Trim());
        var country = request.Country?.Trim();
        // Only two-letter values are added, because the country attribute holds a two-letter code;
        // anything else is dropped silently.
        if (country is { Length: 2 }) distinguishedName.AddCountryOrRegion(country.ToUpperInvariant());

        using var key = RSA.Create(3072);
        var csr = new CertificateRequest(distinguishedName.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        csr.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, critical: true));
        // Marks the ID as an end-entity key so it cannot act as an issuing authority.
        csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));

        var now = DateTimeOffset.UtcNow;
        // Backdating five minutes tolerates small clock differences; ValidYears is clamped, so 0
        // gives one year and 100 gives thirty.
        using var certificate = csr.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(Math.Clamp(request.ValidYears, 1, 30)));
        var pfx = certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
        return Store(pfx, certificate);
    }

    /// <summary>署名処理に渡すファイルのバイト列。使い終わったら呼び手が参照を手放す。</summary>
    public byte[] Read(DigitalId id) => File.ReadAllBytes(Owned(id.Path));

    /// <summary>このストアの中身でなければ、壊れたメタデータや書き換えられた記録が別の場所を消しかねない。</summary>
    private string Owned(string path)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a sibling folder such as "certificates2" from passing the
        // prefix test; ordinal comparison keeps the check culture-independent.
        if (!full.StartsWith(Path.GetFullPath(_directory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException(Loc.T("Diese Datei gehört nicht zu den gespeicherten digitalen IDs."));
        return full;
    }

    public void Delete(DigitalId id)
    {
        var path = Owned(id.Path);
        File.Delete(path);
        // The metadata shares the .pfx file name, so swapping the extension finds it; File.Delete
        // does not throw when it is already gone.
        File.Delete(Path.ChangeExtension(path, ".json"));
    }

    private DigitalId Store(byte[] pfx, X509Certificate2 certificate)
    {
        // On Unix the folder is created owner-only so other accounts cannot list or read stored
        // IDs.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_directory);
        else Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        var file = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".pfx");
        var id = new DigitalId(
            file,
            string.IsNullOrWhiteSpace(name) ? certificate.Subject : name,
            certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            certificate.NotBefore.ToUniversalTime(),
            certificate.NotAfter.ToUniversalTime(),
            certificate.Thumbprint,
            certificate.Subject == certificate.Issuer);

        // The .pfx is written before its .json, so List never sees metadata whose file does not
        // exist yet.
        File.WriteAllBytes(file, pfx);
        File.WriteAllText(Path.ChangeExtension(file, ".json"), JsonSerializer.Serialize(id));
        // Permissions are narrowed only after writing, so the key file briefly has the default
        // mode.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return id;
    }

    private static X509Certificate2 Load(byte[] pfx, string password)
    {
        try
        {
            // On Windows the ephemeral flag keeps the loaded key out of the persistent key store.
            var flags = OperatingSystem.IsWindows()
                ? X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet
                : X509KeyStorageFlags.Exportable;
            return X509CertificateLoader.LoadPkcs12(pfx, password, flags);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(Loc.T("Zertifikat konnte nicht geladen werden – Datei oder Passwort prüfen."), ex);
        }
    }
}
