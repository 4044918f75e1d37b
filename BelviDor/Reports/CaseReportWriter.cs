/*
 * Renders one in-memory CaseReport into PDF, HTML, CSV and JSON files. WriteAll creates one folder
 * per report under the parent. For each selected format flag it runs a render callback, either
 * straight into that folder or into a staging file that is then moved in, and collects the final
 * paths. The HTML and the summary CSV both walk the sections from ReportLayout.Build and switch on
 * block type, so they share section order; the objects CSV and JSON read the three object lists
 * directly. LogoBytes keeps the embedded logo in a static field after the first successful read.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelviDor.Core.Safety;
using BelviDor.Vbk.Analysis;

namespace BelviDor.Reports;

/// <summary>
/// The property is static, so one edition value is shared by every caller in the process until it
/// is reassigned.
/// </summary>
public static class ReportContext
{
    /// <summary>The licence edition for this run; "Demo" until it is set.</summary>
    public static string LicenseEdition { get; set; } = "Demo";
}

public static class CaseReportWriter
{
    /// <summary>
    /// Every output file starts with this name; the files in one report folder differ only by
    /// suffix, such as ".pdf" or "-Summary.csv".
    /// </summary>
    public const string BaseName = "VBK-Recovery-Report";

    /// <summary>Writes the requested formats and returns the absolute paths
    /// written. Every format is rendered from the one in-memory CaseReport,
    /// so PDF, HTML and CSV always have the same contents. Each report goes
    /// under <c>parent</c> in its own timestamped folder; when a staging
    /// folder is given, each file is rendered there first and moved in, so
    /// no file is ever half-written in the report folder.</summary>
    public static IReadOnlyList<string> WriteAll(
        CaseReport report, string parent, ReportFormats formats,
        string? stagingFolder = null)
    {
        // A flags value of zero has no format set, so it is rejected before any folder is created.
        if (formats == 0)
            throw new ArgumentException("No report formats selected.", nameof(formats));

        // A null Case or a blank case number falls back to "Recovery"; the result becomes part of
        // a directory name, so it is sanitised first.
        var name = PathSafety.SanitizeFileName(
            string.IsNullOrWhiteSpace(report.Case?.CaseNumber)
                ? "Recovery" : report.Case!.CaseNumber);
        // The name carries the generation time only to the minute, so two runs for the same case
        // in one minute would repeat it; it passes through PathSafety.UniquePath before the folder
        // is created. The parent is made absolute, so every returned path is absolute too.
        var folder = PathSafety.UniquePath(Path.Combine(
            Path.GetFullPath(parent), $"{name}-{report.Generated:yyyy-MM-dd-HHmm}"));
        Directory.CreateDirectory(folder);
        // This is set before any format renders, so a renderer that reads the report sees the
        // output folder.
        report.OutputLocation = folder;
        if (stagingFolder != null) Directory.CreateDirectory(stagingFolder);

        var utf8 = new UTF8Encoding(false);          // HTML is written as UTF-8
        var utf8Bom = new UTF8Encoding(true);        // CSV carries the BOM so Excel reads umlauts
        var written = new List<string>();

        void Write(string fileName, Action<string> render)
        {
            // Each file name is resolved against the report folder before rendering, both with and
            // without staging.
            var final = PathSafety.UniquePath(Path.Combine(folder, fileName));
            if (stagingFolder == null)
            {
                render(final);
            }
            else
            {
                // A fresh GUID keeps staged names from colliding in a shared staging folder, and
                // the kept extension lets the renderer see the real file type.
                var staged = Path.Combine(stagingFolder,
                    $"staged-{Guid.NewGuid():N}{Path.GetExtension(fileName)}");
                // After a successful move, the staged path no longer exists and the finally does
                // nothing. If render or move throws, the finally deletes the partial staged file
                // and the exception propagates, so later formats are not written and WriteAll
                // returns nothing.
                try { render(staged); File.Move(staged, final); }
                finally { if (File.Exists(staged)) File.Delete(staged); }
            }
            // A path is recorded only after its render, and its move if staged, have succeeded.
            written.Add(final);
        }

        // Formats are written in a fixed order: PDF, HTML, both CSVs, then JSON.
        if (formats.HasFlag(ReportFormats.Pdf))
            Write($"{BaseName}.pdf", path => CasePdfWriter.Save(report, path));
        if (formats.HasFlag(ReportFormats.Html))
            Write($"{BaseName}.html", path => File.WriteAllText(path, ToHtml(report), utf8));
        if (formats.HasFlag(ReportFormats.Csv))
        {
            // One Csv flag yields two files, so it adds two paths to the result.
            Write($"{BaseName}-Summary.csv", path => File.WriteAllText(path, SummaryCsv(report), utf8Bom));
            Write($"{BaseName}-Objects.csv", path => File.WriteAllText(path, ObjectsCsv(report), utf8Bom));
        }
        if (formats.HasFlag(ReportFormats.Json))
            Write($"{BaseName}.json", path => File.WriteAllText(path, ToJson(report), utf8));
        return written;
    }

    // The structured export reads the same model as the PDF/HTML/CSV
    // writers; nothing is recovered a second way for the export.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The structured export of the report: the analyser's
    /// metadata, the assessment per VM and job, and the extracted objects
    /// grouped into the three categories the PDF and CSV use.</summary>
    public static string ToJson(CaseReport r)
    {
        // Member names become JSON keys as written, so inferred members keep C# casing (Product,
        // Case) while named ones are lower-case. Because of WhenWritingNull, null members are
        // omitted. An empty Case, a missing EffectiveAnalysis, and verifiedRecoverableBytes when
        // no job is verified all drop out rather than showing 0 or empty objects.
        object export = new
        {
            ToolName.Product,
            Victem = ToolName.ReportKind,
            Vuss = ToolName.Heading,
            generated = r.Generated,
            softwareVersion = r.SoftwareVersion,
            license = r.LicenseEdition,
            Case = r.Case is { IsEmpty: false } ? r.Case : null,
            summary = r.Summary,
            source = new { r.SourcePath, r.SourceSize, r.AnalysisDate },
            analysis = r.EffectiveAnalysis is { } a
                ? new
                {
                    a.Outcome, a.OutcomeText, a.BackupType,
                    a.JobName, a.VmName, a.BackupDate,
                    a.JobRecordedAsFailed, a.BackupEncrypted,
                    a.FormatVersion, a.BlockSize, a.StoredBlocks,
                    repairs = a.Repairs
                }
                : null,
            vms = r.Vms.Select(v => new { folder = v.FolderName, name = v.VmName, files = v.Files, changeSets = v.ChangeSets }),
            disks = r.Disks,
            diagnostics = new
            {
                verifiedRecoverableBytes = r.Jobs.Any(j => j.Verified) ? r.VerifiedRecoverableBytes : (long?)null,
                unrecoverableBytes = r.UnrecoverableBytes,
                statistics = r.Statistics.Select(s => new
                {
                    s.Source, s.Operation, s.Status, s.Verified,
                    s.GoodBytes, s.FailedBytes, s.GoodBlocks, s.FailedBlocks,
                    durationSeconds = s.Duration?.TotalSeconds, s.Note,
                })
            },
            recoverableObjects = r.RecoverableObjects.Select(ReportObject),
            unverifiedObjects = r.UnverifiedObjects.Select(ReportObject),
            corruptedObjects = r.CorruptedObjects.Select(ReportObject),
            errors = r.Errors,
            warnings = r.Warnings,
            output = r.OutputLocations
        };
        // export is typed object, and System.Text.Json serialises object-typed values by their
        // runtime type, so every anonymous member is written. Enums come out as names through the
        // string converter.
        return JsonSerializer.Serialize(export, JsonOptions);

        // This is the per-object shape shared by all three object lists. Confidence is written
        // through ToString, and Status goes through the same ReportLayout.Status mapping the
        // objects CSV uses.
        static object ReportObject(ReportObject c) => new
        {
            c.Source, c.Object.Name, c.Object.Type,
            status = ReportLayout.Status(c.Object.Status),
            confidence = c.Object.Confidence.ToString(),
            c.Object.Offset, c.Object.Length, c.Object.Error
        };
    }

    /// <summary>The report's sections in one sheet, each row keeping the
    /// section it belongs to. Rows come from the same layout the PDF and
    /// HTML use, so the tables match cell for cell.</summary>
    public static string SummaryCsv(CaseReport r)
    {
        // Rows end in CRLF throughout, and every cell goes through Csv.
        var b = new StringBuilder("Section,Item,Value\r\n");
        void Row(string section, string item, string? value)
            => b.Append(Csv(section)).Append(',').Append(Csv(item))
                .Append(',').Append(Csv(value)).Append("\r\n");

        // Three fixed rows head the sheet before the layout sections follow.
        Row("Recovery", "Title", "VBK Recovery Report");
        Row("Recovery", "Generated", ReportLayout.Date(r.Generated));
        Row("Recovery", "Result", r.Summary);
        // Key-value blocks from every section become rows; tables appear only for three named
        // sections and paragraphs only for Issues and Warnings. Any other block is skipped.
        foreach (var section in ReportLayout.Build(r))
            foreach (var block in section.Blocks)
                switch (block)
                {
                    case ReportKeyValues kv:
                        foreach (var (key, value) in kv.Rows) Row(section.Title, key, value);
                        break;
                    // Item is the first cell, or for Recovery statistics the first two joined by "
                    // — ". Value pairs each later header with its cell. For example, headers
                    // [Name, Files, Size] and cells [vm1, 3, 10 GB] give item "vm1" and value
                    // "Files: 3 | Size: 10 GB". Zip stops at the shorter of headers and cells.
                    case ReportTable t when section.Title is "Virtual Machines" or "Dynamic/log disks" or "Recovery statistics":
                        foreach (var cells in t.Rows)
                            Row(section.Title,
                                cells[0] + (section.Title == "Recovery statistics" ? " — " + cells[1] : ""),
                                string.Join(" | ", t.Headers.Zip(cells).Skip(1).Select(p => p.First + ": " + p.Second)));
                        break;
                    case ReportParagraph p when section.Title is "Issues" or "Warnings":
                        // Leading bullets and spaces are stripped, and the item column stays
                        // empty.
                        Row(section.Title, "", p.Text.TrimStart('•', ' '));
                        break;
                }
        return b.ToString();
    }

    /// <summary>Every retained object on one row, by the category it sits
    /// in; columns the raw scan has no value for stay empty.</summary>
    public static string ObjectsCsv(CaseReport r)
    {
        // Category, source, name, type and error go through Csv; status and confidence are
        // appended unquoted. Offset and length use the invariant culture so digits do not vary
        // with locale, and a null value leaves an empty cell.
        var b = new StringBuilder("Category,Source,Name,Type,Status,Confidence,Offset,Length,Error\r\n");
        void Group(string category, IEnumerable<ReportObject> items)
        {
            foreach (var c in items)
                b.Append(Csv(category)).Append(',').Append(Csv(c.Source)).Append(',')
                    .Append(Csv(c.Object.Name)).Append(',').Append(Csv(c.Object.Type)).Append(',')
                    .Append(ReportLayout.Status(c.Object.Status)).Append(',')
                    .Append(c.Object.Confidence).Append(',')
                    .Append(c.Object.Offset?.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(c.Object.Length?.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Csv(c.Object.Error)).Append("\r\n");
        }
        // Rows are grouped in this category order, matching the JSON lists.
        Group("Recoverable", r.RecoverableObjects);
        Group("Unverified", r.UnverifiedObjects);
        Group("Corrupted", r.CorruptedObjects);
        return b.ToString();
    }

    public static string Csv(string? s) => CsvText.Cell(s);

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional fields directly.
    /// </summary>
    internal static string EncodeHtml(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>The logo, embedded in the HTML report as a base64 data URI.
    /// Null when the resource is missing; the report then renders without
    /// it.</summary>
    private static byte[]? logoBytes;
    public static byte[]? LogoBytes()
    {
        // Only a successful read is cached; when the resource is missing, null is returned
        // uncached and the lookup repeats on each call.
        if (logoBytes != null) return logoBytes;
        using var resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("BelviDor.Reports.Resources.VBK-Logo-Light.eps");
        if (resource == null) return null;
        using var ms = new MemoryStream();
        resource.CopyTo(ms);
        // The assignment stores the bytes in the cache and returns them in one step.
        return logoBytes = ms.ToArray();
    }

    /// <summary>The report as one standalone HTML file with the same
    /// sections as the PDF, readable in any browser with no extra
    /// files.</summary>
    public static string ToHtml(CaseReport r)
    {
        var sb = new StringBuilder();
        // The declared charset matches the BOM-less UTF-8 encoding WriteAll uses for HTML.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        var logo = LogoBytes();
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
            .Append($"<title>{EncodeHtml(ReportLayout.Product)} {EncodeHtml(ReportLayout.ReportKind)}</title></head><body><header>")
            .Append($"<div class=\"t1\">{EncodeHtml(ReportLayout.Heading)}</div><p class=\"meta\">Generated {ReportLayout.Date(r.Generated)}<br>" +
                $"Version {EncodeHtml(r.SoftwareVersion)} · Licence Edition: {EncodeHtml(r.LicenseEdition)}</p>");
        // The logo is inlined as base64, so the page needs no file beside it.
        if (logo != null)
            sb.Append($"<img class=\"logo\" alt=\"{EncodeHtml("Logo")}\" src=\"data:image/eps;base64,{Convert.ToBase64String(logo)}\">");
        sb.Append("</header>");
        foreach (var section in ReportLayout.Build(r))
        {
            sb.Append($"<h2>{EncodeHtml(section.Title)}</h2>");
            foreach (var block in section.Blocks)
                switch (block)
                {
                    case ReportParagraph p:
                        // The paragraph kind picks the element, and any unrecognised kind renders
                        // as a plain paragraph.
                        sb.Append(p.Kind switch
                        {
                            ReportLayout.KindVerdict => $"<div class=\"verdict\">{EncodeHtml(p.Text)}</div>",
                            ReportLayout.KindIssue => $"<p class=\"issue\">{EncodeHtml(p.Text)}</p>",
                            _ => $"<p>{EncodeHtml(p.Text)}</p>"
                        });
                        break;
                    case ReportKeyValues kv:
                        sb.Append("<table class=\"kv\">");
                        foreach (var (key, value) in kv.Rows)
                            sb.Append($"<tr><td class=\"k\">{EncodeHtml(key)}</td><td>{EncodeHtml(value)}</td></tr>");
                        sb.Append("</table>");
                        break;
                    case ReportTable t:
                        sb.Append("<table class=\"dt\"><tr>");
                        // Numeric is indexed by column, so it must be at least as long as the
                        // headers and every row.
                        for (int h = 0; h < t.Headers.Length; h++)
                            sb.Append(t.Numeric[h] ? "<th class=\"n\">" : "<th>")
                              .Append(EncodeHtml(t.Headers[h])).Append("</th>");
                        sb.Append("</tr>");
                        // IndexOf returns -1 when there is no Object column, so no cell index
                        // matches it.
                        var objectCol = Array.IndexOf(t.Headers, "Object");
                        foreach (var cells in t.Rows)
                        {
                            sb.Append("<tr>");
                            for (int i = 0; i < cells.Length; i++)
                            {
                                // A numeric column takes class "n" even if it is also the Object
                                // column.
                                var cls = t.Numeric[i] ? "n"
                                    : i == objectCol ? cells[i]
                                    : null;
                                sb.Append(cls == null ? "<td>" : "<td class=\"" + EncodeHtml(cls) + "\">")
                                  .Append(EncodeHtml(cells[i])).Append("</td>");
                            }
                            sb.Append("</tr>");
                        }
                        sb.Append("</table>");
                        // The table's overflow note is printed after the table, styled like an
                        // issue.
                        if (t.Overflow != null) sb.Append($"<p class=\"issue\">{EncodeHtml(t.Overflow)}</p>");
                        break;
                }
        }
        // The footer texts are HTML-encoded like every other layout string.
        sb.Append($"<footer>{EncodeHtml(ReportLayout.FooterGenerated)} · {EncodeHtml(ReportLayout.FooterGeneratedAt)}" +
            $" · {EncodeHtml(ReportLayout.FooterEdition)}</footer></body></html>");
        return sb.ToString();
    }

}
