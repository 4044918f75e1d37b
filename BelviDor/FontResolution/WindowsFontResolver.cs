/*
 * Supplies PdfSharpCore with font bytes from the Windows fonts folder, choosing files only by the
 * bold and italic flags. ResolveTypeface builds a face name from ResolverPrefix plus a style key.
 * GetFont strips that prefix, looks up candidate file names in Map and returns the bytes of the
 * first file that exists. EnsureRegistered installs the resolver globally once.
 */
using System.IO;
using PdfSharpCore.Fonts;
using static Strings.Localization.StringTable;

namespace FontResolution;

/// <summary>
/// Резолвер шрифтов PdfSharp: грузит файлы шрифтов из папки шрифтов Windows по начертанию
/// (обычный, жирный, курсив, жирный курсив).
/// </summary>
internal sealed class WindowsFontResolver : IFontResolver
{
	private static readonly string WindowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

	private static readonly string Regular = StringAt344();
	private static readonly string Bold = StringAt342();
	private static readonly string Italic = StringAt343();
	private static readonly string BoldItalic = StringAt340();
	private static readonly string ResolverPrefix = StringAt345();

	private static readonly object Sync = new();

	/// <summary>Регистрация резолвера один раз за процесс.</summary>
	public static void EnsureRegistered()
	{
		lock (Sync)
		{
			if (Registered) return;
			// The ??= keeps any resolver that is already set, but Registered still becomes true,
			// so later calls return early either way.
			GlobalFontSettings.FontResolver ??= new WindowsFontResolver();
			Registered = true;
		}
	}

	/// <summary>
	/// Each style key maps to file names tried in order, and the keys are the style fields above,
	/// which static initialisation order fills in first.
	/// </summary>
	private static readonly Dictionary<string, string[]> Map = new(StringComparer.Ordinal)
	{
		[Regular] = [StringAt346(), "TimesNewRomanPSMT.ttf"],
		[Bold] = [StringAt348(), StringAt349()],
		[Italic] = [StringAt350(), StringAt351()],
		[BoldItalic] = [StringAt352(), StringAt353()],
	};

	/// <summary>The family name is ignored (see ResolveTypeface), so the regular style stands for it.</summary>
	public string DefaultFontName => Regular;

	public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
	{
		var variant = bold switch
		{
			true when italic => BoldItalic,
			true => Bold,
			_ when italic => Italic,
			_ => Regular,
		};
		return new FontResolverInfo(ResolverPrefix + variant);
	}

	public byte[]? GetFont(string faceName)
	{
		var variant = faceName.StartsWith(ResolverPrefix, StringComparison.Ordinal)
			? faceName[ResolverPrefix.Length..]
			: Regular;
		// Regular files are appended as a fallback, so Bold tries both bold names and then both
		// regular ones. An unknown key falls back to the regular list, which is then tried twice.
		var candidates = Map.GetValueOrDefault(variant, Map[Regular])
			.Concat(Map[Regular]);
		foreach (var f in candidates)
		{
			var p = Path.Combine(WindowsFonts, f);
			if (File.Exists(p)) return File.ReadAllBytes(p);
		}
		return null;
	}

	private static bool Registered;
}
