using System.Linq;

namespace BelviDor.Reports;

/// <summary>
/// Optional details stamped onto a report: who the customer is, which case or
/// ticket number, where to reach them, which technician ran the job and any
/// notes worth keeping with the file.
///
/// Every field is optional and the whole set is optional — a report without a
/// case still reads cleanly, because the writers skip the case block when
/// nothing has been entered.
/// </summary>
public sealed record CaseInfo(
    string? CustomerName = null,
    string? Company = null,
    string? CaseNumber = null,
    string? Email = null,
    string? Phone = null,
    string? Technician = null,
    string? Notes = null)
{
    /// <summary>True when nothing has been entered.</summary>
    public bool IsEmpty =>
        new[] { CustomerName, Company, CaseNumber, Email, Phone, Technician, Notes }
            .All(string.IsNullOrWhiteSpace);
}
