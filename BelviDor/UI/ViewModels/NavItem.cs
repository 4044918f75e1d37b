namespace BelviDor.UI.ViewModels;

/// <summary>A navigation entry: its localized title, glyph and the page factory.</summary>
public sealed record NavItem(string Title, string Glyph, Func<object> CreatePage);
