/*
 * Immutable record giving a form field's kind, page and rectangle, compared by value.
 */
namespace PeDeF.Core;

public sealed record FormArea(
    string FieldName,
    FormFieldKind Kind,
    int PageIndex,
    double X,
    double Y,
    double Width,
    double Height,
    string? Option = null,
    bool Signed = false);
