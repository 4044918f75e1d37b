namespace BelviDor.Reports;

/// <summary>
/// The tool's name as the reports print it: the product, what this report is, and the report's
/// heading.
/// </summary>
public static class ToolName
{
    public const string Product = "AS VBK Recovery Studio";

    public const string ReportKind = "Case report";

    public const string Heading = "Recovery case report";
}
