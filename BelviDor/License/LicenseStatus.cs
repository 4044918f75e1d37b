namespace BelviDor.License;

/// <summary>Result of <see cref="LicenseManager.Evaluate"/>: the edition name and a state line.</summary>
public sealed record LicenseStatus(string ProductName, string StateText, bool IsLicensed);
