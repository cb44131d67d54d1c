namespace Konbini.Core;

/// <summary>
/// One progress report of an import or export. Indeterminate is true while a step such as decoding
/// or encoding reports no finer progress than its start.
/// </summary>
public sealed record TransferProgress(string Stage, double Fraction, bool Indeterminate);
