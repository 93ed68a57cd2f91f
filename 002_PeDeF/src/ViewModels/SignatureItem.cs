/*
 * Wraps one SignatureCheck for display, turning its fields into a title, a local signing time, a
 * verdict text, the certificate status and optional details.
 */
using System.Linq;
using PeDeF.Core;

namespace PeDeF.ViewModels;

/// <summary>Eine Signatur im Signaturen-Reiter.</summary>
public sealed class SignatureItem(SignatureCheck check)
{
    public SignatureCheck Check { get; } = check;

    public string Title => Loc.F($"Signiert von {Check.Signer}");

    /// <summary>
    /// The time is converted to local time and shown as day.month.year with 24-hour hours and
    /// minutes; without a timestamp a fixed text is shown.
    /// </summary>
    public string When => Check.SignedAt is { } at
        ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : Loc.T("Zeitpunkt unbekannt");

    /// <summary>Steuert die Farbe des Eintrags.</summary>
    public bool Valid => Check.Valid;

    public string Verdict
    {
        get
        {
            // The checks run in order of severity: a broken integrity outranks everything, then a
            // partial coverage; only a fully covered, unchanged document reaches the trust
            // decision.
            if (!Check.IntegrityOk)
                return Loc.T("✕ Ungültig: Das Dokument wurde nach dem Signieren verändert.");
            if (!Check.CoversWholeDocument)
                return Loc.T("⚠ Der signierte Teil ist unverändert, aber danach wurde etwas angehängt.");
            return Check.CertificateTrusted
                ? Loc.T("✓ Unverändert seit der Signatur, Unterzeichner bestätigt.")
                : Loc.T("⚠ Unverändert seit der Signatur – wer unterzeichnet hat, ist aber nicht bestätigt.");
        }
    }

    /// <summary>Zertifikatskette bzw. Grund des Fehlers.</summary>
    public string Certificate => Check.CertificateStatus;

    /// <summary>Grund und Ort der Unterschrift, falls sie genannt sind.</summary>
    public string Details => string.Join(" · ", new[] { Check.Reason, Check.Location }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Details joins the non-blank Reason and Location with " · ", e.g. both present gives "Reason
    /// · Location" and only one gives that one alone, so this is false when both are blank.
    /// </summary>
    public bool HasDetails => Details.Length > 0;
}
