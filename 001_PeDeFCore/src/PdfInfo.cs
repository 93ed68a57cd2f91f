namespace PeDeF.Core;

/// <summary>Metadaten einer PDF: Seitenzahl und Dokumentangaben.</summary>
public readonly record struct PdfInfo(int PageCount, string? Title, string? Author);

/// <summary>Beschreibende Angaben einer PDF: Titel, Autor, Thema und Schlüsselwörter.</summary>
public sealed record PdfDescription(string Title, string Author, string Subject, string Keywords);
