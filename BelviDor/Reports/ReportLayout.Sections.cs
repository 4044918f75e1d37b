/*
 * Turns one CaseReport into the ordered list of titled sections that make up a report, where each
 * section holds key-value lists, paragraphs or tables. Build reads the report's case details,
 * source data, analysis facts, VMs, disks, statistics, objects and messages, and adds one section
 * per topic in a fixed order. Object lists go through Objects and error or warning lines go
 * through Problems; both cap their output at MaxTableRows and add a count of what was left out.
 * All visible text comes from StringTable lookups, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelviDor.Core.Results;
using BelviDor.Utilities;
using BelviDor.Vbk.Analysis;
using Strings.Localization;

namespace BelviDor.Reports;

/// <summary>
/// Defines what a report contains, once; each writer only decides how to draw these blocks.
/// </summary>
public static partial class ReportLayout
{
    /// <summary>
    /// Cap on table rows per table. Longer tables are truncated with a note.
    /// </summary>
    public const int MaxTableRows = 1000;

    /// <summary>
    /// Maps each of the four named statuses to its own label; any other RecoveryStatus value falls
    /// through to the default label. Objects uses this for its status column.
    /// </summary>
    public static string Status(RecoveryStatus s) => s switch
    {
        RecoveryStatus.Recovered => StringTable.StringAt118(),
        RecoveryStatus.Partial => StringTable.StringAt119(),
        RecoveryStatus.Corrupted => StringTable.StringAt142(),
        RecoveryStatus.Skipped => StringTable.StringAt121(),
        _ => StringTable.StringAt122(),
    };

    /// <summary>
    /// A null date prints the shared placeholder. A set date is formatted with the invariant
    /// culture, so the text does not change with the machine's locale.
    /// </summary>
    public static string Date(DateTime? d) =>
        d?.ToString(StringTable.StringAt124(), CultureInfo.InvariantCulture) ?? StringTable.StringAt125();

    /// <summary>
    /// Treats null, empty and whitespace-only values alike, so a field holding only spaces shows
    /// the same placeholder as a missing one.
    /// </summary>
    private static string OrPlaceholder(string? s) => string.IsNullOrWhiteSpace(s) ? StringTable.StringAt125() : s;

    /// <summary>
    /// Builds a fresh list on each call. The order of the Add calls below is the order of the
    /// sections, and most sections are added whether or not they have data.
    /// </summary>
    public static IReadOnlyList<ReportSection> Build(CaseReport r)
    {
        // May be null. A null analysis swaps the backup facts for a single paragraph and changes
        // the empty-list text of the VM and disk sections.
        var report = r.EffectiveAnalysis;
        var sections = new List<ReportSection>();

        // Case details come first, before the results themselves, so the reader
        // knows whose case it is before they read what was recovered. Omitted
        // entirely when nothing was entered.
        var info = r.Case;
        if (info != null && !info.IsEmpty)
        {
            sections.Add(new ReportSection(StringTable.StringAt236(), new ReportBlock[]
            {
                new ReportKeyValues(new (string, string)[]
                {
                    (StringTable.StringAt237(), OrPlaceholder(info.CustomerName)),
                    (StringTable.StringAt33(), OrPlaceholder(info.Company)),
                    (StringTable.StringAt34(), OrPlaceholder(info.CaseNumber)),
                    (StringTable.StringAt35(), OrPlaceholder(info.Email)),
                    (StringTable.StringAt36(), OrPlaceholder(info.Phone)),
                    (StringTable.StringAt37(), OrPlaceholder(info.Technician)),
                    (StringTable.StringAt38(), OrPlaceholder(info.Notes)),
                }),
            }));
        }

        // The summary section is added unconditionally, even when no case details or analysis
        // exist.
        sections.Add(new(StringTable.StringAt196(), new ReportBlock[] { new ReportParagraph(r.Summary, StringTable.StringAt139()) }));

        // A known source size shows the human-readable size followed by the exact byte count, both
        // formatted from the same value. A null size shows only the placeholder.
        var detail = new List<(string, string)>
        {
            (StringTable.StringAt238(), OrPlaceholder(r.SourcePath)),
            (StringTable.StringAt239(), r.SourceSize is { } size
                ? ByteSize.Format(size) + StringTable.StringAt50() + size.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture) + StringTable.StringAt52()
                : StringTable.StringAt125()),
            (StringTable.StringAt240(), Date(r.AnalysisDate)),
            (StringTable.StringAt241(), Date(r.Generated)),
            (StringTable.StringAt242(), StringTable.StringAt243()),
        };
        sections.Add(new(StringTable.StringAt238(), new ReportBlock[] { new ReportKeyValues(detail) }));

        if (report != null)
        {
            // The failed and encrypted flags are three-state: true, false and null each pick a
            // different label. The format version gets one of two suffixes depending on
            // HeaderAssumed, and a null version shows the placeholder.
            var facts = new List<(string, string)>
            {
                (StringTable.StringAt244(), AnalysisReportWriter.Label(report.Outcome) + StringTable.StringAt60() + report.OutcomeText),
                (StringTable.StringAt62(), OrPlaceholder(report.BackupType)),
                (StringTable.StringAt63(), OrPlaceholder(report.JobName)),
                (StringTable.StringAt64(), OrPlaceholder(report.VmName)),
                (StringTable.StringAt65(), Date(report.BackupDate)),
                (StringTable.StringAt245(), report.JobRecordedAsFailed == true ? StringTable.StringAt66() : report.JobRecordedAsFailed == false ? StringTable.StringAt67() : StringTable.StringAt68()),
                (StringTable.StringAt70(), report.BackupEncrypted == true ? StringTable.StringAt66() : report.BackupEncrypted == false ? StringTable.StringAt67() : StringTable.StringAt68()),
                (StringTable.StringAt71(), (report.FormatVersion is { } fv ? fv.ToString(CultureInfo.InvariantCulture) + (report.HeaderAssumed ? StringTable.StringAt73() : StringTable.StringAt72()) : StringTable.StringAt125())),
                (StringTable.StringAt74(), report.BlockSize is { } bs ? ByteSize.Format(bs) : StringTable.StringAt125()),
                (StringTable.StringAt76(), report.StoredBlocks.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture)),
            };
            // The repairs row exists only when at least one repair was recorded; all repairs share
            // that single row, joined by a separator.
            if (report.Repairs.Count > 0)
            {
                facts.Add((StringTable.StringAt246(), string.Join(StringTable.StringAt201(), report.Repairs)));
            }
            sections.Add(new(StringTable.StringAt247(), new ReportBlock[] { new ReportKeyValues(facts) }));
        }
        else
        {
            // Uses the same title as the facts section, so this section is present in both cases
            // and only its content differs.
            sections.Add(new(StringTable.StringAt247(), new ReportBlock[]
            {
                new ReportParagraph(StringTable.StringAt248(), StringTable.StringAt140()),
            }));
        }

        var vms = r.Vms;
        // With no VMs, the paragraph text still tells the reader whether analysis was missing or
        // simply found nothing. In the table, the width and flag arrays have one entry per header
        // cell, so all four arrays must change together when a column is added.
        sections.Add(new(StringTable.StringAt198(), vms.Count == 0
            ? new ReportBlock[] { new ReportParagraph(report == null ? StringTable.StringAt253() : StringTable.StringAt252(), StringTable.StringAt140()) }
            : new ReportBlock[]
            {
                new ReportTable(
                    new[] { StringTable.StringAt64(), StringTable.StringAt249(), StringTable.StringAt250(), StringTable.StringAt251() },
                    new[] { 3, 3, 1, 1.2 },
                    new[] { false, false, true, true },
                    vms.Select(v => new[] { OrPlaceholder(v.VmName), v.FolderName, v.Files.ToString(CultureInfo.InvariantCulture), v.ChangeSets.ToString(CultureInfo.InvariantCulture) }).ToList()),
            }));

        // Per-disk detail. A changed-sector disk is flagged in the notes column
        // unless it has a problem of its own.
        var disks = r.Disks;
        // Disk sizes are cast to long before formatting, and a missing full disk size shows the
        // placeholder. The widths and flags run parallel to the six headers.
        sections.Add(new(StringTable.StringAt199(), disks.Count == 0
            ? new ReportBlock[] { new ReportParagraph(report == null ? StringTable.StringAt253() : StringTable.StringAt258(), StringTable.StringAt140()) }
            : new ReportBlock[]
            {
                new ReportTable(
                    new[] { StringTable.StringAt64(), StringTable.StringAt254(), StringTable.StringAt255(), StringTable.StringAt256(), StringTable.StringAt257(), StringTable.StringAt38() },
                    new[] { 2.2, 2.6, 1.3, 1.3, 1.2, 2.4 },
                    new[] { false, false, true, true, true, false },
                    disks.Select(d => new[]
                    {
                        d.VirtualMachine, d.Name, ByteSize.Format((long)d.Size),
                        d.FullDiskSize is { } f ? ByteSize.Format((long)f) : StringTable.StringAt125(),
                        d.StoredBlocks.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture),
                        d.Problem ?? (d.IsChangeSet ? StringTable.StringAt374() : StringTable.StringAt72()),
                    }).ToList()),
            }));

        var stats = r.Statistics;
        var statBlocks = new List<ReportBlock>();
        // With no statistics the section holds only this paragraph, with no totals and no table.
        if (stats.Count == 0)
        {
            statBlocks.Add(new ReportParagraph(StringTable.StringAt259(), StringTable.StringAt140()));
        }
        else
        {
            // Recoverable bytes are shown only when at least one job was verified; otherwise a
            // fixed label replaces the number. The two object counts repeat the sizes of the
            // object lists shown later.
            statBlocks.Add(new ReportKeyValues(new (string, string)[]
            {
                (StringTable.StringAt260(), r.Jobs.Any(j => j.Verified) ? ByteSize.Format(r.VerifiedRecoverableBytes) : StringTable.StringAt261()),
                (StringTable.StringAt262(), ByteSize.Format(r.UnrecoverableBytes)),
                (StringTable.StringAt263(), r.RecoverableObjects.Count.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture)),
                (StringTable.StringAt264(), r.CorruptedObjects.Count.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture)),
            }));
            // An unverified entry gets a suffix after its good-bytes value, so verified and
            // unverified sizes can be told apart. A null duration shows the placeholder, and the
            // eight widths and flags match the eight headers.
            statBlocks.Add(new ReportTable(
                new[] { StringTable.StringAt265(), StringTable.StringAt266(), StringTable.StringAt267(), StringTable.StringAt268(), StringTable.StringAt269(), StringTable.StringAt270(), StringTable.StringAt271(), StringTable.StringAt272() },
                new[] { 2, 1.7, 1.9, 1.5, 1.4, 1.1, 1.1, 1 },
                new[] { false, false, false, true, true, true, true, true },
                stats.Select(s => new[]
                {
                    s.Source, s.Operation, s.Status,
                    s.Verified ? ByteSize.Format(s.GoodBytes) : ByteSize.Format(s.GoodBytes) + StringTable.StringAt375(),
                    ByteSize.Format(s.FailedBytes),
                    s.GoodBlocks.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture),
                    s.FailedBlocks.ToString(StringTable.StringAt51(), CultureInfo.InvariantCulture),
                    s.Duration?.ToString(StringTable.StringAt311(), CultureInfo.InvariantCulture) ?? StringTable.StringAt125(),
                }).ToList()));

            // After the table, each statistics entry adds one paragraph made from its source and
            // note, in the same order as the table rows.
            foreach (var s in stats)
            {
                statBlocks.Add(new ReportParagraph(s.Source + StringTable.StringAt180() + s.Note + StringTable.StringAt273(), StringTable.StringAt140()));
            }
        }
        sections.Add(new(StringTable.StringAt197(), statBlocks));

        // The recoverable and corrupted sections are always present and show their empty text when
        // there are none. The unverified section appears only when there is at least one
        // unverified object.
        sections.Add(Objects(StringTable.StringAt263(), r.RecoverableObjects, StringTable.StringAt274()));
        if (r.UnverifiedObjects.Count > 0)
        {
            sections.Add(Objects(StringTable.StringAt275(), r.UnverifiedObjects, StringTable.StringAt72()));
        }
        sections.Add(Objects(StringTable.StringAt276(), r.CorruptedObjects, StringTable.StringAt277()));
        // Errors and warnings use the same empty text; each list becomes its own section through
        // Problems.
        sections.Add(Problems(StringTable.StringAt202(), r.Errors, StringTable.StringAt278()));
        sections.Add(Problems(StringTable.StringAt203(), r.Warnings, StringTable.StringAt278()));
        // With no output locations, one row shows the placeholder. Otherwise each path gets a row,
        // and the first row gets a distinct label only when OutputLocation is set. For example,
        // two paths with OutputLocation set give one first-row label and one regular label.
        sections.Add(new(StringTable.StringAt279(), new ReportBlock[] { new ReportKeyValues(r.OutputLocations.Count == 0
            ? new[] { (StringTable.StringAt280(), StringTable.StringAt125()) }
            : r.OutputLocations.Select((p, i) => (i == 0 && r.OutputLocation != null ? StringTable.StringAt378() : StringTable.StringAt377(), p)).ToList()) }));
        // The section title and its first key use the same string, and the version number is
        // appended to a fixed prefix.
        sections.Add(new(StringTable.StringAt58(), new ReportBlock[]
        {
            new ReportKeyValues(new (string, string)[]
            {
                (StringTable.StringAt58(), StringTable.StringAt128() + r.SoftwareVersion),
                (StringTable.StringAt281(), r.LicenseEdition),
                (StringTable.StringAt282(), StringTable.StringAt283()),
                (StringTable.StringAt284(), StringTable.StringAt285()),
            }),
        }));

        return sections;
    }

    /// <summary>
    /// Objects as a table, capped at <see cref="MaxTableRows"/>, with a truncation
    /// notice when rows were left out.
    /// </summary>
    private static ReportSection Objects(string title, IReadOnlyList<ReportObject> items, string empty)
    {
        // An empty list yields a paragraph with the caller's empty text and no table.
        if (items.Count == 0)
        {
            return new ReportSection(title, new ReportBlock[] { new ReportParagraph(empty, StringTable.StringAt140()) });
        }
        // Only the first MaxTableRows items become rows. For example, 1,250 objects produce 1,000
        // rows, in list order.
        var rows = items.Take(MaxTableRows)
            .Select(o => new[]
            {
                o.Object.Name,
                o.Object.Type,
                Status(o.Object.Status),
                o.Object.Confidence.ToString(),
                o.Object.Length is { } len ? ByteSize.Format(len) : StringTable.StringAt125(),
                o.Source,
                o.Object.Error ?? StringTable.StringAt72(),
            })
            .ToList();
        // The note counts the rows that were dropped: 1,250 items give 250 plus a suffix. Exactly
        // 1,000 items give null, so no note is shown.
        var truncated = items.Count > MaxTableRows
            ? (items.Count - MaxTableRows).ToString(StringTable.StringAt51()) + StringTable.StringAt291()
            : null;
        // The seven widths and flags line up with the seven headers, and the truncation text,
        // which may be null, is passed along with the rows.
        return new(title, new ReportBlock[]
        {
            new ReportTable(
                new[] { StringTable.StringAt286(), StringTable.StringAt287(), StringTable.StringAt141(), StringTable.StringAt288(), StringTable.StringAt49(), StringTable.StringAt289(), StringTable.StringAt290() },
                new[] { 3, 1.5, 1.7, 1.4, 1.1, 1.7, 2.4 },
                new[] { false, false, false, false, true, false, false },
                rows,
                truncated),
        });
    }

    /// <summary>Human-readable lines, capped with a truncation notice.</summary>
    private static ReportSection Problems(string title, IReadOnlyList<string> items, string empty)
    {
        // An empty list gives only the empty-text paragraph, so a section with no items never
        // shows a count line.
        if (items.Count == 0)
        {
            return new ReportSection(title, new ReportBlock[] { new ReportParagraph(empty, StringTable.StringAt140()) });
        }
        // Each message becomes its own paragraph with a fixed prefix, capped at MaxTableRows. The
        // explicit ReportBlock return type makes the list hold ReportBlock, so it can be joined
        // with the notice below.
        var taken = items.Take(MaxTableRows).Select(ReportBlock (e) => new ReportParagraph(StringTable.StringAt376() + e, StringTable.StringAt72())).ToList();
        // The notice is added only when the list exceeds the cap. For example, 1,001 messages give
        // 1,000 paragraphs plus a notice counting 1.
        var blocks = taken.Concat(items.Count <= MaxTableRows
            ? Enumerable.Empty<ReportBlock>()
            : new ReportBlock[]
            {
                new ReportParagraph((items.Count - MaxTableRows).ToString(StringTable.StringAt51()) + StringTable.StringAt292(), StringTable.StringAt140()),
            }).ToList();
        return new(title, blocks);
    }

}
