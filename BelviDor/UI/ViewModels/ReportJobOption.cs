namespace BelviDor.UI.ViewModels;

/// <summary>
/// Пункт выбора задания для отчёта: задание сессии и признак его включения в отчёт.
/// </summary>
public sealed class ReportJobOption(JobRowViewModel row, bool included) : ObservableObject
{
    /// <summary>
    /// The included flag is held here rather than on the row, so unticking a job for the report
    /// leaves the session's job untouched.
    /// </summary>
    private bool included = included;

    /// <summary>Задание сессии.</summary>
    public JobRowViewModel Row { get; } = row;

    /// <summary>Короткий id.</summary>
    public string Id => Row.Id;

    /// <summary>Операция.</summary>
    public string Operation => Row.Operation;

    /// <summary>Имя источника.</summary>
    public string SourceName => Row.SourceName;

    /// <summary>Статус.</summary>
    public string Status => Row.Status;

    /// <summary>Когда закончено (локально).</summary>
    public string Finished => Row.Job.Finished?.ToString("yyyy-MM-dd HH:mm") ?? "—";

    /// <summary>Восстановлено.</summary>
    public string Recovered => Row.Recovered;

    /// <summary>Включить это задание в отчёт.</summary>
    public bool IsIncluded
    {
        get => included;
        set => Set(ref included, value, nameof(IsIncluded));
    }
}
