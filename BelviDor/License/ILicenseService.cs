namespace BelviDor.License;

/// <summary>Online licence check against the activation server.</summary>
public interface ILicenseService
{
    Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct);
}
