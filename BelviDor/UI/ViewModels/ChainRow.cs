namespace BelviDor.UI.ViewModels;

/// <summary>Строка таблицы файлов цепочки: один файл, его роль, точка времени и состояние.</summary>
/// <param name="Group">Группа: задание из VBM либо папка.</param>
/// <param name="FileName">Имя файла.</param>
/// <param name="Kind">Тип файла в цепочке.</param>
/// <param name="PointTime">Время этой точки.</param>
/// <param name="TimeSource">Как получено время.</param>
/// <param name="Status">Файл на месте или нет.</param>
/// <param name="RestorePoint">Можно восстановиться на эту точку.</param>
/// <param name="Detail">Подробность: чего не хватает или что заблокировано.</param>
public sealed record ChainRow(
    string Group,
    string FileName,
    string Kind,
    string PointTime,
    string TimeSource,
    string Status,
    string RestorePoint,
    string Detail
);
