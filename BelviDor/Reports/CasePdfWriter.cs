/*
 * Turns a CaseReport into an A4 PDF. Save registers fonts, has Build assemble a MigraDoc document,
 * renders it with PDFsharp, stamps the PDF metadata and writes a new file. Build sets styles, the
 * header, the footer, an optional logo and a title block. It then walks the sections from
 * ReportLayout.Build and sends each block, by its runtime type, to inline paragraph code,
 * RenderKeyValues or RenderTable. Both table helpers size their columns from one shared content
 * width and pass cell text through Soften so that long unbroken values can wrap.
 */
namespace BelviDor.Reports;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>
/// Renders a CaseReport into a PDF (MigraDoc DOM + PDFsharp). Sections and blocks come from
/// ReportLayout.
/// </summary>
public static class CasePdfWriter
{
    /// <summary>
    /// Shared palette: Good, Bad and Warn colour Result cells, NoteFill shades verdict notes, and
    /// Rule draws heading and row underlines.
    /// </summary>
    private static readonly Color Blue = new(0x00, 0x78, 0xD4);
    private static readonly Color Ink = new(0x11, 0x13, 0x18);
    private static readonly Color Muted = new(0x5F, 0x66, 0x70);
    private static readonly Color Rule = new(0xD5, 0xD9, 0xDF);
    private static readonly Color TableHead = new(0xF3, 0xF4, 0xF6);
    private static readonly Color NoteFill = new(0xE5, 0xF1, 0xFB);
    private static readonly Color Good = new(0x10, 0x7C, 0x41);
    private static readonly Color Bad = new(0xC4, 0x2B, 0x1C);
    private static readonly Color Warn = new(0xB4, 0x5F, 0x06);

    private const string FontName = "Segoe UI";

    /// <summary>
    /// Builds the document, renders it and writes the PDF to <paramref name="path"/>; throws
    /// <c>IOException</c> if the target file already exists.
    /// </summary>
    public static void Save(CaseReport report, string path)
    {
        // Fonts must be resolvable before rendering, because the renderer measures text with
        // FontName.
        FontResolution.WindowsFontResolver.EnsureRegistered();
        var renderer = new PdfDocumentRenderer { Document = Build(report) };
        renderer.RenderDocument();
        // The metadata is set on the PDF produced by RenderDocument, so these assignments have to
        // come after the render call.
        renderer.PdfDocument.Info.Title = "Recovery case report";
        renderer.PdfDocument.Info.Author = "AS VBK Recovery Studio";
        renderer.PdfDocument.Info.Creator = "AS VBK Recovery Studio " + report.SoftwareVersion;
        // A null Case, a null number or an empty number all fall back to the generic subject.
        renderer.PdfDocument.Info.Subject = report.Case?.CaseNumber is { Length: > 0 } number ? "Atomic custody report for case " + number : "Recovery case report";
        using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write);
        // closeStream is false because the using declaration already owns and disposes the stream.
        renderer.PdfDocument.Save(stream, closeStream: false);
    }

    /// <summary>
    /// Builds the MigraDoc document for the report.
    /// </summary>
    public static Document Build(CaseReport r)
    {
        var document = new Document();
        document.Info.Title = "Recovery case report";
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = FontName;
        normal.Font.Size = 9;
        normal.Font.Color = Ink;
        // The style is applied by name to each section title below; KeepWithNext stops a title
        // from being stranded at the foot of a page.
        var heading = document.Styles["Heading2"]!;
        heading.Font.Size = 12;
        heading.Font.Bold = true;
        heading.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.Borders.Bottom.Width = 0.5;
        heading.ParagraphFormat.Borders.Bottom.Color = Rule;
        heading.ParagraphFormat.Borders.DistanceFromBottom = 2;
        Section section = document.AddSection();
        PageSetup page = section.PageSetup;
        page.PageFormat = PageFormat.A4;
        page.TopMargin = Unit.FromCentimeter(2.2);
        page.BottomMargin = Unit.FromCentimeter(2.0);
        page.RightMargin = page.LeftMargin = Unit.FromCentimeter(1.8);
        page.HeaderDistance = Unit.FromCentimeter(0.9);
        page.FooterDistance = Unit.FromCentimeter(0.8);
        // 21.0 cm is the A4 width, so content is 17.4 cm, about 493.2 pt. Every column width is a
        // fraction of this value.
        var contentWidth = Unit.FromCentimeter(21.0 - 1.8 - 1.8).Point; // 17.4 cm

        // Header and footer with page numbering.
        Paragraph head = section.Headers.Primary.AddParagraph("AS VBK Recovery Studio  |  Case report");
        head.Format.Font.Size = 7.5;
        head.Format.Font.Color = Muted;
        Paragraph foot = section.Footers.Primary.AddParagraph();
        foot.Format.Font.Size = 7.5;
        foot.Format.Font.Color = Muted;
        foot.AddText("AS VBK Recovery Studio - Page ");
        foot.AddPageField();
        foot.AddText(" of ");
        foot.AddNumPagesField();

        // Without logo bytes, no image is added and the title block starts the page.
        var logo = CaseReportWriter.LogoBytes();
        if (logo is not null)
        {
            // MigraDoc reads the image from the bytes through the ImageSharp source.
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
            Image image = section.AddImage(ImageSource.FromBinary("logo", () => logo));
            image.Width = Unit.FromCentimeter(3.4);
            image.LockAspectRatio = true;
        }

        Paragraph kicker = section.AddParagraph("AS VBK Recovery Studio");
        kicker.Format.Font.Color = Blue;
        kicker.Format.Font.Bold = true;
        kicker.Format.Font.Size = 10;
        kicker.Format.SpaceBefore = Unit.FromPoint(10);
        // A missing or empty case number shows a visible placeholder instead of a blank title.
        Paragraph caseNumber = section.AddParagraph(r.Case?.CaseNumber is { Length: > 0 } number ? number : "UNVERIFIED CASE");
        caseNumber.Format.Font.Size = 20;
        caseNumber.Format.Font.Bold = true;
        section.AddParagraph("Recovery case report").Format.Font.Size = 13;
        Paragraph metadata = section.AddParagraph(
            $"Generated {ReportLayout.Date(r.Generated)}   |   Software {r.SoftwareVersion}   |   {r.LicenseEdition}");
        metadata.Format.Font.Color = Muted;
        metadata.Format.SpaceAfter = Unit.FromPoint(4);
        metadata.Format.Borders.Bottom.Width = 2;
        metadata.Format.Borders.Bottom.Color = Blue;
        metadata.Format.Borders.DistanceFromBottom = 6;

        // Sections and blocks appear in the order ReportLayout returns them. A block of any type
        // not matched below is skipped without output.
        foreach (var reportSection in ReportLayout.Build(r))
        {
            section.AddParagraph(reportSection.Title, "Heading2");
            foreach (var block in reportSection.Blocks)
            {
                switch (block)
                {
                    // This verdict pattern must stay above the general ReportParagraph case, or
                    // that case would catch verdicts first.
                    case ReportParagraph { Kind: ReportLayout.KindVerdict } note:
                        Paragraph noteParagraph = section.AddParagraph(note.Text);
                        noteParagraph.Format.Shading.Color = NoteFill;
                        noteParagraph.Format.Borders.Distance = 5;
                        // The border takes the fill colour, so it stays invisible while Distance
                        // pads the shaded box.
                        noteParagraph.Format.Borders.Color = NoteFill;
                        noteParagraph.Format.Font.Size = 10;
                        noteParagraph.Format.SpaceAfter = Unit.FromPoint(4);
                        break;
                    case ReportParagraph plain:
                        Paragraph paragraph = section.AddParagraph(plain.Text);
                        if (plain.Kind == ReportLayout.KindIssue)
                        {
                            paragraph.Format.Font.Color = Muted;
                            paragraph.Format.Font.Size = 8;
                        }

                        paragraph.Format.SpaceAfter = Unit.FromPoint(2);
                        break;
                    case ReportKeyValues keyValues:
                        RenderKeyValues(section, keyValues, contentWidth);
                        break;
                    case ReportTable table:
                        RenderTable(section, table, contentWidth);
                        // The overflow note is printed under the table only when the layout set
                        // one.
                        if (table.Overflow is not null)
                        {
                            Paragraph marker = section.AddParagraph(table.Overflow);
                            marker.Format.Font.Color = Muted;
                            marker.Format.Font.Size = 8;
                        }

                        break;
                }
            }
        }

        return document;
    }

    /// <summary>Label/value table: labels in Muted on the left, values in Ink on the right.</summary>
    private static void RenderKeyValues(Section section, ReportKeyValues block, double contentWidth)
    {
        Table table = section.AddTable();
        table.Borders.Bottom.Width = 0;
        // The 30/70 split gives about 148.0 pt for labels and 345.3 pt for values. Only the values
        // are softened.
        table.AddColumn(Unit.FromPoint(contentWidth * 0.30));
        table.AddColumn(Unit.FromPoint(contentWidth * 0.70));
        foreach (var (label, value) in block.Rows)
        {
            Row row = table.AddRow();
            row.Borders.Bottom.Width = 0.25;
            row.Borders.Bottom.Color = Rule;
            row.TopPadding = row.BottomPadding = 1.5;
            row.Cells[0].AddParagraph(label).Format.Font.Color = Muted;
            row.Cells[1].AddParagraph(Soften(value));
        }
    }

    private static void RenderTable(Section section, ReportTable block, double contentWidth)
    {
        Table table = section.AddTable();
        // Widths are relative weights. For widths {1, 3} the columns get 493.2 × 1/4 ≈ 123.3 pt
        // and 493.2 × 3/4 ≈ 369.9 pt. Widths and Numeric need at least as many entries as Headers.
        var totalWidth = block.Widths.Sum();
        for (var c = 0; c < block.Headers.Length; c++)
        {
            Column column = table.AddColumn(Unit.FromPoint(contentWidth * block.Widths[c] / totalWidth));
            column.Format.Alignment = block.Numeric[c] ? ParagraphAlignment.Right : ParagraphAlignment.Left;
        }

        Row header = table.AddRow();
        // A heading-format row is repeated at the top of each page when the table breaks across
        // pages.
        header.HeadingFormat = true;
        header.Shading.Color = TableHead;
        header.Format.Font.Bold = true;
        header.Format.Font.Size = 8;
        header.TopPadding = header.BottomPadding = 2;
        for (var c = 0; c < block.Headers.Length; c++)
        {
            header.Cells[c].AddParagraph(block.Headers[c]);
        }

        // The lookup is exact and case-sensitive. It returns -1 when there is no "Result" header,
        // so no cell gets status colouring.
        var resultColumn = Array.IndexOf(block.Headers, "Result");
        foreach (var cells in block.Rows)
        {
            Row row = table.AddRow();
            row.Format.Font.Size = 8;
            row.Borders.Bottom.Width = 0.25;
            row.Borders.Bottom.Color = Rule;
            row.TopPadding = row.BottomPadding = 1.5;
            // Cells beyond the header count are dropped, and a short row leaves its trailing cells
            // empty.
            for (var c = 0; c < cells.Length && c < block.Headers.Length; c++)
            {
                Paragraph paragraph = row.Cells[c].AddParagraph(Soften(cells[c]));
                if (c == resultColumn)
                {
                    paragraph.Format.Font.Bold = true;
                    // Only these exact strings get a colour; any other value keeps the normal Ink
                    // colour.
                    paragraph.Format.Font.Color = cells[c] switch
                    {
                        "Verified" or "Verified read" => Good,
                        "Unverified" => Bad,
                        "Partial" => Warn,
                        _ => Ink
                    };
                }
            }
        }
    }

    // Inserts zero-width break opportunities into long values such as paths and SHA-256 hashes.
    private static string Soften(string value)
    {
        // Values under 24 characters are returned unchanged.
        if (value.Length < 24)
        {
            return value;
        }

        // The extra 16 is only an initial capacity; the builder grows if more breaks are inserted.
        var softened = new System.Text.StringBuilder(value.Length + 16);
        var run = 0;
        foreach (var character in value)
        {
            softened.Append(character);
            // Whitespace already lets a line break there, so it resets the count of characters
            // without a break.
            run = char.IsWhiteSpace(character) ? 0 : run + 1;
            // A break goes after each path or number separator, or after 28 characters with no
            // break. A 64-character hash has no separators, so it gets breaks after characters 28
            // and 56.
            if (character is '\\' or '/' or '.' or '-' or '_' or ',' || run >= 28)
            {
                // U+200B is a zero-width space. It lets the renderer wrap at this point without
                // adding visible text.
                softened.Append('\u200B');
                run = 0;
            }
        }

        return softened.ToString();
    }
}
