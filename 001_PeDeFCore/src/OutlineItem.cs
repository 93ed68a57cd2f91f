namespace PeDeF.Core;

/// <summary>Ein Lesezeichen-Eintrag mit aufgelöster Zielseite und Knotentiefe.</summary>
public readonly record struct OutlineItem(string Title, int PageIndex, int Level);
