using System.IO;
using App.Localization;

namespace BelviDor.Vbk;

/// <summary>
/// Recognises Veeam backup file names, including names where text is appended after the
/// extension. <c>BackupJob1D2026-11-01T200001.vbk001 - Kopie.vbk</c> registers as a full
/// backup (<c>.vbk</c>).
/// </summary>
public static class VeeamFileName
{
    public const string DialogFilter =
        "Veeam backups (*.vbk;*.vib;*.vrb, also renamed *.vbk.*)|*.vbk;*.vib;*.vrb;*.vbk.*;*.vib.*;*.vrb.*|All files (*.*)|*.*";

    private static readonly string[] BackupExtensions = new[]
    {
        StringTable.Text141(),
        StringTable.Text142(),
        StringTable.Text143()
    };

    /// <summary>
    /// The backup type the file name claims, independent of the file's contents.
    /// </summary>
    public static string? Kind(string path)
    {
        // Lower-casing the name lets the ordinal search below match extensions regardless of case.
        var file = Path.GetFileName(path).ToLowerInvariant();
        string? kind = null;
        var bestIndex = -1;

        // Across all extensions, the match that starts furthest right wins. In "Job.vbk001 -
        // Kopie.vbk", the ".vbk" inside ".vbk001" is followed by '0', so it fails the boundary
        // test and the final one decides.
        foreach (var candidate in BackupExtensions)
        {
            var index = file.IndexOf(candidate, StringComparison.Ordinal);
            while (index >= 0)
            {
                var end = index + candidate.Length;
                // A match only counts when it ends the name or is followed by a dot, so
                // "x.vbk.bak" matches and "x.vbkx" does not.
                var atBoundary = end == file.Length || file[end] == '.';
                if (atBoundary && index > bestIndex)
                {
                    bestIndex = index;
                    kind = candidate;
                }

                // Searching again from index + 1 finds overlapping and later matches of the same
                // extension.
                index = file.IndexOf(candidate, index + 1, StringComparison.Ordinal);
            }
        }

        return kind;
    }

    public static bool IsBackup(string path) => Kind(path) is not null;

    public static bool IsFull(string path) => Kind(path) == StringTable.Text141();

    /// <summary>The <see cref="Kind"/> of a full backup.</summary>
    public static string FullKind => StringTable.Text141();

    /// <summary>The <see cref="Kind"/> of the third backup type, neither full nor increment.</summary>
    public static string OtherExtension => StringTable.Text143();

    /// <summary>
    /// Text appended after the extension, or null when there is none.
    /// </summary>
    public static string? AppendedSuffix(string path)
    {
        var file = Path.GetFileName(path);
        var kind = Kind(path);
        if (kind is null)
            return null;

        // The search ignores case because Kind compared the lower-cased name.
        var at = file.LastIndexOf(kind, StringComparison.OrdinalIgnoreCase);
        // Kind took the last match that ends the name or is followed by a dot.
        while (at + kind.Length < file.Length && file[at + kind.Length] != '.')
            at = file.LastIndexOf(kind, at - 1, StringComparison.OrdinalIgnoreCase);
        var suffix = file[(at + kind.Length)..];
        return suffix.Length > 0 ? suffix : null;
    }
}
