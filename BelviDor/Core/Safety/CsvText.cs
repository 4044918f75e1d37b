namespace BelviDor.Core.Safety;

public static class CsvText
{
    /// <summary>
    /// One CSV cell: null gives an empty cell; text starting with = + - @ or a tab is prefixed with
    /// ' so a spreadsheet does not run it as a formula; a cell holding a comma, quote or line break is
    /// quoted, with quotes doubled.
    /// </summary>
    public static string Cell(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if ("=+-@\t\r".Contains(s[0])) s = "'" + s;
        return s.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
