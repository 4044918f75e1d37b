/*
 * Exposes the About page's text from Branding plus two commands that pass the company and recovery
 * web addresses to the UI service to open. Only Version also reads the current license status.
 */
using BelviDor.Core;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// "About" page.
/// </summary>
public sealed class AboutViewModel : ObservableObject
{
    private readonly AppServices app;

    public AboutViewModel(AppServices app)
    {
        this.app = app;
        OpenCompanySite = new RelayCommand(_ => app.Ui.OpenUrl(CompanyWebsite));
        OpenRecoverySite = new RelayCommand(_ => app.Ui.OpenUrl(RecoveryWebsite));
    }

    public string Title => Branding.AboutTitle;
    public string Company => Branding.AboutCompany;
    public string Strapline => Branding.AboutStrapline;
    /// <summary>
    /// The "about the program" product paragraph.
    /// </summary>
    public string AboutText => Branding.AboutText;
    public string Product => Branding.AboutProduct;
    public string Tagline => Branding.AboutTagline;

    /// <summary>
    /// Computed on each read, giving "&lt;branding version&gt; - &lt;license product name&gt; -
    /// &lt;license state text&gt;".
    /// </summary>
    public string Version => $"{Branding.Version} - {app.LicenseStatus.ProductName} - {app.LicenseStatus.StateText}";
    public string CompanyWebsite => Branding.CompanyWebsite;
    public string RecoveryWebsite => Branding.RecoveryWebsite;
    public string Footer => Branding.AboutFooter;

    public RelayCommand OpenCompanySite { get; }
    public RelayCommand OpenRecoverySite { get; }
}
