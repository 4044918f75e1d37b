/*
 * Holds fixed details for a page that is planned but not built: title, phase, summary and
 * capabilities are set once in the constructor. Availability builds a note from the phase, e.g.
 * phase 3 gives "Planned for phase 3; not implemented yet."
 */
namespace BelviDor.UI.ViewModels;

/// <summary>
/// Placeholder VM for phases without a full screen yet.
/// </summary>
public sealed class PlannedPageViewModel : ObservableObject
{
    private readonly string title;
    private readonly int phase;
    private readonly string summary;
    private readonly IReadOnlyList<string> capabilities;

    public PlannedPageViewModel(string title, int phase, string summary, IReadOnlyList<string> capabilities)
    {
        this.title = title;
        this.phase = phase;
        this.summary = summary;
        this.capabilities = capabilities;
    }

    public string Title => title;
    public int Phase => phase;
    public string Summary => summary;
    public IReadOnlyList<string> Capabilities => capabilities;
    public string Availability => $"Planned for phase {phase}; not implemented yet.";
}
