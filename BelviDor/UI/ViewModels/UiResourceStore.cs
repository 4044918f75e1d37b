/*
 * One shared ChainStrings instance supplies the Backup chain page's texts. Its property is
 * get-only and set once when the type initialises, so every reader gets the same object, reached
 * as UiResourceStore.Strings.ChainTitle and so on.
 */
namespace BelviDor.UI.ViewModels;

/// <summary>The texts of the Backup chain page.</summary>
public static class UiResourceStore
{
    public static ChainStrings Strings { get; } = new();
}

/// <summary>Backup chain page texts; status lines are built from the prefix/middle/suffix parts.</summary>
public sealed class ChainStrings
{
    public string ChainTitle => "Backup chain";
    public string ChainFolderTitle => "Choose the folder with the backup files";
    public string Dash => "—";
    public string ChainGroupNoVbmShort => "file names (no .vbm)";
    public string ChainGroupVbmViaPrefix => "via ";
    /// <summary>
    /// Placed around a file name with ChainGroupIgnoredSuffix: "x.vbm" gives "file names (x.vbm is
    /// unreadable and was ignored)".
    /// </summary>
    public string ChainGroupNoReadableVbmPrefix => "file names (";
    public string ChainGroupIgnoredSuffix => " is unreadable and was ignored)";
    public string ChainFileStatusOk => "Readable";
    public string ChainFileStatusAbsent => "Missing";
    public string ChainRestorePointAvailable => "Available";
    public string ChainRestorePointBlockedPrefix => "Blocked by damaged ";
    public string ChainRestorePointNone => "Not a restore point";
    public string ChainRestorePointUnavailable => "Not available";
    public string ChainNotFoundStatus => "No backup chain was found in this folder.";
    /// <summary>
    /// The found-status line alternates counts and parts: 2, 5, 1 and 0 give "2 chain(s), 5 restore
    /// point(s) available, 1 file(s) missing, 0 damaged."
    /// </summary>
    public string ChainFoundChainsMiddle => " chain(s), ";
    public string ChainFoundPointsMiddle => " restore point(s) available, ";
    public string ChainFoundMissingMiddle => " file(s) missing, ";
    public string ChainFoundSuffix => " damaged.";
    /// <summary>
    /// Goes before the folder path, with QuoteCloseDot after it; that trailing space leaves room
    /// for a following sentence.
    /// </summary>
    public string ChainAnalyzedPrefix => "Chain analysis of \"";
    public string QuoteCloseDot => "\". ";
    public string ChainCantReadTitle => "Folder not readable";
    public string ChainCantReadSummary => "The backup folder could not be read.";
    public string ChainCantReadAction => "Check that the folder exists and that you may read it.";
    public string ChainAnalyzeFailed => "Chain analysis failed.";
}
