using System.Text.Json.Serialization;

namespace WeldaNor.Services.Masters;

/// <summary>
/// One row of a master as the generic read returns it and the generic save
/// writes: the standard columns plus a dictionary of the business fields.
/// </summary>
public sealed class MasterRecord
{
	/// <summary>Primary key (<c>_id</c>).</summary>
	public long Id { get; set; }

	/// <summary>Row version (<c>_rowver</c>).</summary>
	public long RowVersion { get; set; }

	/// <summary>Active flag (<c>is_active</c>).</summary>
	public bool IsActive { get; set; } = true;

	/// <summary>Business fields keyed by catalogue column name.</summary>
	[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
	public Dictionary<string, object?> Values { get; } = new(StringComparer.Ordinal);

	/// <summary>A field value by column name; <c>null</c> when absent.</summary>
	public object? this[string column]
	{
		// Lookup is case-sensitive because Values compares keys ordinally, and a missing column
		// reads as null, the same as a stored null.
		get => Values.GetValueOrDefault(column);
		// Adds the column or overwrites its existing value, so setting a key twice never throws.
		set => Values[column] = value;
	}
}
