/*
 * Turns an analysis result into either indented JSON or a single self-contained HTML page, and
 * saves it to disk. ToJson wraps the report in an anonymous object with report type, title,
 * product name, version and license edition, and adds case details only when at least one case
 * field has text. ToHtml builds the page in one StringBuilder, section by section in a fixed
 * order, and uses the shared helpers to encode text, format dates and emit label/value rows. Save
 * turns the given path into a full path, lets PathSafety pick the target, chooses JSON or HTML
 * from the extension and writes the result. The only shared state is the static, read-only
 * serializer options.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelviDor.Core;
using BelviDor.Core.Results;
using BelviDor.Core.Safety;
using BelviDor.Utilities;
using BelviDor.Vbk.Analysis;

namespace BelviDor.Reports;

/// <summary>
/// Writes an <see cref="AnalysisReport"/> out as HTML, or as JSON for the
/// scripted case.
/// </summary>
public static class AnalysisReportWriter
{
    /// <summary>Format ids of the two outputs, also the file extensions they are saved under.</summary>
    public const string Html = "html";
    public const string Json = "json";

    /// <summary>
    /// Enums are written by name rather than number, and null members are dropped, so a report with
    /// no case has no Case property at all. The same instance is reused for every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // ---- JSON ---------------------------------------------------------

    /// <summary>Serializes an <see cref="AnalysisReport"/> to indented JSON.</summary>
    public static string ToJson(AnalysisReport report, CaseInfo? caseInfo = null) =>
        JsonSerializer.Serialize(
            new
            {
                ReportType = Strings.ReportType_Analysis,
                Title = Strings.ReportHeading,
                Application = Strings.Branding_ProductName,
                Version = Branding.Version,
                LicenseEdition = ReportContext.LicenseEdition,
                Case = caseInfo is { IsEmpty: false } ? caseInfo : null,
                Report = report,
            },
            JsonOptions);

    // ---- HTML ---------------------------------------------------------

    /// <summary>Renders an <see cref="AnalysisReport"/> as a self-contained HTML page.</summary>
    public static string ToHtml(AnalysisReport r, CaseInfo? caseInfo = null)
    {
        // Section order is fixed: head and styles, title bar, optional case block, file facts, job
        // details, slots and VM files when present, indications, recovered objects, and the
        // disclaimer footer.
        var sb = new StringBuilder();

        // Only the style block goes here; the title element and the closing head tag are added on
        // the next line.
        sb.Append("""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <style>
            body { font-family: Arial, Helvetica, sans-serif; font-size: 8.5pt; color: #111827; margin: .8rem; }
            @media print {
              body { margin: 0; }
              * { page-break-inside: avoid; break-inside: avoid; box-decoration-break: clone; -webkit-box-decoration-break: clone; }
              table { border-collapse: collapse; }
              tr, td { border: 0; }
              tr { break-inside: avoid; }
              a, a:visited { text-decoration:none; color:inherit; }
            }
            .page { width: 17cm; margin: 0 auto; }
            .title { text-transform: uppercase; padding: 0.1rem 0.5rem; font-weight: bold; letter-spacing: 0.25rem; font-size: 8pt; background-color: var(--primary-600); color: var(--slate-50); display: flex; align-items: center; }
            .title strong { font-size: 9pt; }
            .title .page-title { flex-grow: 4; font-size: 11pt; text-align: center; letter-spacing: 2.2rem; color: var(--slate-50) !important; display: block; }
            .systeminfo { font-size: 8.5pt; padding: 0.8rem 1rem; background-color: var(--slate-50); color: var(--primary-800); display: flex; gap: 1.2rem; flex-wrap: wrap; }
            .systeminfo span strong { margin-right: 0.25rem; font-weight: bold; }
            .systeminfo span:not(:last-child)::after { content: "|"; margin-left: 1.2rem; color: var(--slate-200); }
            .sysinfo { font-size: 8.5pt; padding: 1rem 1rem 0; background-color: var(--slate-50); color: var(--primary-800); display: flex; flex-wrap: wrap; gap: .2rem .9rem; align-items: baseline; }
            .sysinfo > strong { margin-bottom: .25rem; margin-right: .6rem; font-weight: bold; }
            .data-label { padding: 0 .5rem; display: flex; align-items: center; }
            .data-label .label { text-transform: uppercase; padding: .1rem .5rem; font-size: 8.5pt; background-color: var(--primary-600); color: var(--slate-50); }
            .data-analysis { padding-top: 0.6rem; display: grid; grid-template-columns: 2fr 1fr; gap: 0 0.3rem; }
            .data-analysis span.class { padding: 2px 6px; border-bottom: 1px dotted var(--slate-200); }
            .data-analysis span.outcome { padding: 2px 6px; border-bottom: 1px dotted var(--slate-200); }
            .analysis-tables { padding: 2.5rem 0.5rem 1rem 0.5rem; display: grid; gap: 1rem; grid-template-columns: repeat(2, 100%); border-bottom: 1px solid var(--slate-200); }
            .analysis-tables table { width: 100%; table-layout: fixed; }
            tr, td { border-bottom: 1px dotted var(--slate-200); }
            table tr td:last-child { text-align: right; font-weight: 800; }
            code { font-family: Consolas, "Cascadia Mono", monospace; word-break: break-all; }
            </style>
            """);
        sb.Append($"\n<title>{HtmlText(Strings.ReportHeading)} — {HtmlText(Strings.Branding_ProductName)}</title>\n</head>\n<body>\n");
        // The date in the title bar is the analysis time, shown as an em dash when it is null.
        sb.Append($"<div class=\"page\">\n<div class=\"title\"><span class=\"page-title\">{HtmlText(Strings.ReportType_Analysis)}</span>{HtmlText(FormatDate(r.AnalyzedAt))}<strong>{HtmlText(Branding.Version)}</strong></div>\n");

        // An empty or all-blank CaseInfo is treated the same as a null one, using the same test as
        // ToJson.
        if (caseInfo is { IsEmpty: false })
        {
            // Blank fields still get a row, shown as an em dash. If only CaseNumber is filled in,
            // the block shows seven rows, six of them dashes.
            sb.Append($"<div class=\"systeminfo\">\n<table>\n");
            AppendRow(sb, Strings.CaseSectionCustomer, caseInfo.CustomerName);
            AppendRow(sb, Strings.CaseSectionCompany, caseInfo.Company);
            AppendRow(sb, Strings.CaseSectionCase, caseInfo.CaseNumber);
            AppendRow(sb, Strings.CaseSectionContact, caseInfo.Email);
            AppendRow(sb, Strings.CaseSectionPhone, caseInfo.Phone);
            AppendRow(sb, Strings.CaseSectionTechnician, caseInfo.Technician);
            AppendRow(sb, Strings.CaseSectionNotes, caseInfo.Notes);
            sb.Append("</table>\n</div>\n");
        }

        // The bold lead is the outcome label from Label, followed by the free-text outcome and the
        // recoverability text.
        sb.Append("<div class=\"sysinfo\">\n")
            .Append($"<strong>{HtmlText(Label(r.Outcome))}</strong><span>{HtmlText(r.OutcomeText)}</span>")
            .Append($"<span>{HtmlText(r.Recoverability)}</span>\n");
        sb.Append("<table>\n");
        AppendRow(sb, Strings.AnalysisFileName, r.FileName);
        AppendRow(sb, Strings.AnalysisFilePath, r.FilePath);
        // Shows the formatted size followed by the exact byte count. N0 in an interpolated string
        // uses the current culture, so 1048576 appears as 1,048,576 under an English culture.
        AppendRow(sb, Strings.AnalysisFileSize, $"{ByteSize.Format(r.FileSize)} ({r.FileSize:N0})");
        AppendRow(sb, Strings.AnalysisFileCreated, FormatDate(r.Created));
        AppendRow(sb, Strings.AnalysisFileModified, FormatDate(r.Modified));
        // The mode is printed with the analysis time in brackets.
        AppendRow(sb, Strings.AnalysisFileState, $"{r.Mode} ({FormatDate(r.AnalyzedAt)})");
        AppendRow(sb, Strings.AnalysisFileAnalyzed, $"{Strings.Branding_ProductName} {Branding.Version}, {ReportContext.LicenseEdition}");
        sb.Append("</table>\n</div>\n");

        sb.Append("<div class=\"data-label\">" +
                $"<span class=\"label\">{Strings.AnalysisSectionJob}</span>" +
                "</div>\n<div class=\"data-analysis page-section required\">\n<table>\n");
        AppendRow(sb, Strings.AnalysisBackupType, r.BackupType);
        AppendRow(sb, Strings.AnalysisJobName, r.JobName);
        AppendRow(sb, Strings.AnalysisSourceVm, r.VmName);
        AppendRow(sb, Strings.AnalysisBackupStarted, FormatDate(r.BackupDate));
        // Nullable flag with three cases: true gives yes, false gives no, and null gives the none
        // text.
        AppendRow(sb, Strings.AnalysisJobRecorded, r.JobRecordedAsFailed switch
        {
            true => Strings.AnalysisEncrypted_Yes,
            false => Strings.AnalysisEncrypted_No,
            _ => Strings.Analysis_None,
        });
        AppendRow(sb, Strings.AnalysisEncrypted, r.BackupEncrypted switch
        {
            true => Strings.AnalysisEncrypted_Yes,
            false => Strings.AnalysisEncrypted_No,
            _ => Strings.Analysis_None,
        });
        // A null FormatVersion gives an empty string, and the assumed-header suffix is added only
        // when HeaderAssumed is set. If both are absent, the value is empty and AppendRow shows a
        // dash.
        AppendRow(sb, Strings.AnalysisHeader, $"{r.FormatVersion?.ToString(CultureInfo.InvariantCulture)}{(r.HeaderAssumed ? Strings.AnalysisHeaderAssumed : string.Empty)}");
        // A missing block size passes null, so the row shows a dash.
        AppendRow(sb, Strings.AnalysisBlockSize, r.BlockSize is { } bs ? ByteSize.Format(bs) : null);
        AppendRow(sb, Strings.AnalysisMetadataBanks, r.MetadataBanks.ToString(CultureInfo.InvariantCulture));
        AppendRow(sb, Strings.AnalysisStoredBlocks, r.StoredBlocks.ToString("N0", CultureInfo.InvariantCulture));
        // This row appears only when a recorded size exists and differs from the real size.
        // Recorded 2,000 against an actual 1,500 adds it; recorded 1,500 against 1,500 does not.
        if (r.RecordedFileSize is { } rfs && rfs != r.FileSize)
            AppendRow(sb, Strings.AnalysisRecordedSize, $"{rfs:N0}{Strings.AnalysisRecordedSizeNote}");
        sb.Append("</table>\n</div>\n");

        // The slots section is left out entirely when there are no slots.
        if (r.Slots.Count > 0)
        {
            sb.Append($"<div class=\"data-label\">" +
                    $"<span class=\"label\">{Strings.AnalysisSectionSlots}</span>" +
                    "</div>\n<div class=\"data-analysis page-section\">\n<table>\n");
            // Slot rows are built directly, not with AppendRow, giving four cells: offset,
            // checksum state, version and an active marker. The marker cell is empty when the slot
            // is inactive.
            foreach (var s in r.Slots)
                sb.Append($"<tr class=\"slot\"><td>{s.Offset:N0}</td><td>{(s.ChecksumValid ? Strings.AnalysisSlotChecksumOk : Strings.AnalysisSlotChecksumBad)}</td><td>{s.Version}</td><td>{(s.Active ? Strings.AnalysisEncrypted_Yes : string.Empty)}</td></tr>\n");
            sb.Append("</table>\n</div>\n");
        }

        // Each VM gets its own heading and table under one shared section label.
        if (r.Vms.Count > 0)
        {
            sb.Append($"<div class=\"data-label\">" +
                    $"<span class=\"label\">{Strings.AnalysisSectionFiles}</span>" +
                    "</div>\n");
            foreach (var vm in r.Vms)
            {
                // The heading falls back to the folder name when VmName is null, so a VM without a
                // name shows its folder name twice.
                sb.Append($"<div class=\"vmfiles page-section\">\n<strong>{HtmlText(vm.VmName ?? vm.FolderName)}</strong><em>({HtmlText(vm.FolderName)})</em><br>\n")
                    .Append("<table class=\"rtable\">\n");
                foreach (var f in vm.Files)
                {
                    // The detail cell follows a priority order: a table error wins, then the
                    // change-set note, then a short-file note when the full disk size is larger
                    // than the stored size. For example, a 10 GiB disk with 4 GiB stored gets the
                    // short note. Otherwise detail is null and the cell is empty.
                    var detail = f.TableError ?? (f.IsChangeSet
                        ? Strings.AnalysisChangeSetNote
                        : f.FullDiskSize is { } disk && disk > f.Size
                            ? string.Format(CultureInfo.CurrentCulture, Strings.AnalysisFileShortNote,
                                ByteSize.Format((long)disk), ByteSize.Format((long)f.Size))
                            : null);
                    // Six cells per file: name, role, size, stored entries, sparse entries and
                    // detail. Sizes are cast to long for ByteSize.Format.
                    sb.Append($"<tr><td>{HtmlText(f.Name)}</td><td>{HtmlText(f.Role)}</td><td>{ByteSize.Format((long)f.Size)}</td>")
                        .Append($"<td>{f.StoredEntries:N0}</td><td>{f.SparseEntries:N0}</td><td>{HtmlText(detail)}</td></tr>\n");
                }
                sb.Append("</table>\n</div>\n");
            }
        }

        // The indications heading is always written, whether or not there are any indicators.
        sb.Append($"""
            <div class="data-label">
                    <span class="label">{Strings.ReportIndications}</span>
                    </div>

            """);
        // With no indicators, a single message paragraph replaces the table.
        if (r.Indicators.Count == 0)
        {
            sb.Append($"<p class=\"indicators\">{Strings.ReportNoIndicators}</p>\n");
        }
        else
        {
            sb.Append("<div class=\"data-analysis indicators\">\n<table>\n");
            // Severity is printed through its ToString name and serves as both the row's CSS class
            // and its visible text.
            foreach (var ind in r.Indicators)
                sb.Append($"<tr class=\"{ind.Severity}\"><td>{ind.Severity}</td><td>{HtmlText(ind.Text)}</td></tr>\n");
            sb.Append("</table>\n</div>\n");
        }

        // The objects section is always emitted, so an empty Objects list still leaves an empty
        // table under its heading.
        sb.Append($"""
            <div class="data-label">
                    <span class="label">{Strings.ReportSectionObjects}</span>
                    </div>
                    <div class="data-analysis rec-objects page-section required">
                    <table>

            """);
        foreach (var o in r.Objects)
            sb.Append($"<tr><td>{HtmlText(o.Name)}</td><td>{HtmlText(o.Type)}</td><td>{StatusLabel(o.Status)}</td><td>{o.Confidence}</td><td>{HtmlText(o.Error)}</td></tr>\n");
        sb.Append("</table>\n</div>\n");

        // The footer repeats the title-bar styling, then closes the page div, body and html.
        sb.Append($"<div class=\"title\">{HtmlText(Strings.ReportDisclaimer)}" +
                $"<span class=\"page-title\">{HtmlText(Strings.ReportDisclaimer_short)}</span><strong>{HtmlText(Strings.Branding_My_Website)}</strong></div>\n" +
                "</div>\n</body>\n</html>\n");
        // The whole page is returned as one string; Save is what writes it to disk.
        return sb.ToString();
    }

    // ---- shared section markup ---------------------------------------

    /// <summary>One outcome's label text.</summary>
    public static string Label(AnalysisOutcome o) => o switch
    {
        AnalysisOutcome.Readable => Strings.Analysis_Outcome_CleanBackup,
        AnalysisOutcome.ReadableWithRepairs => Strings.Analysis_Outcome_CleanWithIgnoredStrays,
        AnalysisOutcome.Uninterpretable => Strings.Analysis_Outcome_Inconclusive,
        AnalysisOutcome.TruncatedCapture => Strings.Analysis_Outcome_TruncatedCapture,
        AnalysisOutcome.NotRecognized => Strings.Analysis_Outcome_NotVeeamBackup,
        AnalysisOutcome.NeverWritten => Strings.Analysis_Outcome_CapturedBeforeReady,
        _ => Strings.Analysis_Outcome_NoBackupFound,
    };

    /// <summary>
    /// Any status not listed here, including values added later to the enum, falls through to the
    /// failed label.
    /// </summary>
    static string StatusLabel(RecoveryStatus s) => s switch
    {
        RecoveryStatus.Recovered => Strings.AnalysisObjectStatus_Ok,
        RecoveryStatus.Partial => Strings.AnalysisObjectStatus_Partial,
        RecoveryStatus.Blocked => Strings.AnalysisObjectStatus_Blocked,
        RecoveryStatus.Unsupported => Strings.AnalysisObjectStatus_Unsupported,
        _ => Strings.AnalysisObjectStatus_Failed,
    };

    // ---- write --------------------------------------------------------

    /// <summary>
    /// Writes the report to <paramref name="path"/>: picks the format from
    /// the path's extension and never overwrites an existing file.
    /// </summary>
    public static string Save(AnalysisReport report, string path, CaseInfo? caseInfo = null)
    {
        // GetFullPath resolves a relative path against the current directory. The path PathSafety
        // returns, not the input, is both written and returned, so callers learn the real file
        // name.
        var target = PathSafety.UniquePath(Path.GetFullPath(path));
        // The extension is compared ordinally, ignoring case. Any other extension, or none at all,
        // produces HTML.
        var content = Path.GetExtension(target).Equals(Strings.Common_Extensions_Json, StringComparison.OrdinalIgnoreCase) ? ToJson(report, caseInfo) : ToHtml(report, caseInfo);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(target, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return target;
    }

    // ---- helpers ------------------------------------------------------

    internal static string HtmlText(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Uses a fixed pattern with a 24-hour clock and invariant culture, so output does not depend
    /// on machine settings. A null date becomes an em dash.
    /// </summary>
    internal static string FormatDate(DateTime? value) =>
        value?.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Both the label and the value are HTML-encoded. A null, empty or whitespace-only value is
    /// shown as an em dash instead of an empty cell.
    /// </summary>
    internal static void AppendRow(StringBuilder sb, string label, string? value) =>
        sb.Append($"<tr><td class=\"class\">{WebUtility.HtmlEncode(label)}</td><td>{WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(value) ? "—" : value)}</td></tr>\n");
}
