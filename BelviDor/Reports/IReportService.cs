using CommunityToolkit.Mvvm.DependencyInjection;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BelviDor.Reports;

/// <summary>
/// Each overload saves one kind of report; MakePdf defaults to true and MakeJson to false, so a
/// bare call writes only the PDF.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Resolved once, on first access to the interface's static members, from Ioc.Default; the
    /// service must be registered there before that access or GetRequiredService throws, and later
    /// registrations are never seen.
    /// </summary>
    public static IReportService Current { get; } = Ioc.Default.GetRequiredService<IReportService>();

    /// <summary>
    /// Создает отчет в VBK формате
    /// </summary>
    /// <param name="filepath">Путь, по которому будет сохранен отчет на диск.</param>
    /// <param name="data">Информация, необходимая для создания отчета</param>
    /// <param name="MakePdf">Создать отчет в PDF формате(удобен для просмотра и печати на любом компьютере).</param>
    /// <param name="MakeJson">Создать отчет в JSON формате(для внутреннего использования AcronisStudio).</param>
    Task SaveAsync(FileInfo filepath, ReportData data, bool MakeJson = false, bool MakePdf = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохраняет отчет по определенному пути
    /// </summary>
    /// <param name="filepath">Путь, по которому будет сохранен отчет на диск.</param>
    /// <param name="report">Информация, необходимая для создания отчета</param>
    /// <param name="MakePdf">Создать отчет в PDF формате(удобен для просмотра и печати на любом компьютере).</param>
    /// <param name="MakeJson">Создать отчет в JSON формате(для внутреннего использования AcronisStudio).</param>
    Task SaveAsync(FileInfo filepath, ArchiveReport report, bool MakeJson = false, bool MakePdf = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Создает отчет в VBK формате
    /// </summary>
    /// <param name="filepath">Путь, по которому будет сохранен отчет на диск.</param>
    /// <param name="data">Информация, необходимая для создания отчета</param>
    /// <param name="MakePdf">Создать отчет в PDF формате(удобен для просмотра и печати на любом компьютере).</param>
    /// <param name="MakeJson">Создать отчет в JSON формате(для внутреннего использования AcronisStudio).</param>
    Task SaveAsync(FileInfo filepath, RecoveryReportData data, bool MakeJson = false, bool MakePdf = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохраняет отчет по определенному пути
    /// </summary>
    /// <param name="filepath">Путь, по которому будет сохранен отчет на диск.</param>
    /// <param name="report">Информация, необходимая для создания отчета</param>
    /// <param name="MakePdf">Создать отчет в PDF формате(удобен для просмотра и печати на любом компьютере).</param>
    /// <param name="MakeJson">Создать отчет в JSON формате(для внутреннего использования AcronisStudio).</param>
    Task SaveAsync(FileInfo filepath, RecoveryReport report, bool MakeJson = false, bool MakePdf = true, CancellationToken cancellationToken = default);

}
