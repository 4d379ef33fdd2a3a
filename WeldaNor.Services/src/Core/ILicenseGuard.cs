namespace WeldaNor.Services.Core;

/// <summary>Service-side license gate.</summary>
public interface ILicenseGuard
{
    /// <summary>Throws when transactions are no longer allowed by the license.</summary>
    void EnsureTransactionsAllowed();

    /// <summary>Maximum number of weighbridges the license allows.</summary>
    int MaxWeighbridges { get; }
}
