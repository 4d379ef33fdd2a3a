using System;

namespace WeldaNor.Services.Core;

/// <summary>
/// The current login. Created on a successful sign-in and dropped on sign-out. <see cref="Current"/> is
/// only changed through <see cref="Start"/> and <see cref="End"/>.
/// </summary>
public sealed class UserSession
{
    /// <summary>
    /// Null means nobody is signed in.
    /// </summary>
    public SessionInfo? Current { get; private set; }

    public bool IsLoggedIn => Current is not null;

    /// <summary>Current session, or throws if nobody is logged in (a programming error at that point).</summary>
    public SessionInfo Require() =>
        Current ?? throw new InvalidOperationException("No user is logged in.");

    /// <summary>
    /// Replaces any existing session outright; it does not require End first.
    /// </summary>
    public void Start(SessionInfo info) => Current = info;

    /// <summary>
    /// With no session this changes nothing; Require throws afterwards.
    /// </summary>
    public void End() => Current = null;
}
