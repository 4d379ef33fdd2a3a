namespace WeldaNor.Services.Core;

/// <summary>Result of a login attempt.</summary>
public enum LoginOutcome
{
    Success,
    InvalidCredentials,
    Locked,
    Disabled,

    /// <summary>Authenticated but holds no branches in the chosen company.</summary>
    NoBranchAccess,

    /// <summary>
    /// The credentials were accepted, but a new password is required before going on.
    /// </summary>
    MustChangePassword,
}
