namespace BelviDor.Vbk.Analysis;

/// <summary>
/// One overall read of a backup: a severity and a text.
/// </summary>
public sealed record Indicator(IndicatorSeverity Severity, string Text);
