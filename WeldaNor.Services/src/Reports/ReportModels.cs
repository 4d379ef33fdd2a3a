namespace WeldaNor.Services.Reports;

/// <summary>One column in a report result set.</summary>
public sealed record ReportColumn(string Header, string Field, ColKind Kind, bool Total = false)
{
    /// <summary>Whether this column is numeric / monetary (right-aligned in the UI).</summary>
    public bool IsNumeric => !(Kind is ColKind.Text or ColKind.Date);
}

/// <summary>
/// A report definition: a key, the section it is listed under, its title, the filter
/// UI it needs, the permission a user must hold to run it, and a description.
/// </summary>
/// <param name="Key">The report key.</param>
/// <param name="Group">The section it is listed under.</param>
/// <param name="Title">The catalogue title.</param>
/// <param name="Params">The filter UI it needs.</param>
/// <param name="Permission">The permission a user must hold to run it.</param>
/// <param name="Description">A one-line catalogue summary.</param>
public sealed record ReportDefinition(
    string Key, string Group, string Title, ReportParams Params,
    string Permission, string Description);
