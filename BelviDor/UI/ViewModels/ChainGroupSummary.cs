namespace BelviDor.UI.ViewModels;

/// <summary>Итог разбора цепочки одного задания в таблице вкладки «Цепочка бэкапов».</summary>
/// <param name="Name">Название задания из VBM либо имя папки.</param>
/// <param name="Folder">Папка с файлами.</param>
/// <param name="Source">Источник привязки: VBM либо имена файлов.</param>
/// <param name="Files">Файлов всего.</param>
/// <param name="Available">Доступных точек восстановления.</param>
/// <param name="Missing">Файлов, которых нет в папке.</param>
/// <param name="Damaged">Повреждённых файлов.</param>
public sealed record ChainGroupSummary(
    string Name,
    string Folder,
    string Source,
    int Files,
    int Available,
    int Missing,
    int Damaged
);
