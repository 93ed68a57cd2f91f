namespace PeDeF.Core;

/// <summary>
///     保存済みのデジタルIDの記録。
///     秘密鍵を含むファイルの場所と、証明書から読み取った情報だけを持つ。
/// </summary>
public sealed record DigitalId(
    string Path,
    string Name,
    string Issuer,
    DateTime ValidFrom,
    DateTime ValidUntil,
    string Thumbprint,
    bool SelfSigned)
{
    /// <summary>
    /// Compares against UTC because Store always saves ValidUntil converted to universal time.
    /// </summary>
    public bool Expired => DateTime.UtcNow > ValidUntil;
}
