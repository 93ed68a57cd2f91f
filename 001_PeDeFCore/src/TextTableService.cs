using System.Text.RegularExpressions;

namespace PeDeF.Core;

/// <summary>
/// <b>Text aus dem Inhalt → CSV.</b>
///
/// Zerlegt jede nicht leere Zeile an Lücken aus mindestens zwei Leerzeichen oder
/// einem Tabulator in Spalten.
/// </summary>
public static partial class TextTableService
{
    /// <summary>
    /// Single spaces stay inside a cell: "New York" is one cell, "Name  Price" is two.
    /// </summary>
    [GeneratedRegex(@" {2,}|\t")]
    private static partial Regex ColumnSplit();

    /// <summary>
    /// Wandelt Text mit spaltenweise ausgerichteten Zeilen in CSV um; leere
    /// Zeilen werden übersprungen, die Zellen CSV-sicher maskiert.
    /// </summary>
    public static string ToCsv(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var sb = new System.Text.StringBuilder();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var row = line.TrimEnd();
            if (row.Trim().Length == 0) continue;
            // TrimStart keeps leading indentation from producing an empty first cell.
            var cells = ColumnSplit().Split(row.TrimStart());
            sb.AppendLine(string.Join(',', cells.Select(EscapeCsv)));
        }
        return sb.ToString();
    }

    // Zellen, die mit diesen Zeichen beginnen, interpretiert Excel/Calc/Numbers
    // als Formel — eine Tabelle aus dem Inhalt darf dort keine lostreten.
    private static readonly char[] FormulaStart = ['=', '+', '-', '@', '\t', '\r'];

    private static string EscapeCsv(string cell)
    {
        // The apostrophe goes in front of any such cell, including negative numbers: "-5" becomes
        // "'-5".
        if (cell.Length > 0 && FormulaStart.Contains(cell[0]))
            cell = "'" + cell;
        cell = cell.Replace("\r", " "); // Zeilenumbruch öffnet sonst die nächste Zeile
        // Semicolons are quoted too, for spreadsheets that use ';' as their separator.
        if (cell.Contains('"') || cell.Contains(',') || cell.Contains(';') || cell.Contains('\n'))
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        return cell;
    }
}
