using BelviDor.Core.Errors;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// UI services the view models need (folder/file pickers, opening files, showing
/// messages and errors). The GUI host implements this against the platform.
/// </summary>
public interface IUiServices
{
    /// <summary>
    /// Returns null when no folder is chosen, so callers must treat null as a cancel.
    /// </summary>
    string? PickFolder(string title, string? initial);
    string? PickSaveFile(string title, string defaultName, string filter);
    string? PickOpenFile(string title, string filter);
    void OpenFolder(string path);
    void OpenUrl(string url);
    void OpenDocument(string path);
    void CopyText(string text);
    void ShowError(UserFacingError error);
    void ShowInfo(string title, string message);
    /// <summary>
    /// Returns true only when the user agrees; callers go ahead only then.
    /// </summary>
    bool Confirm(string title, string message);
}
