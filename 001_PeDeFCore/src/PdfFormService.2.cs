using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Liest und füllt AcroForm-Felder.
/// </summary>
public static class PdfFormService
{
	/// <summary>
	/// Füllt das Formular: setzt Text- und Ankreuzwerte und gibt das Ergebnis zurück. NeedAppearances
	/// wird gesetzt, damit Betrachter die Darstellung der Werte selbst erzeugen.
	/// </summary>
	public static byte[] FillFields(byte[] pdf, IReadOnlyDictionary<string, string> textValues, IReadOnlyDictionary<string, bool> checkValues, string? openPassword = null)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		ArgumentNullException.ThrowIfNull(textValues);
		ArgumentNullException.ThrowIfNull(checkValues);

		using var document = Open(pdf, openPassword, PdfDocumentOpenMode.Modify);
		var acroForm = TryGetAcroForm(document) ?? throw new InvalidOperationException(Loc.T("Das Dokument enthält kein ausfüllbares Formular."));

		var fields = new List<PdfAcroField>();
		CollectLeafFields(acroForm.Fields, fields);

		foreach (var field in fields)
		{
			switch (field)
			{
				case PdfTextField text when textValues.TryGetValue(field.Name, out var value):
					text.Text = value;
					break;

				case PdfCheckBoxField box when checkValues.TryGetValue(field.Name, out var shouldBeChecked):
					// Checking a box that has no named on state would leave nothing to show, so
					// this fails instead of writing an unusable value.
					if (shouldBeChecked && string.IsNullOrEmpty(box.CheckedName))
						throw new InvalidOperationException(Loc.F($"Ankreuzfeld „{field.Name}“ hat keinen definierten Ankreuz-Zustand."));
					box.Checked = shouldBeChecked;
					break;
			}
		}

		// Viewers then rebuild the appearance of the changed text and checkbox values, since none
		// is drawn here.
		acroForm.Elements.SetBoolean(PdfAcroForm.Keys.NeedAppearances, true);

		using var result = new MemoryStream();
		document.Save(result, false);
		return result.ToArray();
	}

	/// <summary>
	/// Field flag bits from /Ff: bit 16 marks a radio group, bit 17 a push button, bit 18 a combo
	/// box (counting from one), hence shifts of 15, 16 and 17.
	/// </summary>
	private const int FlagRadio = 1 << 15, FlagPushButton = 1 << 16, FlagCombo = 1 << 17;

	/// <summary>
	/// AcroForm-Felder lesen — die Oberfläche fürs Ausfüllen muss wissen, was das Formular erwartet.
	/// </summary>
	public static IReadOnlyList<FormField> ReadFields(byte[] pdf, string? openPassword = null)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		using var document = Open(pdf, openPassword, PdfDocumentOpenMode.ReadOnly);

		var result = new List<FormField>();
		if (TryGetAcroForm(document) is { } acroForm) CollectLeaves(acroForm.Fields, result);
		return result;
	}

	/// <summary>
	/// Sammelt die Blatt-Felder. Optionsfeld-Gruppen bleiben als ein Feld stehen, ihre Kinder sind die Widgets der Optionen.
	/// </summary>
	private static void CollectLeaves(PdfAcroField.PdfAcroFieldCollection fields, List<FormField> into)
	{
		for (var i = 0; i < fields.Count; i++)
		{
			var field = fields[i];
			var kind = KindOf(field);

			// Radio groups stay whole because their kids are the option widgets, not separate
			// fields; every other parent with kids is replaced by its leaves.
			if (kind != FormFieldKind.Radio && field.HasKids && field.Fields.Count > 0)
			{
				CollectLeaves(field.Fields, into);
				continue;
			}

			into.Add(kind switch
			{
				FormFieldKind.Text => new FormField(field.Name, kind, field is PdfTextField text ? text.Text : null, IsChecked: false),
				FormFieldKind.CheckBox => new FormField(field.Name, kind, IsChecked: field is PdfCheckBoxField box && box.Checked),
				FormFieldKind.Radio => new FormField(field.Name, kind, Value: ValueOf(field), IsChecked: false, Options: RadioOptions(field)),
				FormFieldKind.Combo or FormFieldKind.List => new FormField(field.Name, kind, ValueOf(field), IsChecked: false, Options: ChoiceOptions(field)),
				_ => new FormField(field.Name, kind, IsChecked: false),
			});
		}
	}

	/// <summary>
	/// Sucht einen Schlüssel am Feld und an seinen Eltern; Typ und Optionen erben Felder über die Feldhierarchie.
	/// </summary>
	private static PdfItem? Inherited(PdfDictionary field, string key)
	{
		PdfDictionary? at = field;
		// The walk up /Parent stops after 64 levels, so a parent chain that loops back on itself
		// ends with null instead of spinning forever.
		for (var depth = 0; at is not null && depth < 64; depth++, at = Deref(at.Elements["/Parent"]))
		{
			if (at.Elements.ContainsKey(key)) return at.Elements[key];
		}
		return null;
	}

	private static FormFieldKind KindOf(PdfDictionary field)
	{
		// Type and flags are looked up through the parents because a widget kid often carries
		// neither itself; a missing /Ff counts as zero, so a /Ch without it is a list.
		var type = (Inherited(field, "/FT") as PdfName)?.Value ?? string.Empty;
		var flags = (Inherited(field, "/Ff") as PdfInteger)?.Value ?? 0;
		return type switch
		{
			"/Tx" => FormFieldKind.Text,
			"/Btn" when (flags & FlagPushButton) != 0 => FormFieldKind.Other,
			"/Btn" when (flags & FlagRadio) != 0 => FormFieldKind.Radio,
			"/Btn" => FormFieldKind.CheckBox,
			"/Ch" => (flags & FlagCombo) != 0 ? FormFieldKind.Combo : FormFieldKind.List,
			"/Sig" => FormFieldKind.Signature,
			_ => FormFieldKind.Other,
		};
	}

	/// <summary>
	/// Der gesetzte Wert — bei Knöpfen ein Name, bei Textfeldern ein String.
	/// </summary>
	private static string? ValueOf(PdfDictionary field) => field.Elements["/V"] is { } value
		? value is PdfName name ? name.Value.TrimStart('/') : (value as PdfString)?.Value
		: null;

	/// <summary>
	/// Die Widgets eines Feldes: seine Kinder oder, ohne Kinder, das Feld selbst.
	/// </summary>
	private static IEnumerable<PdfDictionary> WidgetsOf(PdfDictionary field)
	{
		if (field.Elements.GetArray(PdfAcroField.Keys.Kids) is { } kids)
		{
			foreach (var kid in kids.Elements)
				if (Deref(kid) is { } widget) yield return widget;
		}
		else yield return field;
	}

	/// <summary>Der Darstellungszustand, der nicht Off heißt.</summary>
	private static string? OnState(PdfDictionary widget)
	{
		if (widget.Elements.GetDictionary("/AP") is not { } appearance || Deref(appearance.Elements["/N"]) is not { } normal)
			return null;
		// The on state is the first appearance name other than Off; a widget without /AP or /N
		// yields null and therefore adds no radio option.
		return normal.Elements.Keys.Select(key => key.TrimStart('/')).FirstOrDefault(key => key != "Off");
	}

	private static IReadOnlyList<string> RadioOptions(PdfDictionary field) =>
		WidgetsOf(field).Select(OnState).OfType<string>().Distinct().ToList();

	private static IReadOnlyList<string> ChoiceOptions(PdfDictionary field)
	{
		var result = new List<string>();
		if (Inherited(field, PdfChoiceField.Keys.Opt) is not { } opt || (opt is PdfReference reference ? reference.Value : opt) is not PdfArray array) return result;

		foreach (var item in array.Elements)
		{
			// An /Opt entry may be a pair of export value and display text; only the first element
			// is taken, and entries that are not strings are skipped.
			PdfItem entry = item is PdfArray pair && pair.Elements is { Count: > 0 } ? pair.Elements[0] : item;
			if (entry is PdfString text) result.Add(text.Value);
		}
		return result;
	}

	/// <summary>
	/// Löst einen Eintrag in sein Dictionary auf, auch wenn er als Referenz vorliegt.
	/// </summary>
	private static PdfDictionary? Deref(PdfItem? item) =>
		item is PdfReference reference ? reference.Value as PdfDictionary : item as PdfDictionary;

	/// <summary>
	/// Wo auf dem Blatt sitzt jedes ausfüllbare Feld? Maßgeblich ist die Seite, in deren /Annots das Widget steht.
	/// </summary>
	public static IReadOnlyList<FormArea> ReadAreas(byte[] pdf)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		using var document = Open(pdf, null, PdfDocumentOpenMode.ReadOnly);

		var result = new List<FormArea>();
		if (TryGetAcroForm(document) is not { } acroForm) return result;

		// Maps the object number of every referenced annotation to its page index; widgets stored
		// directly in /Annots, not by reference, cannot be located and are skipped later.
		var pageOf = new Dictionary<int, int>();
		for (var number = 0; number < document.PageCount; number++)
			if (document.Pages[number].Elements.GetArray("/Annots") is { } annots)
				foreach (var annot in annots.Elements)
					if (annot is PdfReference reference) pageOf[reference.ObjectNumber] = number;

		var fields = new List<PdfAcroField>();
		CollectFillable(acroForm.Fields, fields);

		foreach (var field in fields)
		{
			var kind = KindOf(field);
			foreach (var widget in WidgetsOf(field))
			{
				// Widgets that are not indirect objects, sit on no page or have no /Rect are left
				// out rather than guessed.
				if (widget.Reference is not { } reference || !pageOf.TryGetValue(reference.ObjectNumber, out var number)
					|| !widget.Elements.ContainsKey("/Rect")) continue;

				var rect = widget.Elements.GetRectangle("/Rect");
				// The corners are sorted first because /Rect may list them in either order, for
				// example (200, 50, 100, 30) becomes left 100, bottom 30, right 200, top 50.
				var (left, bottom, x, y) = PageSpace.Of(document.Pages[number]).ToNormalizedRect(Math.Min(rect.X1, rect.X2), Math.Min(rect.Y1, rect.Y2), Math.Max(rect.X1, rect.X2), Math.Max(rect.Y1, rect.Y2));
				// A rectangle that comes out with no width or height is not reported.
				if (x <= 0 || y <= 0) continue;

				// A signature field counts as signed only when it has a /V entry.
				result.Add(new FormArea(field.Name, kind, number, left, bottom, x, y, kind == FormFieldKind.Radio ? OnState(widget) : null, kind == FormFieldKind.Signature && field.Elements.ContainsKey("/V")));
			}
		}
		return result;
	}

	/// <summary>Dieselbe Abplattung wie CollectLeaves, liefert aber die Felder selbst.</summary>
	private static void CollectFillable(PdfAcroField.PdfAcroFieldCollection fields, List<PdfAcroField> into)
	{
		for (var i = 0; i < fields.Count; i++)
		{
			var field = fields[i];
			if (KindOf(field) != FormFieldKind.Radio && field.HasKids && field.Fields.Count > 0)
				CollectFillable(field.Fields, into);
			else into.Add(field);
		}
	}

	/// <summary>
	/// Eine Option wählen: bei Optionsfeldern einen der Zustände der Widgets, bei Auswahlfeldern einen Wert,
	/// für den eine einfache Darstellung erzeugt wird.
	/// </summary>
	public static byte[] SetChoice(byte[] pdf, string fieldName, string value)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		using var document = Open(pdf, null, PdfDocumentOpenMode.Modify);
		var acroForm = TryGetAcroForm(document) ?? throw new InvalidOperationException(Loc.T("Das Dokument enthält kein ausfüllbares Formular."));

		var fields = new List<PdfAcroField>();
		CollectFillable(acroForm.Fields, fields);

		var field = fields.FirstOrDefault(f => f.Name == fieldName) ?? throw new ArgumentException(Loc.F($"Feld „{fieldName}“ nicht gefunden."), nameof(fieldName));
		switch (KindOf(field))
		{
			case FormFieldKind.Radio:
				// Only states that exist on some widget are accepted, otherwise no widget could
				// show the choice.
				if (!RadioOptions(field).Contains(value))
					throw new ArgumentException(Loc.F($"„{value}“ ist keine Option von „{fieldName}“."), nameof(value));
				field.Elements.SetName(PdfAcroField.Keys.V, "/" + value);
				// Exactly the widgets whose on state matches get that state in /AS; all others are
				// set to Off so only one option appears selected.
				foreach (var widget in WidgetsOf(field))
					widget.Elements.SetName("/AS", OnState(widget) == value ? "/" + value : "/Off");
				break;

			case FormFieldKind.Combo or FormFieldKind.List:
				// The value is stored as a Unicode string so characters outside the standard PDF
				// encoding survive.
				field.Elements[PdfAcroField.Keys.V] = new PdfString(value, PdfStringEncoding.Unicode);
				// Each widget gets a freshly drawn appearance, replacing any existing /AP, because
				// no appearance for a free choice value exists in the file.
				foreach (var widget in WidgetsOf(field)) DrawValueAppearance(document, widget, value);
				break;

			default:
				throw new InvalidOperationException(Loc.F($"Feld „{fieldName}“ ist kein Options- oder Auswahlfeld."));
		}

		using var result = new MemoryStream();
		document.Save(result, false);
		return result.ToArray();
	}

	/// <summary>
	/// Eine schlichte Darstellung des Werts in fester Schrift, links ausgerichtet und senkrecht zentriert.
	/// </summary>
	private static void DrawValueAppearance(PdfDocument document, PdfDictionary widget, string value)
	{
		var rect = widget.Elements.GetRectangle("/Rect");
		var width = Math.Abs(rect.X2 - rect.X1);
		var height = Math.Abs(rect.Y2 - rect.Y1);
		if (width <= 0 || height <= 0) return;

		// Font size is 60 percent of the box height, held between 6 and 12 points; a 15 point tall
		// box gives 9, a 30 point box 12.
		var size = Math.Clamp(height * 0.6, 6, 12);
		// Two points of padding on each side; the text width never drops below 1 even for very
		// narrow boxes.
		var stream = AppearanceBuilder.Build(document, width, height, gfx => gfx.DrawString(value, new XFont("LiberationSans", size), XBrushes.Black, new XRect(2, 0, Math.Max(1, width - 4), height), new XStringFormat { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.Center }));

		var normal = new PdfDictionary(document);
		normal.Elements["/N"] = stream.Reference!;
		widget.Elements["/AP"] = normal;
	}

	/// <summary>Nur Blatt-Felder bekommen einen Wert.</summary>
	private static void CollectLeafFields(PdfAcroField.PdfAcroFieldCollection fields, List<PdfAcroField> into)
	{
		for (var i = 0; i < fields.Count; i++)
		{
			var field = fields[i];
			// Unlike CollectFillable this also breaks up radio groups, so a group name never
			// receives a text or checkbox value here.
			if (field.HasKids && field.Fields.Count > 0) CollectLeafFields(field.Fields, into);
			else into.Add(field);
		}
	}

	private static PdfAcroForm? TryGetAcroForm(PdfDocument document) =>
		document.Internals.Catalog.Elements.ContainsKey("/AcroForm") ? document.AcroForm : null;

	private static PdfDocument Open(byte[] pdf, string? password, PdfDocumentOpenMode mode)
	{
		// The stream is read only, so the caller's byte array is never written to.
		var stream = new MemoryStream(pdf, false);
		return password is null
			? PdfReader.Open(stream, mode)
			: PdfReader.Open(stream, password, mode);
	}
}
