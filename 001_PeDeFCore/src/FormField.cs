/*
 * Immutable record pairing a field's name and kind with its current text or checked state.
 */
namespace PeDeF.Core;

/// <summary>
/// Options defaults to null rather than an empty list when omitted.
/// </summary>
public sealed record FormField(
    string Name,
    FormFieldKind Kind,
    string? Text,
    bool Checked,
    IReadOnlyList<string>? Options = null);

/// <summary>Die Art eines Formularfelds.</summary>
public enum FormFieldKind { Text, CheckBox, Radio, Combo, List, Signature, Other }
