using System.Collections.Generic;
using System.Text;

namespace WeldaNor.Services.Core;

/// <summary>A user in the admin list.</summary>
public sealed record UserSummary(
    long Id,
    string Username,
    string FullName,
    string Phone,
    bool IsActive,
    bool MustChangePassword,
    string LastLoginUtc,
    IReadOnlyList<long> RoleIds,
    IReadOnlyList<long> BranchIds,
    long RowVersion);

/// <summary>A role in the admin list.</summary>
public sealed record RoleSummary(
    long Id,
    string Name,
    string Description,
    bool IsSystem,
    System.Collections.Generic.IReadOnlySet<string> Permissions);

/// <summary>A permission in the catalogue.</summary>
public sealed record PermissionInfo(string Code, string Module, string Description);

/// <summary>
/// Admin user create/edit input. <see cref="RowVersion"/> is the concurrency
/// stamp; <see cref="NewPassword"/> is the optional new password.
/// </summary>
public sealed record UserEdit(
    long Id,
    long RowVersion,
    string Username,
    string FullName,
    string Phone,
    bool IsActive,
    IReadOnlyList<long> RoleIds,
    IReadOnlyList<long> BranchIds,
    string NewPassword)
{
    /// <summary>
    /// The record's generated ToString calls this method instead of listing properties itself, so a
    /// property added to UserEdit appears in printed output only if it is appended here too.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Id = ").Append(Id);
        builder.Append(", RowVersion = ").Append(RowVersion);
        builder.Append(", Username = ").Append(Username);
        builder.Append(", FullName = ").Append(FullName);
        builder.Append(", Phone = ").Append(Phone);
        builder.Append(", IsActive = ").Append(IsActive);
        builder.Append(", RoleIds = ").Append(RoleIds);
        builder.Append(", BranchIds = ").Append(BranchIds);
        // Masks the password: null prints nothing, and any other value prints asterisks.
        builder.Append(", NewPassword = ").Append(NewPassword is null ? string.Empty : "***");
        // Returning true makes ToString add a space before the closing brace.
        return true;
    }
}
