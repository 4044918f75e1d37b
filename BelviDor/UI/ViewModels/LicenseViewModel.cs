namespace BelviDor.UI.ViewModels;

/// <summary>The licence section of the settings page.</summary>
public sealed class LicenseViewModel : ObservableObject
{
    public LicenseViewModel(AppServices app)
    {
    }
}
