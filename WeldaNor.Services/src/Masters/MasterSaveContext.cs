namespace WeldaNor.Services.Masters;

/// <summary>
/// What a definition's <see cref="MasterDefinition.OnSaving"/> hook sees before
/// the generic write: the snapshot being replaced (for an update — `null` on
/// insert) and the mutable row about to be written.
/// </summary>
public sealed class MasterSaveContext
{
	/// <summary>The stored record being replaced; <c>null</c> on insert.</summary>
	public required IReadOnlyDictionary<string, object?>? OldDb { get; init; }

	/// <summary>The row about to be written; the hook may adjust it.</summary>
	public required Dictionary<string, object?> NewDb { get; init; }

	/// <summary>For hooks that need "now" (tests, derivation).</summary>
	public required DateTime UtcNow { get; init; }
}
