/*
 * Two enums: severity levels for indicators, and the possible conclusions of an analysis.
 */
namespace BelviDor.Vbk.Analysis;

public enum IndicatorSeverity { Info, Warning, Critical }

public enum AnalysisOutcome
{
    Readable,
    ReadableWithRepairs,
    MetadataDestroyed,
    NeverWritten,
    Empty,
    NotRecognized,
    Uninterpretable,
    TruncatedCapture,
}
