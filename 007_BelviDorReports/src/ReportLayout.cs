using BelviDor.Core;
using BelviDor.Vbk.Analysis;

namespace BelviDor.Reports;

/// <summary>
/// A section of the report is built from these blocks, and every format renders the same blocks.
/// </summary>
public abstract record ReportBlock;

public sealed record ReportParagraph(string Text, string Kind = "") : ReportBlock;

public sealed record ReportKeyValues(IReadOnlyList<(string Key, string Value)> Rows) : ReportBlock;

/// <summary>
/// Numeric runs in parallel with Headers, and each row is expected to have the same number of
/// cells.
/// </summary>
public sealed record ReportTable(
    string[] Headers, bool[] Numeric, IReadOnlyList<string[]> Rows, string? Overflow)
    : ReportBlock;
