using System.Collections.Generic;

namespace PeDeF.Views;

/// <summary>A file to merge and the pages taken from it.</summary>
public sealed record MergeSource(string Path, IReadOnlyList<int> Pages);
