/*
 * Holds the UI's session data: the opened backup summary, the selected disk, the current and
 * recent jobs, an analysis report and editable case details. CaseDetails turns null input into
 * empty strings, and ToInfo builds a CaseInfo from trimmed fields, returning null when the result
 * is empty. SessionState exposes the case details and the recent-jobs collection as fixed
 * instances, while the other values are replaced through their setters.
 */
using System.Collections.ObjectModel;
using BelviDor.Reports;
using BelviDor.Vbk.Analysis;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// The nullable date, counts and byte totals may be left null, unlike FileSize and the string
/// fields.
/// </summary>
public sealed record BackupSummary(
    string Path,
    long FileSize,
    string BackupType,
    DateTime? BackupDate,
    int? VmCount,
    int? VirtualDiskCount,
    long? RecoverableBytes,
    long? CorruptedBytes,
    string RecoveryStatus);

public sealed record SelectedDisk(
    string BackupPath,
    string VmFolder,
    string DiskFile);

public sealed class CaseDetails : ObservableObject
{
    private string _customerName = string.Empty;
    private string _company = string.Empty;
    private string _caseNumber = string.Empty;
    private string _email = string.Empty;
    private string _phone = string.Empty;
    private string _technician = string.Empty;
    private string _notes = string.Empty;

    /// <summary>
    /// Each setter maps null to string.Empty, so these getters never return null and Nullable never
    /// receives null.
    /// </summary>
    public string CustomerName { get => _customerName; set => Set(ref _customerName, value ?? string.Empty); }
    public string Company { get => _company; set => Set(ref _company, value ?? string.Empty); }
    public string CaseNumber { get => _caseNumber; set => Set(ref _caseNumber, value ?? string.Empty); }
    public string Email { get => _email; set => Set(ref _email, value ?? string.Empty); }
    public string Phone { get => _phone; set => Set(ref _phone, value ?? string.Empty); }
    public string Technician { get => _technician; set => Set(ref _technician, value ?? string.Empty); }
    public string Notes { get => _notes; set => Set(ref _notes, value ?? string.Empty); }

    /// <summary>Returns a populated <see cref="CaseInfo"/> or <c>null</c> when every field is empty.</summary>
    public CaseInfo? ToInfo()
    {
        // Each field passes through Nullable, so whitespace-only input becomes null and "  Acme "
        // becomes "Acme".
        var info = new CaseInfo(
            Nullable(CustomerName),
            Nullable(Company),
            Nullable(CaseNumber),
            Nullable(Email),
            Nullable(Phone),
            Nullable(Technician),
            Nullable(Notes));

        return info.IsEmpty ? null : info;
    }

    public void Clear()
    {
        // The chained assignment runs right to left, and every property is set through its own
        // setter.
        CustomerName = Company = CaseNumber = Email = Phone = Technician = Notes = string.Empty;
    }

    internal static string? Nullable(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public sealed class SessionState : ObservableObject
{
    private BackupSummary? _backup;
    private JobSummary? _currentJob;
    private SelectedDisk? _selectedDisk;
    private AnalysisReport? _analysis;
    /// <summary>
    /// Created once and never reassigned, so callers edit this instance and never swap in a new
    /// one.
    /// </summary>
    private readonly CaseDetails _case = new();
    /// <summary>
    /// Also fixed for the session's lifetime, so callers add or remove items and never replace the
    /// collection.
    /// </summary>
    private readonly ObservableCollection<JobSummary> _recentJobs = new();

    public AnalysisReport? Analysis { get => _analysis; set => Set(ref _analysis, value); }
    public CaseDetails Case => _case;
    public SelectedDisk? SelectedDisk { get => _selectedDisk; set => Set(ref _selectedDisk, value); }
    public BackupSummary? Backup { get => _backup; set => Set(ref _backup, value); }
    public JobSummary? CurrentJob { get => _currentJob; set => Set(ref _currentJob, value); }
    public ObservableCollection<JobSummary> RecentJobs => _recentJobs;
}
