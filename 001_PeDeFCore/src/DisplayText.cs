using System.Globalization;
using System.Text;

namespace PeDeF.Core;

/// <summary>
/// Text aus dem geöffneten Dokument (etwa Metadaten) wird vor der Anzeige in Titelzeile
/// oder Protokoll von Steuer-, Trenn- und Formatzeichen befreit und gekürzt.
/// </summary>
public static class DisplayText
{
    public static string Clean(string value, int maxLength = 256)
    {
        var sb = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (var rune in value.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.Control or UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format
                or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse)
                continue;
            sb.Append(rune);
            // Length counts UTF-16 units, so a trailing surrogate pair can leave the text one unit
            // past maxLength.
            if (sb.Length >= maxLength) break;
        }
        // Trimming after the cut can shorten the result further.
        return sb.ToString().Trim();
    }
}
