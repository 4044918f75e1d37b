/*
 * Renders one ScanResult as three texts, then writes them side by side. ToJson serialises a nested
 * anonymous object, ToHtml builds a styled page from case, volume, disk, damage and message
 * sections, and DamageCsv flattens every damage entry. WriteAll creates the folder and writes all
 * three as UTF-8 without a BOM. In HTML, every value passes through HtmlEncodeText or AppendRow,
 * and the damage table there is capped at MaxListedDamage while the CSV lists every entry.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelviDor.Core.Safety;
using BelviDor.Core.Results;
using BelviDor.Core;
using BelviDor.Recovery.Scanning;
using BelviDor.Utilities;
using BelviDor.Vbk.Analysis;
using static Strings.Localization.StringTable;
namespace BelviDor.Reports;

/// <summary>
/// Формирует отчет о сканировании по результату — JSON, HTML и CSV по повреждениям.
/// </summary>
public static class ScanReportWriter
{
	/// <summary>
	/// Enums are written as names, and null members are omitted, which drops Case, jobId and
	/// whichever byte count is null.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() },
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>
	/// Only one of DataBytes and PayloadBytesFound is emitted. With Verified true and GoodBytes
	/// 1000 the JSON has DataBytes 1000 and no PayloadBytesFound, and with Verified false it is the
	/// reverse.
	/// </summary>
	public static string ToJson(ScanResult r, CaseInfo? caseInfo = null,
		string? jobId = null)
=> JsonSerializer.Serialize(new
		{
			Report = StringAt20(), Vendor = StringAt21(), Product = StringAt22(),
			Version = Branding.Version, License = ReportContext.LicenseEdition,
			jobId, Case = caseInfo is { IsEmpty: false } ? caseInfo : null,
			Scan = new
			{
				Kind = ScanKindInfo.Title(r.Kind), Source = r.SourcePath,
				Started = r.Started, Finished = r.Finished, r.Verified,
				DataBytes = r.Verified ? r.GoodBytes : (long?)null,
				PayloadBytesFound = r.Verified ? (long?)null : r.GoodBytes,
				FailedBytes = r.FailedBytes,
				r.Carved, r.SalvagedBlocks, r.SalvagedBytes, r.RejectedCandidates, r.UnreferencedBlocks,
				r.Disks, Objects = r.Result.Objects, r.Result.Warnings, r.Result.Errors, r.Artifacts,
			},
			r.Analysis,
		}, JsonOptions);

	/// <summary>Плоский CSV по всем повреждениям: диск, смещение, длина, причина.</summary>
	public static string DamageCsv(ScanResult r)
	{
		// Rows end in CRLF and numbers use the invariant culture, so offsets carry no group
		// separators. With no damage the result is the header alone.
		var sb = new StringBuilder("Vm,Диск,Смещение,Длина,Причина\r\n");
		foreach (var d in r.Disks)
			foreach (var x in d.Damage)
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}\r\n",
					Csv(d.Vm), Csv(d.Name), x.Offset, x.Length, Csv(x.Reason));
		return sb.ToString();
	}

	public static string ToHtml(ScanResult r, CaseInfo? caseInfo = null,
		string? jobId = null, string? outputFolder = null)
	{
		var b = new StringBuilder();
		b.Append("<!DOCTYPE html><meta charset=\"utf-8\"><body style=\"font-family:Segoe UI,Arial\">");
		b.AppendFormat("<p style=\"color:#777;margin:0 0 6pt 0\">{0} {1}</p>",
			HtmlEncodeText(StringAt21()), HtmlEncodeText(StringAt22()));
		// Format item {1} is used twice, so the same unencoded separator sits between the title
		// and kind and between the kind and date.
		b.AppendFormat("<h2 style=\"margin:0 0 4pt 0\">{0}{1}{2}{1}{3}{4}{5}</h2>",
			HtmlEncodeText(StringAt20()), StringAt108(), HtmlEncodeText(ScanKindInfo.Title(r.Kind)),
			r.Finished.ToString("yyyy-MM-dd HH:mm"), StringAt29(), HtmlEncodeText(Branding.Version));

		// The case table is shown only when case info is present and not empty. Blank fields still
		// get a row showing a dash.
		if (caseInfo is { IsEmpty: false })
		{
			b.Append("<h3 style=\"margin-bottom:3pt\">Объект исследования</h3>" +
				"<table style=\"border-collapse:collapse;font-size:10pt\">");
			IEnumerable<(string k, string? v)> casePairs =
			[
				("Заказчик", caseInfo.CustomerName),
				("Организация", caseInfo.Company),
				("Заявка / задание", caseInfo.CaseNumber),
				("E-mail", caseInfo.Email),
				("Телефон", caseInfo.Phone),
				("Техник", caseInfo.Technician),
				("Примечания", caseInfo.Notes),
			];
			foreach (var (k, v) in casePairs)
				AppendRow(b, k, v);
			b.Append("</table>");
		}

		b.Append("<h3 style=\"margin-bottom:3pt\">Объем данных</h3>");

		// Carved is checked first, so a carved result gets the salvage wording even if Verified is
		// also set. Only unverified, uncarved scans get the unverified-signature wording.
		if (r.Carved)
		{
			b.AppendFormat("<p style=\"margin:0 0 6pt 0\">Восстановлено объектов: <b>{0:N0}</b> " +
				"из найденных ранее блоков данных: <b>{1}</b>; отклонено (не в сети): " +
				"<b>{2:N0}</b>.</p>",
				r.SalvagedBlocks, ByteSize.Format(r.SalvagedBytes), r.RejectedCandidates);
		}
		else if (r.Verified)
			b.AppendFormat("<p style=\"margin:0 0 6pt 0\">Проверенный объем данных: <b>{0}</b>. " +
				"Невосстановлено (сбойные зоны): <b>{1}</b>.</p>",
				ByteSize.Format(r.GoodBytes), ByteSize.Format(r.FailedBytes));
		else
			b.AppendFormat("<p style=\"margin:0 0 6pt 0\">Найдено данных по сигнатурам блоков: " +
				"<b>{0}</b> — это не проверенный объем: каталог не проверялся вживую. " +
				"Сбойные зоны: <b>{1}</b>.</p>",
				ByteSize.Format(r.GoodBytes), ByteSize.Format(r.FailedBytes));

		b.Append("<table style=\"border-collapse:collapse;font-size:10pt\">");
		AppendRow(b, "Job ID", jobId);
		AppendRow(b, "Тип", ScanKindInfo.Title(r.Kind));
		AppendRow(b, "Источник", r.SourcePath);
		var analysis = r.Analysis;
		// Without analysis, this row and the two verdict rows still appear, each with a dash.
		AppendRow(b, "Размер образа", analysis is null ? null :
			$"{ByteSize.Format(analysis.FileSize)} ({analysis.FileSize:N0} байт)");
		AppendRow(b, "Начало — конец", $"{r.Started:yyyy-MM-dd HH:mm:ss} — {r.Finished:yyyy-MM-dd HH:mm:ss} " +
			$"({r.Finished - r.Started:hh\\:mm\\:ss})");
		// Вердикт по копии — в основном описании, а не только в отдельном отчете анализа.
		AppendRow(b, "Копия (по VRB)", analysis is null ? null : AnalysisReportWriter.Label(analysis.Outcome) +
			" — " + analysis.OutcomeText);
		AppendRow(b, "Копия (по метаданным)", analysis is null ? null :
			$"{analysis.BackupType}, задание «{analysis.JobName ?? "—"}», ВМ «{analysis.VmName ?? "—"}», " +
			$"{analysis.BackupDate:yyyy-MM-dd HH:mm}");
		// This count is shown only for advanced scans that did not carve.
		if (r.Kind == ScanKind.Advanced && !r.Carved)
			AppendRow(b, "В каталоге не на что сослаться", $"{r.UnreferencedBlocks:N0} блоков " +
				"с сигнатурами без VBK-доказательства");
		AppendRow(b, "Результаты", outputFolder);
		AppendRow(b, "Версия отчета", $"{StringAt22()} {Branding.Version} — {ReportContext.LicenseEdition}");
		b.Append("</table>");

		// The header markup comes from three strings, with the middle one chosen by Verified, and
		// the rows that follow must match its columns.
		if (r.Disks.Count > 0)
		{
			b.Append("<h3 style=\"margin-top:14pt\">Диски</h3>");
			b.Append(StringAt223()).Append(r.Verified ? StringAt321() : StringAt320()).Append(StringAt322());
			foreach (var d in r.Disks)
				b.AppendFormat("<tr><td>{0}</td><td>{1}{2}</td>" +
					"<td style=\"text-align:right\">{3:N0}</td>" +
					"<td style=\"text-align:right\">{4:N0}</td>" +
					"<td style=\"text-align:right\">{5:N0}</td>" +
					"<td style=\"text-align:right\">{6:N0}</td>" +
					"<td style=\"text-align:right\">{7}</td>" +
					"<td style=\"text-align:right\">{8}</td></tr>",
					HtmlEncodeText(d.Vm), HtmlEncodeText(d.Name), d.IsChangeSet ? " (change set)" : "",
					d.Entries, d.Sparse, d.Good, d.Failed,
					ByteSize.Format(d.GoodBytes),
					ByteSize.Format(d.FailedBytes));
			b.Append("</table>");
		}

		// The list is materialised so that the count check, Take and the remainder note all see
		// the same pairs.
		var damage = r.Disks.SelectMany(d => d.Damage.Select(x => (d, x))).ToList();
		b.Append("<h3 style=\"margin-top:14pt\">Зоны повреждения</h3>");
		if (damage.Count == 0)
			// Файл секторно чист, но восстановлены объекты: без этой приписки «повреждений нет» читается
			// как «все цело», когда проверенного каталога в отчете нет вообще.
			b.Append(r.Carved
				? "<p style=\"margin:0 0 14pt 0\">В файле нет помеченных повреждений, но объекты " +
					"восстановлены по сигнатурам блоков, не по каталогу: в этом отчете нет " +
					"проверенного диапазона сохранных блоков.</p>"
				: "<p style=\"margin:0 0 14pt 0\">Повреждений не обнаружено.</p>");
		else
		{
			b.Append("<table style=\"border-collapse:collapse;font-size:9pt\">" +
				"<tr><th style=\"text-align:left\">Диск</th><th>Смещение</th><th>Длина</th>" +
				"<th style=\"text-align:left\">Причина</th></tr>");
			// With 750 entries, 500 rows are listed, followed by a note for the other 250.
			foreach (var (d, x) in damage.Take(MaxListedDamage))
				b.AppendFormat("<tr><td>{0}</td><td style=\"text-align:right\">{1:N0}</td>" +
					"<td style=\"text-align:right\">{2}</td><td>{3}</td></tr>",
					HtmlEncodeText(d.Name), x.Offset, ByteSize.Format(x.Length), HtmlEncodeText(x.Reason));
			b.Append("</table>");
			if (damage.Count > MaxListedDamage)
				b.AppendFormat("<p style=\"color:#777\">и ещё {0:N0} — полный перечень в " +
					"приложенном CSV</p>", damage.Count - MaxListedDamage);
		}

		// The section appears only if there is at least one message. Errors are listed before
		// warnings.
		if (r.Result.Warnings.Count + r.Result.Errors.Count > 0)
		{
			b.Append("<h3 style=\"margin-top:14pt\">Сообщения</h3>");
			foreach (var e in r.Result.Errors)
				b.AppendFormat("<p style=\"margin:2pt\">ОШИБКА: {0}</p>", HtmlEncodeText(e));
			foreach (var w in r.Result.Warnings)
				b.AppendFormat("<p style=\"margin:2pt;color:#8a5f00\">{0}</p>", HtmlEncodeText(w));
			b.Append(StringAt336());
		}

		if (r.Artifacts.Count > 0)
		{
			b.Append("<h3 style=\"margin-top:14pt\">Артефакты</h3>");
			foreach (var a in r.Artifacts)
				b.AppendFormat("<p style=\"margin:2pt\">{0}</p>",
					HtmlEncodeText(Path.GetFileName(a)));
			b.Append(StringAt336());
		}

		b.AppendFormat("<hr style=\"margin-top:24pt\">" +
			"<p style=\"color:#999;font-size:9pt\">{0}{1}{2}{3}{4}.</p>" +
			"</body>",
			HtmlEncodeText(StringAt105()), StringAt106(), HtmlEncodeText(StringAt107()), StringAt108(),
			HtmlEncodeText(StringAt109()));
		return b.ToString();
	}

	/// <summary>Пишет отчет в папку рядом с результатом.</summary>
	public static IReadOnlyList<string> WriteAll(ScanResult r, string folder, CaseInfo? caseInfo = null,
		string? jobId = null)
	{
		Directory.CreateDirectory(folder);
		// The false argument suppresses the byte order mark in all three files.
		var enc = new UTF8Encoding(false);
		// Every target name goes through PathSafety.UniquePath, and the returned list holds those
		// resolved paths.
		var html = PathSafety.UniquePath(Path.Combine(folder, "scan_report.html"));
		var json = PathSafety.UniquePath(Path.Combine(folder, "scan_report.json"));
		var csv = PathSafety.UniquePath(Path.Combine(folder, "damage_map.csv"));
		// The folder is passed as outputFolder, so the HTML results row shows where the reports
		// were written.
		File.WriteAllText(html, ToHtml(r, caseInfo, jobId, folder), enc);
		File.WriteAllText(json, ToJson(r, caseInfo, jobId), enc);
		File.WriteAllText(csv, DamageCsv(r), enc);
		return [html, json, csv];
	}

	/// <summary>
	/// This cap applies only to the HTML table, and DamageCsv ignores it.
	/// </summary>
	private const int MaxListedDamage = 500;

	private static string Csv(string s)
		=> CsvText.Cell(s);

	/// <summary>
	/// Null is replaced by a table string before encoding, whereas AppendRow shows a dash for null,
	/// empty or whitespace values.
	/// </summary>
	internal static string HtmlEncodeText(string? s)
		=> WebUtility.HtmlEncode(s ?? StringAt72());

	/// <summary>
	/// Both the key and the value are HTML-encoded, so callers pass raw text.
	/// </summary>
	internal static void AppendRow(StringBuilder b, string k, string? v)
		=> b.AppendFormat("<tr><td style=\"padding:2px 14px 2px 0\">{0}</td><td style=\"padding:2px\">{1}</td></tr>",
			WebUtility.HtmlEncode(k),
			WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(v) ? "—" : v));
}
