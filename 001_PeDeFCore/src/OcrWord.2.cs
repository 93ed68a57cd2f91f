namespace PeDeF.Core;

/// <summary>OCR で読んだ1語。紙面上の四角がある前提。</summary>
public readonly record struct OcrWord(string Text, double X, double Y, double Width, double Height);
