namespace WeldaNor.Services.Masters;

/// <summary>
/// Master sharing. <see cref="Company"/>: stored at the parent company, visible to every child
/// branch. <see cref="Branch"/>: stored at the branch.
/// </summary>
public enum MasterScope
{
    /// <summary>
    /// A Company master is stored once and shared, so an edit shows in every child branch.
    /// </summary>
    Company,
    Branch,
}
