/*
 * Keeps digital IDs as file pairs in one directory: a PFX holding the certificate and private key
 * under a random name, and a JSON file with the same base name holding the serialized DigitalId
 * record. Import and CreateSelfSigned both end in Store, which writes both files. List reads the
 * JSON files back. Read and Delete take a DigitalId whose Path comes from the caller and pass it
 * through Owned first. Nothing is cached, so every call goes to the file system.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PeDeF.Core;

/// <summary>
/// Die in PeDeF gespeicherten digitalen IDs – Zertifikat einschließlich privater Schlüssel
/// (PKCS12), geschützt durch ein Passwort. Die Pfadprüfung in <see cref="Owned"/> ist
/// sicherheitsrelevant: Lesen und Löschen dürfen nur die eigenen Dateien betreffen.
/// </summary>
public sealed class DigitalIdStore
{
    private readonly string _directory;

    public DigitalIdStore(string directory) => _directory = directory;

    /// <summary>Der Standard-Ablageort unter dem Benutzerprofil – ohne besondere Rechte beschreibbar.</summary>
    public static DigitalIdStore Default() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF", "certificates"));

    /// <summary>Alle digitalen IDs – ungültige Einträge und ohnehin fehlende Dateien werden ausgelassen.</summary>
    public IReadOnlyList<DigitalId> List()
    {
        if (!Directory.Exists(_directory)) return Array.Empty<DigitalId>();
        var ids = new List<DigitalId>();
        foreach (var meta in Directory.GetFiles(_directory, "*.json"))
            try
            {
                var id = JsonSerializer.Deserialize<DigitalId>(File.ReadAllText(meta));
                // Entries whose PFX no longer exists are skipped, but their JSON file stays on
                // disk.
                if (id is not null && File.Exists(id.Path)) ids.Add(id);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        // Sorted by display name, ignoring case under the current culture.
        return ids.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Importiert eine vorhandene digitale ID (PFX) – mitgebrachte Schlüssel sind nur als ID nutzbar, wenn sie einen privaten Schlüssel enthalten.</summary>
    public DigitalId Import(byte[] pfx, string password)
    {
        ArgumentNullException.ThrowIfNull(pfx);
        // A wrong password surfaces here as InvalidOperationException. Store keeps the caller's
        // original bytes rather than a re-export, so the stored file keeps its own password.
        using var certificate = Load(pfx, password);
        if (!certificate.HasPrivateKey)
            throw new InvalidOperationException(Loc.T("Die Datei enthält keinen privaten Schlüssel – zum Signieren ungeeignet."));
        return Store(pfx, certificate);
    }

    /// <summary>
    /// Erzeugt eine selbst signierte digitale ID – ausreichend, um einem Empfänger wenigstens
    /// die Unverändertheit des Dokuments und Ihre (selbst behauptete) Identität nachzuweisen.
    /// </summary>
    public DigitalId CreateSelfSigned(DigitalIdRequest request, string password)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException(Loc.T("Bitte einen Namen angeben."), nameof(request));
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException(Loc.T("Bitte ein Passwort für die digitale ID vergeben."), nameof(password));

        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(request.Name.Trim());
        if (!string.IsNullOrWhiteSpace(request.Organization)) subject.AddOrganizationName(request.Organization.Trim());
        if (!string.IsNullOrWhiteSpace(request.Email)) subject.AddEmailAddress(request.Email.Trim());
        // The country is added only if it is exactly two characters after trimming: " de " becomes
        // "DE", while "Deu" is dropped without an error.
        if (request.Country?.Trim() is { Length: 2 } country) subject.AddCountryOrRegion(country.ToUpperInvariant());

        using var key = System.Security.Cryptography.RSA.Create(3072);
        var certificateRequest = new CertificateRequest(
            subject.Build(), key, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);

        // Key usage is limited to signing, and the non-CA basic constraint means the certificate
        // cannot issue other certificates.
        certificateRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, critical: true));
        certificateRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false, hasPathLengthConstraint: false, 0, critical: true));

        var now = DateTimeOffset.UtcNow;
        // Validity starts five minutes in the past, and the years are clamped to 1..30: ValidYears
        // 0 gives one year, 50 gives thirty.
        using var certificate = certificateRequest.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(Math.Clamp(request.ValidYears, 1, 30)));
        // The private key is kept only inside this password-encrypted export, because the RSA
        // object is disposed when the method returns.
        var pfx = certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
        return Store(pfx, certificate);
    }

    public byte[] Read(DigitalId id) => File.ReadAllBytes(Owned(id.Path));

    public void Delete(DigitalId id)
    {
        var path = Owned(id.Path);
        File.Delete(path);
        // The metadata path is derived from the PFX path by swapping the extension, mirroring how
        // Store names the pair.
        File.Delete(Path.ChangeExtension(path, ".json"));
    }

    private DigitalId Store(byte[] pfx, X509Certificate2 certificate)
    {
        // On Unix the directory is created readable, writable and searchable by the owner only.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_directory);
        else Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        // A random 32-hex-digit name keeps certificate contents out of the file name and avoids
        // collisions.
        var path = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".pfx");
        var id = new DigitalId(
            path,
            string.IsNullOrWhiteSpace(name) ? certificate.Subject : name,
            certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            certificate.NotBefore.ToUniversalTime(), certificate.NotAfter.ToUniversalTime(),
            certificate.Thumbprint, SelfSigned: certificate.Subject == certificate.Issuer);

        File.WriteAllBytes(path, pfx);
        File.WriteAllText(Path.ChangeExtension(path, ".json"), JsonSerializer.Serialize(id));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return id;
    }

    /// <summary>
    /// Sicherheitsgrenze: nur Dateien innerhalb des Zertifikats-Ordners dürfen gelesen
    /// oder gelöscht werden – sonst ließen sich <em>beliebige</em> Dateien löschen.
    /// </summary>
    private string Owned(string path)
    {
        var full = Path.GetFullPath(path);
        // GetFullPath resolves "..", so "certificates/../x.pfx" is rejected. The appended
        // separator stops a sibling such as "certificates2/x.pfx" from passing the prefix test.
        // The comparison is ordinal and case-sensitive.
        if (!full.StartsWith(Path.GetFullPath(_directory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException(Loc.T("Diese Datei gehört nicht zu den gespeicherten digitalen IDs."));
        return full;
    }

    private static X509Certificate2 Load(byte[] pfx, string? password)
    {
        try
        {
            // Exportable lets the loaded private key be exported again.
            var keyStorage = X509KeyStorageFlags.Exportable;
            // On Windows, EphemeralKeySet keeps the key in memory instead of persisting it to the
            // system key store.
            if (OperatingSystem.IsWindows()) keyStorage |= X509KeyStorageFlags.EphemeralKeySet;

            return X509CertificateLoader.LoadPkcs12(pfx, password, keyStorage);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // The cryptographic error stays available as the inner exception behind the localized
            // message.
            throw new InvalidOperationException(Loc.T("Zertifikat konnte nicht geladen werden – Datei oder Passwort prüfen."), ex);
        }
    }
}
