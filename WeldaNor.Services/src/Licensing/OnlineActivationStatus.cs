namespace WeldaNor.Services.Licensing;

/// <summary>Current state of an online activation request.</summary>
public enum OnlineActivationStatus
{
    /// <summary>
    /// Pending is the only state here that is not yet a final answer.
    /// </summary>
    Pending,
    Approved,
    Rejected,
    NotFound
}
