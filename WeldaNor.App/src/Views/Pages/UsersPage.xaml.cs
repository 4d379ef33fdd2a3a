/*
 * A WPF page for administering user accounts and roles, with each tab shown only when the session
 * holds USERS.MANAGE or ROLES.MANAGE. ReloadAsync fetches roles, active branches and, if
 * permitted, users, then fills the grid and role list and points each editor at a chosen item or a
 * blank new one. Row selection and the New buttons go through ShowUser or ShowRoleAsync, which
 * record the item in _editingUser or _editingRole and build checkbox lists from cached data. The
 * save handlers read those checkboxes back by Tag, call the admin service, show any
 * BusinessRuleException inline, and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;

namespace WeldaNor.App.Views.Pages;

public partial class UsersPage : UserControl
{
    private readonly UserAdminService _admin = App.Services.GetRequiredService<UserAdminService>();
    private readonly CompanyService _company = App.Services.GetRequiredService<CompanyService>();
    /// <summary>
    /// The session info is taken once at construction, and every permission check on this page uses
    /// that same object.
    /// </summary>
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// Id 0 marks an unsaved user; SaveUser_Click sends this item's Id and RowVersion, not values
    /// from the form.
    /// </summary>
    private UserSummary? _editingUser;
    private RoleSummary? _editingRole;
    /// <summary>
    /// Empty until the first ReloadAsync; ShowUser builds its checkboxes from these lists, so they
    /// must be loaded first.
    /// </summary>
    private IReadOnlyList<RoleSummary> _roles = [];
    private IReadOnlyList<BranchInfo> _branches = [];

    public UsersPage()
    {
        InitializeComponent();
        UsersTab.Visibility = _session.Has("USERS.MANAGE") ? Visibility.Visible : Visibility.Collapsed;
        RolesTab.Visibility = _session.Has("ROLES.MANAGE") ? Visibility.Visible : Visibility.Collapsed;
        // Without user rights the Users tab is collapsed, so the Roles tab is selected to avoid
        // leaving a hidden tab active.
        if (!_session.Has("USERS.MANAGE")) RolesTab.IsSelected = true;

        // Loading happens on Loaded rather than in the constructor because it is asynchronous; it
        // runs each time Loaded fires.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync(long? selectUserId = null, long? selectRoleId = null)
    {
        _roles = await _admin.ListRolesAsync(false);
        var branches = await _company.ListBranchesAsync(_session.CompanyId);
        // Only active branches are kept, so the units text and checkboxes omit inactive ones, and
        // a saved user's branch list holds only ticked active branches.
        _branches = branches.Where(b => b.IsActive).ToList();

        if (_session.Has("USERS.MANAGE"))
        {
            var users = await _admin.ListUsersAsync(_session);
            // Each row joins role names and branch codes in the order of the cached lists,
            // skipping unknown ids; RoleIds {2,5} with roles 2 "Welder" and 5 "Inspector" gives
            // "Welder, Inspector".
            var rows = users.Select(u => new UserRow(
                    u,
                    string.Join(", ", _roles.Where(r => u.RoleIds.Contains(r.Id)).Select(r => r.Name)),
                    string.Join(", ", _branches.Where(b => u.BranchIds.Contains(b.Id)).Select(b => b.Code))))
                .ToList();
            UsersGrid.ItemsSource = rows;
            // Rows are rebuilt on every reload, so reselection matches by user id; with no id the
            // editor falls back to a blank new user.
            if (selectUserId is { } uid) UsersGrid.SelectedItem = rows.FirstOrDefault(r => r.User.Id == uid);
            else NewUser_Click(this, new RoutedEventArgs());
        }

        RolesList.ItemsSource = _roles;
        // The blank role editor opens only for ROLES.MANAGE holders; otherwise a reload without an
        // id leaves the role editor as it was.
        if (selectRoleId is { } rid) RolesList.SelectedItem = _roles.FirstOrDefault(r => r.Id == rid);
        else if (_session.Has("ROLES.MANAGE")) await ShowRoleAsync(new RoleSummary(0, "", null, false,
            new HashSet<string>()));
    }

    private sealed record UserRow(UserSummary User, string RolesText, string UnitsText)
    {
        public string Username => User.Username;
        public string FullName => User.FullName;
        public string StatusText => User.IsActive ? (User.MustChangePassword ? "Active · must change password" : "Active")
            : "Disabled";
        /// <summary>
        /// RoundtripKind keeps a trailing UTC marker so ToLocalTime converts correctly; a null or
        /// unparseable value shows "never", and the format is day-month-year on a 12-hour clock.
        /// </summary>
        public string LastLoginText => User.LastLoginUtc is not null
            && DateTime.TryParse(User.LastLoginUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToLocalTime().ToString("dd-MM-yyyy hh:mm tt") : "never";
    }

    // ---------------------------------------------------------------- users
    private void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection yields no UserRow, so the editor is left as NewUser_Click set it.
        if (UsersGrid.SelectedItem is UserRow r) ShowUser(r.User);
    }

    private void NewUser_Click(object sender, RoutedEventArgs e)
    {
        // Clearing first makes the SelectionChanged it raises do nothing, so the blank user shown
        // next is not replaced.
        UsersGrid.SelectedItem = null;
        // The new user starts with role id 2 and the session's own branch ticked.
        ShowUser(new UserSummary(0, "", "", null, true, true, null, [2], [_session.BranchId], 0));
    }

    private void ShowUser(UserSummary u)
    {
        _editingUser = u;
        UserEditor.IsEnabled = true;
        UError.Text = "";
        UserEditorTitle.Text = u.Id == 0 ? "New user" : $"Edit user — {u.Username}";
        UUsername.Text = u.Username;
        UUsername.IsEnabled = u.Id == 0; // usernames are fixed once created
        UFullName.Text = u.FullName;
        UPhone.Text = u.Phone ?? "";
        UActive.IsChecked = u.IsActive;
        // The password box is cleared so text typed for the previous user is never sent for this
        // one.
        UPassword.Clear();
        UPasswordLabel.Text = u.Id == 0 ? "Temporary password *" : "Reset password";
        UPasswordHelp.Text = u.Id == 0
            ? "Give this to the user; they must change it at first login." : "Leave blank to keep the current password. If filled, the user must change it at next login.";

        URoles.Children.Clear();
        foreach (var role in _roles)
        {
            URoles.Children.Add(new CheckBox
            {
                Content = role.Name, Tag = role.Id, IsChecked = u.RoleIds.Contains(role.Id),
                Margin = new Thickness(0, 0, 14, 6)
            });
        }
        UUnits.Children.Clear();
        foreach (var b in _branches)
        {
            UUnits.Children.Add(new CheckBox
            {
                Content = $"{b.Name} ({b.Code})", Tag = b.Id, IsChecked = u.BranchIds.Contains(b.Id),
                Margin = new Thickness(0, 0, 14, 6)
            });
        }
        (u.Id == 0 ? UUsername : UFullName).Focus();
    }

    /// <summary>
    /// Relies on every checkbox Tag being a boxed long id, which ShowUser sets for both the role
    /// and unit panels.
    /// </summary>
    private static List<long> Checked(Panel p) =>
        p.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (long)c.Tag).ToList();

    private async void SaveUser_Click(object sender, RoutedEventArgs e)
    {
        if (_editingUser is not { } u) return;
        UError.Text = "";
        try
        {
            // An empty password box sends null; the other texts are sent untrimmed, while the
            // success message trims the username.
            await _admin.SaveUserAsync(_session, new UserEdit(u.Id, u.RowVersion, UUsername.Text, UFullName.Text,
                UPhone.Text, UActive.IsChecked == true, Checked(URoles), Checked(UUnits),
                UPassword.Password.Length > 0 ? UPassword.Password : null));
            Notify.Success(u.Id == 0
                ? $"User '{UUsername.Text.Trim()}' created. Share the temporary password with them."
                : "User saved.", "Saved");
            // Reloading without an id leaves the editor on a blank new user.
            await ReloadAsync();
        }
        catch (BusinessRuleException ex) { UError.Text = ex.Message; }
    }

    // ---------------------------------------------------------------- roles
    private async void RolesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RolesList.SelectedItem is RoleSummary r) await ShowRoleAsync(r);
    }

    private async void NewRole_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection passes no RoleSummary to RolesList_SelectionChanged, so only the
        // blank role below is shown.
        RolesList.SelectedItem = null;
        await ShowRoleAsync(new RoleSummary(0, "", null, false, new HashSet<string>()));
    }

    private async Task ShowRoleAsync(RoleSummary r)
    {
        _editingRole = r;
        RoleEditor.IsEnabled = true;
        RError.Text = "";
        // For the Administrator role every permission box is ticked and disabled, and saving is
        // blocked.
        var locked = r.Id == UserAdminService.AdministratorRoleId;
        RoleEditorTitle.Text = r.Id == 0 ? "New role" : $"Role — {r.Name}";
        RoleNote.Text = locked
            ? "The Administrator role always has every permission and cannot be changed."
            : (r.IsSystem ? "Built-in role: the name is fixed, permissions can be changed." : "");
        RName.Text = r.Name;
        RName.IsEnabled = !r.IsSystem;
        RDescription.Text = r.Description ?? "";
        RDescription.IsEnabled = !locked;
        SaveRoleButton.IsEnabled = !locked;

        RPermissions.Children.Clear();
        // Permissions are fetched again each time a role is shown. A fetch that another role's
        // selection overtook adds nothing.
        var permissions = await _admin.ListPermissionsAsync();
        // Reference, not record, equality is needed here: two blank new roles compare equal by
        // value but are separate requests.
        if (!ReferenceEquals(_editingRole, r)) return;
        // Groups follow the order in which each module first appears, and their headers are
        // TextBlocks.
        foreach (var group in permissions.GroupBy(p => p.Module))
        {
            RPermissions.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(), Style = (Style)FindResource("GroupHeader"),
                Margin = new Thickness(0, 10, 0, 4)
            });
            foreach (var p in group)
            {
                RPermissions.Children.Add(new CheckBox
                {
                    Content = $"{p.Description}  ({p.Code})", Tag = p.Code,
                    Margin = new Thickness(0, 2, 0, 2),
                    IsChecked = locked || r.Permissions.Contains(p.Code), IsEnabled = !locked
                });
            }
        }
    }

    private async void SaveRole_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRole is not { } r) return;
        RError.Text = "";
        // OfType skips the group header TextBlocks, and each ticked box's Tag is its permission
        // code.
        var perms = RPermissions.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        try
        {
            // The returned id lets the reload reselect the saved role, including one just created
            // with Id 0.
            var id = await _admin.SaveRoleAsync(_session, r.Id, RName.Text, RDescription.Text, perms);
            Notify.Success("Role saved. Users get the new permissions at their next login.", "Saved");
            await ReloadAsync(selectRoleId: id);
        }
        catch (BusinessRuleException ex) { RError.Text = ex.Message; }
    }
}
