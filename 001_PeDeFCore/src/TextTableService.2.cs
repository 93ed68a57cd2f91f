using System.CodeDom.Compiler;
using System.Text;
using System.Text.RegularExpressions;

namespace PeDeF.Core;

/// <summary>
/// Textbereich → CSV für Excel: die Spalten stehen im Text getrennt von zwei Leerzeichen oder einem Tabulator
/// (Ausrichtung des Berichts), die Zeilen mit Zeilenumbruch — genau diese Trennung wird Spalte. Fließtextzeilen
/// ohne solche Trennung werden zu einspaltigen Zeilen.
/// </summary>
public static partial class TextTableService
{
    /// <summary>
    /// A single space stays inside a cell; two or more spaces or one tab start a new column.
    /// </summary>
    [GeneratedRegex(" {2,}|\\t")]
    private static partial Regex ColumnSplit();

    /// <summary>Anfangszeichen, mit denen Excel eine Zelle als Formel liest.</summary>
    private static readonly char[] FormulaStart = ['=', '+', '-', '@', '\t', '\r'];

    /// <summary>Der Text als CSV — leere Zeilen fallen weg, je Zelle wird gequotet wo es Semikolon, Komma, Zeilenumbruch oder Anführungszeichen braucht, und bestehende werden verdoppelt.</summary>
    public static string ToCsv(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var csv = new StringBuilder();

        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Leading spaces are kept until after the blank check and trimmed only before
            // splitting, so indentation never yields an empty first cell.
            string line = raw.TrimEnd();
            if (line.Trim().Length == 0) continue;

            string[] cells = ColumnSplit().Split(line.TrimStart());
            csv.AppendLine(string.Join(',', cells.Select(EscapeCsv)));
        }
        return csv.ToString();
    }

    private static string EscapeCsv(string cell)
    {
        // A cell starting with =, +, -, @, tab or carriage return gets a leading apostrophe; a
        // negative number like "-5" is exported as text "'-5".
        if (cell.Length > 0 && FormulaStart.Contains(cell[0]))
            cell = "'" + cell;   // Text, nicht Formel — das Blatt öffnet sich dann so wiedergegeben, wie es da steht

        cell = cell.Replace("\r", " ");   // ein einzelner Wagenrücklauf würde sonst als Zeilenende gelesen
        // Semicolons are quoted as well, so the file still reads correctly in locales where a
        // spreadsheet splits on semicolons.
        if (cell.Contains('"') || cell.Contains(',') || cell.Contains(';') || cell.Contains('\n'))
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        return cell;
    }
}
