/*
 * Parses page specifications into sorted, distinct zero-based indices and formats index lists back
 * into text. Parse first checks for the keywords all, odd and even (English or German); anything
 * else is split into comma- or semicolon-separated numbers and ranges, which may be open-ended or
 * reversed and are clamped to the document. A spec that selects no page, or contains an invalid
 * number, throws FormatException. Format merges consecutive indices into one-based runs.
 */
namespace PeDeF.Core;

/// <summary>Parses human page specifications ("1-3; 5, 8" / "odd" / "even") and turns
/// result lists back into a readable form.</summary>
public static class PageRange
{
    /// <returns>Zero-based page indices in ascending order, without duplicates.</returns>
    public static IReadOnlyList<int> Parse(string? text, int pageCount)
    {
        // Null, blank and whitespace-only input become "" and select every page.
        var normalized = (text ?? string.Empty).Trim().ToLowerInvariant();
        var all = Enumerable.Range(0, pageCount);
        switch (normalized)
        {
            case "alle" or "all" or "":
                return all.ToList();
            case "odd" or "ungerade":
                // "odd" means odd one-based page numbers, so with pageCount 5 the result is
                // indices 0, 2, 4.
                return all.Where(i => i % 2 == 0).ToList();
            case "even" or "gerade":
                return all.Where(i => i % 2 == 1).ToList();
        }

        // The sorted set keeps the result ascending and merges overlaps, so "1-3, 2" yields 0, 1,
        // 2.
        var indices = new SortedSet<int>();
        foreach (var chunk in normalized.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var dash = chunk.IndexOf('-');
            int from, to;
            if (dash < 0)
            {
                from = to = Number(chunk);
            }
            else
            {
                var fromPart = chunk[..dash].Trim();
                var toPart = chunk[(dash + 1)..].Trim();
                // Open ends default to the first or last page: "-3" means 1 to 3, and "4-" means 4
                // to pageCount.
                from = fromPart.Length == 0 ? 1 : Number(fromPart);
                to = toPart.Length == 0 ? pageCount : Number(toPart);
            }

            // A reversed range such as "5-2" is treated as 2 to 5.
            if (from > to)
            {
                (from, to) = (to, from);
            }

            // Clamped to 1..pageCount: "8-12" with 10 pages adds indices 7 to 9, and a chunk lying
            // wholly outside the document adds nothing.
            for (var page = Math.Max(1, from); page <= Math.Min(pageCount, to); page++)
            {
                indices.Add(page - 1);
            }
        }

        if (indices.Count == 0)
        {
            throw new FormatException(Loc.F($"„{text ?? ""}“ trifft keine der {pageCount} Seiten."));
        }

        return indices.ToList();
    }

    /// <summary>Formats zero-based indices as "1-3, 5" for the UI.</summary>
    public static string Format(IEnumerable<int> pageIndices)
    {
        var parts = new List<string>();
        int? start = null, previous = null;

        void Flush()
        {
            if (start is null || previous is null)
            {
                return;
            }

            var from = start.Value + 1;
            var to = previous.Value + 1;
            parts.Add(from == to ? $"{from}" : $"{from}-{to}");
        }

        // Input is sorted and deduplicated first, so [4, 0, 1, 2, 1] formats as "1-3, 5".
        foreach (var index in pageIndices.Distinct().Order())
        {
            if (previous is not null && index == previous + 1)
            {
                previous = index;
                continue;
            }

            Flush();
            start = previous = index;
        }

        Flush();
        return string.Join(", ", parts);
    }

    private static int Number(string text)
    {
        // Zero and non-numeric text are rejected; a minus sign never reaches this point because
        // the caller splits on it.
        if (!int.TryParse(text, out var number) || number < 1)
        {
            throw new FormatException(Loc.F($"„{text}“ ist keine gültige Seitenangabe (Beispiel: 1-3, 5)."));
        }

        return number;
    }
}
