namespace BelviDor.Reports;

// The report kinds IReportService.SaveAsync takes. Nothing in the project builds or saves them yet.

public sealed class ReportData;

public sealed class ArchiveReport;

public sealed class RecoveryReportData;

public sealed class RecoveryReport;
