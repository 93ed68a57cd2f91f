namespace PeDeF.Core;

/// <summary>
///     自己署名のデジタルIDを作るときに書き込む身元情報。ここに機微情報は無い。
/// </summary>
public sealed record DigitalIdRequest(
    string Name,
    string? Organization = null,
    string? Email = null,
    string? Country = null,
    int ValidYears = 5);
