namespace WeldaNor.Services.Masters;

/// <summary>
/// Declares a reference-data master: its key, captions, physical table,
/// ownership scope and business fields.
/// </summary>
/// <param name="Key">Stable identifier exposed to the UI, e.g. <c>"brand"</c>.</param>
/// <param name="Title">Human name, e.g. <c>"Brand"</c>.</param>
/// <param name="Group">UI grouping, e.g. <c>"Product"</c>.</param>
/// <param name="Table">Physical table. Server-side only, validated identifier.</param>
/// <param name="Scope">Ownership column the generic read/write is scoped to.</param>
/// <param name="Fields">Business fields after the standard ones.</param>
public sealed record MasterDefinition(
	string Key,
	string Title,
	string Group,
	string Table,
	MasterScope Scope,
	IReadOnlyList<MasterField> Fields)
{
	/// <summary>Human-readable column used as the reference caption.</summary>
	public string DisplayColumn { get; init; } = "name";

	/// <summary>Optional second column shown in option labels (e.g. <c>code</c>).</summary>
	public string? SecondaryDisplayColumn { get; init; }

	/// <summary>Default list ordering column.</summary>
	public string SortColumn { get; init; } = "name";

	/// <summary>
	/// When non-null, the code is auto-generated as <c>prefix + id</c> after insert.
	/// </summary>
	public string? AutoCodePrefix { get; init; }

	/// <summary>Server-side pre-write derivation hook. Server only — never wired to a client value.</summary>
	public Action<MasterSaveContext>? OnSaving { get; init; }

	/// <summary>Hover/help text shown in the grid header and the form.</summary>
	public string? Help { get; init; }

	/// <summary>The scope column for this master's scope.</summary>
	public string ScopeColumn => Scope is MasterScope.Company ? "company_id" : "branch_id";

	/// <summary>Looks up a field by column name.</summary>
	public MasterField Field(string column) => Fields.First(f => f.Column == column);
}
