namespace WeldaNor.Services.Masters;

/// <summary>One option of a <see cref="FieldKind.Choice"/> field.</summary>
/// <param name="Value">Stored value.</param>
/// <param name="Label">Display label (also the accessible name).</param>
public sealed record ChoiceOption(string Value, string Label);

/// <summary>
/// The secondary table of a <see cref="FieldKind.MultiChoice"/> field (e.g.
/// <c>item_barcodes</c>): a multi-value sub-collection saved and read alongside
/// the parent master. Carries no <c>company_id</c>/<c>branch_id</c>, so its rows
/// are reached only through the parent.
/// </summary>
/// <param name="Table">Server-side child table, e.g. <c>item_barcodes</c>.</param>
/// <param name="ForeignKey">Column linking a child row back to its parent master row.</param>
/// <param name="ValueColumn">Column holding each child value, e.g. <c>barcode</c>.</param>
public sealed record ChildTable(string Table, string ForeignKey, string ValueColumn);

/// <summary>
/// One business field of a master definition.
/// </summary>
/// <param name="Column">Physical column name (validated identifier on the server).</param>
/// <param name="Label">Caption / accessible name.</param>
/// <param name="Kind">How it is captured and rendered.</param>
public sealed record MasterField(string Column, string Label, FieldKind Kind)
{
	/// <summary>Must have a value before save.</summary>
	public bool Required { get; init; }

	/// <summary>Maximum text length.</summary>
	public int MaxLength { get; init; } = 200;

	/// <summary>Whether the value must be unique.</summary>
	public bool Unique { get; init; }

	/// <summary>Whether the list shows the column by default.</summary>
	public bool ShowInList { get; init; } = true;

	/// <summary>Allowed values when <see cref="Kind"/> is <see cref="FieldKind.Choice"/>.</summary>
	public IReadOnlyList<ChoiceOption> Options { get; init; } = [];

	/// <summary>Master key to select from when <see cref="Kind"/> is <see cref="FieldKind.Lookup"/>.</summary>
	public string? LookupMaster { get; init; }

	/// <summary>
	/// The secondary table when <see cref="Kind"/> is <see cref="FieldKind.MultiChoice"/>;
	/// <c>null</c> otherwise.
	/// </summary>
	public ChildTable? Child { get; init; }

	/// <summary>Field-level help text.</summary>
	public string? Help { get; init; }

	/// <summary>Numeric lower bound (server-validated).</summary>
	public decimal? Min { get; init; }

	/// <summary>Numeric upper bound (server-validated).</summary>
	public decimal? Max { get; init; }

	/// <summary>
	/// Optional extra <b>server-side</b> rule: given the normalised candidate
	/// value, returns <c>null</c> when valid or a user-facing message. Never
	/// wired to a client value.
	/// </summary>
	public Func<object?, string?>? Validate { get; init; }
}
