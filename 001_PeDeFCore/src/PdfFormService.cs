using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Formularfelder (AcroForm): Lesen, Füllen und Auswahl setzen. Beim
/// Füllen wird NeedAppearances gesetzt, damit Viewer die Darstellung
/// erzeugen, falls eine Feldart fehlt.
/// </summary>
public static class PdfFormService
{
    // Schachtelungstiefe der Felder: reicht weit hinaus, begrenzt aber
    // die Laufzeit einer zyklischen Kids-Kette auf wenige Schritte.
    private const int MaxFieldDepth = 64;

    // Feldflags (ISO 32000): Bits in Ff, 1-basiert.
    private const int FlagRadio = 1 << 15;      // Bit 16: Optionsfeld
    private const int FlagPushButton = 1 << 16; // Bit 17: Druckknopf
    private const int FlagCombo = 1 << 17;      // Bit 18: Kombinationsfeld

    /// <summary>Liest alle Blattfelder mit Typ, Wert und Optionen.</summary>
    public static IReadOnlyList<FormField> ReadFields(
        byte[] pdf, string? openPassword = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = Open(pdf, openPassword, PdfDocumentOpenMode.Import);
        var result = new List<FormField>();

        var form = TryGetAcroForm(document);
        if (form != null) CollectLeaves(form.Fields, result);
        return result;
    }

    /// <summary>
    /// Setzt Werte (Feldname → Wert) und (Feldname → angekreuzt). Gibt das
    /// gespeicherte PDF zurück. Unbekannte Feldnamen werden ignoriert.
    /// Das Setzen von NeedAppearances lässt Viewer die Darstellung erzeugen.
    /// </summary>
    public static byte[] FillFields(
        byte[] pdf,
        IReadOnlyDictionary<string, string> textValues,
        IReadOnlyDictionary<string, bool> checkValues,
        string? openPassword = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(textValues);
        ArgumentNullException.ThrowIfNull(checkValues);

        using var document = Open(pdf, openPassword, PdfDocumentOpenMode.Modify);
        var form = TryGetAcroForm(document)
            ?? throw new InvalidOperationException(
                Loc.T("Das Dokument enthält kein ausfüllbares Formular."));

        var leaves = new List<PdfAcroField>();
        CollectLeafFields(form.Fields, leaves);

        foreach (var leaf in leaves)
        {
            // A name shared by several leaves gives every one of them the same value.
            if (leaf is PdfTextField text && textValues.TryGetValue(leaf.Name, out var value))
            {
                // PDFsharp draws only a field that is its own widget; one shown by several
                // widgets gets its value and each widget's appearance as a choice field does.
                if (!text.HasKids)
                {
                    text.Text = value;
                }
                else
                {
                    text.Elements["/V"] = new PdfString(value, PdfStringEncoding.Unicode);
                    foreach (var widget in WidgetsOf(text))
                    {
                        DrawValueAppearance(document, widget, value);
                    }
                }
            }
            else if (leaf is PdfCheckBoxField check
                && checkValues.TryGetValue(leaf.Name, out var isChecked))
            {
                // Checking is refused when the box has no on-state name, but unchecking is always
                // allowed. The throw leaves the input bytes untouched, because nothing has been
                // saved yet.
                if (isChecked && string.IsNullOrEmpty(check.CheckedName))
                {
                    throw new InvalidOperationException(Loc.F(
                        $"Ankreuzfeld „{leaf.Name}“ hat keinen definierten Ankreuz-Zustand."));
                }
                check.Checked = isChecked;
                // PDFsharp switches one widget only; a box shown by several widgets switches each.
                if (check.HasKids)
                {
                    foreach (var widget in WidgetsOf(check))
                    {
                        widget.Elements.SetName("/AS", isChecked && OnState(widget) is { } on ? "/" + on : "/Off");
                    }
                }
            }
        }

        // Ohne erzeugte Darstellung zeigen Viewer ein leeres Feld.
        form.Elements.SetBoolean("/NeedAppearances", true);

        using var output = new MemoryStream();
        // The stream is left open and its contents are copied out as the result.
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>
    /// Sammelt die Blattfelder (Felder ohne Feld-Kinder; Sonderfall: das
    /// Optionsfeld Radio ist Blatt trotz Kindern). Die Schachtelungstiefe
    /// ist beschränkt (MaxFieldDepth) und ein bereits besuchter Knoten
    /// (Zyklus aus einem Kids-Eintrag auf sich selbst – vom Öffnen nicht
    /// verhindert) wird nicht erneut durchlaufen.
    /// </summary>
    private static void CollectLeaves(
        PdfAcroField.PdfAcroFieldCollection fields,
        List<FormField> into,
        HashSet<PdfAcroField>? seen = null,
        int depth = 0)
    {
        // Reference equality, and one set shared across the whole recursion, so a field reachable
        // from two parents is descended only once.
        seen ??= new HashSet<PdfAcroField>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < fields.Count; i++)
        {
            PdfAcroField field = fields[i];
            FormFieldKind kind = KindOf(field);
            // Knoten mit leerem Kids-Array sind Blätter, sonst fiele das
            // Feld aus Durchlauf und Füllung heraus.
            if (kind is not FormFieldKind.Radio && HasFieldKids(field))
            {
                if (CanDescend(field, seen, depth))
                {
                    CollectLeaves(field.Fields, into, seen, depth + 1);
                }
            }
            else
            {
                into.Add(kind switch
                {
                    FormFieldKind.Text when field is PdfTextField text
                        => new FormField(field.Name, kind, text.Text, false, null),
                    FormFieldKind.CheckBox when field is PdfCheckBoxField check
                        => new FormField(field.Name, kind, null, check.Checked, null),
                    FormFieldKind.Radio
                        => new FormField(field.Name, kind, ValueOf(field), false, RadioOptions(field)),
                    FormFieldKind.Combo or FormFieldKind.List
                        => new FormField(field.Name, kind, ValueOf(field), false, ChoiceOptions(field)),
                    _ => new FormField(field.Name, kind, null, false, null),
                });
            }
        }
    }

    /// <summary>
    /// Wert nach Vererbung: sucht den Schlüssel am Feld und entlang
    /// seiner Eltern (/Parent).
    /// </summary>
    private static PdfItem? Inherited(PdfDictionary field, string key)
    {
        PdfDictionary? current = field;
        // At most MaxFieldDepth hops, so a cyclic /Parent chain ends there. Returns null if no
        // ancestor has the key.
        for (int hop = 0;
            current != null && hop < MaxFieldDepth;
            hop++, current = Deref(current.Elements["/Parent"]))
        {
            if (current.Elements.ContainsKey(key))
            {
                return current.Elements[key];
            }
        }
        return null;
    }

    private static FormFieldKind KindOf(PdfDictionary field)
    {
        // A missing /FT gives an empty type and so Other. A missing /Ff counts as 0, so an
        // unflagged /Btn becomes a check box.
        string fieldType = (Inherited(field, "/FT") as PdfName)?.Value ?? "";
        int flags = Inherited(field, "/Ff") is PdfInteger f ? f.Value : 0;
        return fieldType switch
        {
            "/Tx" => FormFieldKind.Text,
            // Bits 16 und 17 teilen sich drei Fälle (Felder ohne Flags
            // begegnen in der Praxis): Bit 17 macht den Druckknopf –
            // sonst landete ein unbeschrifteter Druckknopf als
            // vermeintliches Ankreuzfeld, sein Widget ohne AP trüge
            // beim Füllen einen Ankreuz-Zustand.
            "/Btn" when (flags & FlagPushButton) != 0 => FormFieldKind.Other,
            "/Btn" => (flags & FlagRadio) != 0
                ? FormFieldKind.Radio : FormFieldKind.CheckBox,
            "/Ch" => (flags & FlagCombo) != 0
                ? FormFieldKind.Combo : FormFieldKind.List,
            "/Sig" => FormFieldKind.Signature,
            _ => FormFieldKind.Other,
        };
    }

    /// <summary>
    /// Reads /V only on the field itself, without inheritance. A name loses its leading slash, and
    /// any other value type, such as an array, gives null.
    /// </summary>
    private static string? ValueOf(PdfDictionary field) =>
        field.Elements["/V"] switch
        {
            PdfName n => n.Value.TrimStart('/'),
            PdfString s => s.Value,
            _ => null,
        };

    /// <summary>Die Widgets eines Feldes (Kids, sonst das Feld selbst).</summary>
    private static IEnumerable<PdfDictionary> WidgetsOf(PdfDictionary field)
    {
        var kids = field.Elements.GetArray("/Kids");
        if (kids != null)
        {
            foreach (var item in kids.Elements)
            {
                var widget = Deref(item);
                if (widget != null) yield return widget;
            }
        }
        else
        {
            yield return field;
        }
    }

    /// <summary>Name des Ein-Zustands der Normaldarstellung (erster Schlüssel außer „Off“).</summary>
    private static string? OnState(PdfDictionary widget)
    {
        var appearance = widget.Elements.GetDictionary("/AP");
        var normal = appearance != null ? Deref(appearance.Elements["/N"]) : null;
        // Takes the first key other than Off in the dictionary's key order. Returns null without
        // /AP, without /N, or when only Off exists.
        return normal?.Elements.Keys.Select(key => key.TrimStart('/'))
            .FirstOrDefault(key => key != "Off");
    }

    private static IReadOnlyList<string> RadioOptions(PdfDictionary field) =>
        WidgetsOf(field).Select(OnState).OfType<string>().Distinct().ToList();

    /// <summary>Einträge der Optionsliste (/Opt); bei Paaren der erste Wert.</summary>
    private static IReadOnlyList<string> ChoiceOptions(PdfDictionary field)
    {
        var result = new List<string>();
        var raw = Inherited(field, "/Opt");
        // Inherited returns the raw item, so an indirect /Opt array is resolved here.
        var options = raw is PdfReference reference ? reference.Value as PdfArray : raw as PdfArray;
        if (options == null) return result;
        foreach (var entry in options.Elements)
        {
            var pair = entry as PdfArray;
            // For a pair, the first element is taken. Entries that are not strings are skipped.
            var item = pair is { Elements.Count: > 0 } ? pair.Elements[0] : entry;
            if (item is PdfString s) result.Add(s.Value);
        }
        return result;
    }

    private static PdfDictionary? Deref(PdfItem? item) =>
        item is PdfReference reference
            ? reference.Value as PdfDictionary
            : item as PdfDictionary;

    /// <summary>Liest alle Formularfelder (Widgets) mit Name und Rahmen je Seite.</summary>
    public static IReadOnlyList<FormArea> ReadAreas(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = Open(pdf, null, PdfDocumentOpenMode.Import);
        var areas = new List<FormArea>();
        var form = TryGetAcroForm(document);
        if (form == null) return areas;

        // Maps each annotation's object number to its page index. Only indirect /Annots entries
        // are counted, and an annotation listed on several pages keeps the last page.
        var pageIndexByObject = new Dictionary<int, int>();
        for (int i = 0; i < document.PageCount; i++)
        {
            var annots = document.Pages[i].Elements.GetArray("/Annots");
            if (annots == null) continue;
            foreach (var item in annots.Elements)
            {
                if (item is PdfReference annotRef) pageIndexByObject[annotRef.ObjectNumber] = i;
            }
        }

        var fields = new List<PdfAcroField>();
        CollectFillable(form.Fields, fields);
        foreach (var field in fields)
        {
            var kind = KindOf(field);
            foreach (var widget in WidgetsOf(field))
            {
                // Widgets without an object reference, widgets that appear in no page's /Annots
                // and widgets without /Rect get no area.
                if (widget.Reference == null || !pageIndexByObject.TryGetValue(widget.Reference.ObjectNumber, out int pageIndex)
                    || !widget.Elements.ContainsKey("/Rect")) continue;
                var rect = widget.Elements.GetRectangle("/Rect");
                // /Rect may list its corners in either order, so min and max put them in order
                // first: [200 700 100 680] becomes 100, 680, 200, 700.
                var (x, y, width, height) = PageSpace.Of(document.Pages[pageIndex])
                    .ToNormalizedRect(Math.Min(rect.X1, rect.X2), Math.Min(rect.Y1, rect.Y2),
                        Math.Max(rect.X1, rect.X2), Math.Max(rect.Y1, rect.Y2));
                if (width <= 0 || height <= 0) continue;
                areas.Add(new FormArea(
                    field.Name, kind, pageIndex, x, y, width, height,
                    Option: kind == FormFieldKind.Radio ? OnState(widget) : null,
                    Signed: kind == FormFieldKind.Signature && field.Elements.ContainsKey("/V")));
            }
        }
        return areas;
    }

    private static void CollectFillable(
        PdfAcroField.PdfAcroFieldCollection fields,
        List<PdfAcroField> into,
        HashSet<PdfAcroField>? seen = null,
        int depth = 0)
    {
        seen ??= new HashSet<PdfAcroField>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < fields.Count; i++)
        {
            PdfAcroField field = fields[i];
            if (KindOf(field) is not FormFieldKind.Radio && HasFieldKids(field))
            {
                if (CanDescend(field, seen, depth))
                {
                    CollectFillable(field.Fields, into, seen, depth + 1);
                }
            }
            else
            {
                into.Add(field);
            }
        }
    }

    /// <summary>
    /// Setzt den Wert eines Auswahlfelds: Optionsfeld (Wert muss eine
    /// gültige Option sein) oder Kombinations-/Listenfeld (Freitext
    /// erlaubt). Gibt das gespeicherte PDF zurück.
    /// </summary>
    public static byte[] SetChoice(byte[] pdf, string fieldName, string value)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = Open(pdf, null, PdfDocumentOpenMode.Modify);
        var form = TryGetAcroForm(document)
            ?? throw new InvalidOperationException(
                Loc.T("Das Dokument enthält kein ausfüllbares Formular."));
        var fields = new List<PdfAcroField>();
        CollectFillable(form.Fields, fields);
        // Only the first field with this name is changed.
        var field = fields.FirstOrDefault(f => f.Name == fieldName)
            ?? throw new ArgumentException(
                Loc.F($"Feld „{fieldName}“ nicht gefunden."), nameof(fieldName));
        switch (KindOf(field))
        {
            case FormFieldKind.Radio:
                // The value must exactly match the on-state name of one of the widgets.
                if (!RadioOptions(field).Contains(value))
                {
                    throw new ArgumentException(Loc.F(
                        $"„{value}“ ist keine Option von „{fieldName}“."), nameof(value));
                }
                // Stored as a PDF name, and ValueOf strips the slash again when reading it back.
                field.Elements.SetName("/V", "/" + value);
                foreach (var widget in WidgetsOf(field))
                {
                    // Every widget whose on-state equals the value is switched on and every other
                    // one to Off, so widgets sharing one on-state name turn on together.
                    widget.Elements.SetName("/AS",
                        OnState(widget) == value ? "/" + value : "/Off");
                }
                break;
            case FormFieldKind.Combo or FormFieldKind.List:
                // Wert als Unicode-Zeichenkette; die Darstellung je Widget wird selbst gezeichnet.
                field.Elements["/V"] = new PdfString(value, PdfStringEncoding.Unicode);
                foreach (var widget in WidgetsOf(field))
                {
                    DrawValueAppearance(document, widget, value);
                }
                break;
            default:
                throw new InvalidOperationException(Loc.F(
                    $"Feld „{fieldName}“ ist kein Options- oder Auswahlfeld."));
        }
        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>
    /// Zeichnet den Feldwert als Normaldarstellung (/AP /N) des Widgets.
    /// </summary>
    private static void DrawValueAppearance(
        PdfDocument document, PdfDictionary widget, string value)
    {
        var rect = widget.Elements.GetRectangle("/Rect");
        // Abs, because the corners of /Rect may come in either order.
        double width = Math.Abs(rect.X2 - rect.X1);
        double height = Math.Abs(rect.Y2 - rect.Y1);
        // A widget of zero size keeps its previous appearance.
        if (width <= 0 || height <= 0) return;
        // Font size is 60 % of the widget height, held between 6 and 12: height 20 gives 12,
        // height 15 gives 9, height 8 gives 4.8 and so 6.
        double size = Math.Clamp(height * 0.6, 6, 12);
        var normal = AppearanceBuilder.Build(document, width, height, gfx =>
            gfx.DrawString(value, new XFont("LiberationSans", size),
                XBrushes.Black, new XRect(2, 0,
                    Math.Max(1, width - 4), height),
                new XStringFormat { Alignment = XStringAlignment.Near,
                    LineAlignment = XLineAlignment.Center }));
        var appearance = new PdfDictionary(document);
        appearance.Elements["/N"] = normal.Reference!;
        // Replaces the whole /AP dictionary, so only the new /N state remains.
        widget.Elements["/AP"] = appearance;
    }

    /// <summary>
    /// Blattsammlung für das Füllen: steigt in alle Felder ab, deren
    /// Kinder Felder sind.
    /// </summary>
    private static void CollectLeafFields(
        PdfAcroField.PdfAcroFieldCollection fields,
        List<PdfAcroField> into,
        HashSet<PdfAcroField>? seen = null,
        int depth = 0)
    {
        seen ??= new HashSet<PdfAcroField>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < fields.Count; i++)
        {
            PdfAcroField field = fields[i];
            // A radio group, like any field whose kids are only its widgets, stays one leaf here
            // too; FillFields matches it by neither text nor check box.
            if (HasFieldKids(field))
            {
                if (CanDescend(field, seen, depth))
                {
                    CollectLeafFields(field.Fields, into, seen, depth + 1);
                }
            }
            else
            {
                into.Add(field);
            }
        }
    }

    /// <summary>
    /// True, wenn unter den Kindern Felder (mit /T) sind. Kinder ohne Namen sind nur die Widgets
    /// des Feldes, etwa dasselbe Feld auf zwei Seiten; das Feld bleibt dann ein Blatt.
    /// </summary>
    private static bool HasFieldKids(PdfAcroField field) =>
        field.HasKids && Enumerable.Range(0, field.Fields.Count)
            .Any(i => field.Fields[i].Elements.ContainsKey("/T"));

    /// <summary>
    /// Geprüftes Absteigen: nur unter der Tiefengrenze (MaxFieldDepth)
    /// und nur, wenn der Knoten noch nicht besucht wurde (zyklische
    /// Feldstrukturen aus Kids-Einträgen auf sich selbst beendeten
    /// sonst den Prozess per Absturz – vom PDF-Format nicht verhindert).
    /// </summary>
    private static bool CanDescend(
        PdfAcroField field, HashSet<PdfAcroField> seen, int depth)
    {
        // The depth is checked before Add, so a node refused for depth is not marked as seen.
        return depth < MaxFieldDepth && seen.Add(field);
    }

    private static PdfAcroForm? TryGetAcroForm(PdfDocument document)
    {
        // Only a catalog with an /AcroForm entry counts as a form.
        if (!document.Internals.Catalog.Elements.ContainsKey("/AcroForm")) return null;
        return document.AcroForm;
    }

    private static PdfDocument Open(byte[] pdf, string? password, PdfDocumentOpenMode mode)
    {
        // Read-only stream: the caller's array is never written to. Saving goes to a separate
        // stream.
        var stream = new MemoryStream(pdf, writable: false);
        return password is null
            ? PdfReader.Open(stream, mode)
            : PdfReader.Open(stream, password, mode);
    }
}
