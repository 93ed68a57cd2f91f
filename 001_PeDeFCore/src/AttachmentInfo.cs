/*
 * Immutable positional record carrying an index, name, size and optional description.
 */
namespace PeDeF.Core;

public sealed record AttachmentInfo(int Index, string Name, long Size, string? Description);
