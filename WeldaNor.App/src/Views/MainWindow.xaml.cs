using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using Wpf.Ui.Controls;
using WeldaNor.App.Views.Pages;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Remote;
using WeldaNor.Services.Reports;
using Serilog;

namespace WeldaNor.App.Views;

/// <summary>Main window: a sidebar of business menus over a single page host.</summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Below this size the page stops shrinking and the scroll viewer scrolls instead.
    /// </summary>
    private const double MinPageWidth = 1100;
    private const double MinPageHeight = 640;

    private readonly UserSession _session = App.Services.GetRequiredService<UserSession>();
    private bool _loggingOut;

    public MainWindow()
    {
        InitializeComponent();
        Notify.Attach(Snackbars);
        Application.Current.MainWindow = this;

        var s = _session.Require();
        // Each menu shows only when the user holds the permission behind it.
        // Reports appear once any report is permitted.
        NavMasters.Visibility = s.Has("MASTERS.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        NavUsers.Visibility = s.Has("USERS.MANAGE") || s.Has("ROLES.MANAGE")
            ? Visibility.Visible : Visibility.Collapsed;
        NavSettings.Visibility = SettingsPage.HasAnySection(s) ? Visibility.Visible : Visibility.Collapsed;
        NavWeighbridge.Visibility = s.Has("GATE.ENTRY") || s.Has("WEIGHMENT.CAPTURE")
            ? Visibility.Visible : Visibility.Collapsed;
        NavPurchase.Visibility = s.Has("PURCHASE.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        NavMilling.Visibility = s.Has("MILLING.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        NavReports.Visibility = ReportService.Catalog.Any(r => s.Has(r.Permission))
            ? Visibility.Visible : Visibility.Collapsed;
        NavCmr.Visibility = s.Has("CMR.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        NavSales.Visibility = s.Has("SALES.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        NavAccounts.Visibility = s.Has("ACCOUNTS.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        NavStock.Visibility = s.Has("STOCK.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        ServiceBadge.Visibility = s.IsServiceUser ? Visibility.Visible : Visibility.Collapsed;

        // The header loads first. Checking Home then raises Checked, and Nav_Checked builds the
        // first page.
        Loaded += async (_, _) =>
        {
            await RefreshHeaderAsync();
            NavHome.IsChecked = true;
        };
        // Closing this window with it being the app's main window shuts the whole app down,
        // so logout from here must close it without letting this handler exit the process.
        Closed += (_, _) => { if (!_loggingOut) Application.Current.Shutdown(); };
    }

    /// <summary>
    /// When no listed branch matches the session's BranchId, the title and unit text fall back to
    /// the branch name stored in the session.
    /// </summary>
    public async Task RefreshHeaderAsync()
    {
        var s = _session.Require();
        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(s.CompanyId);
        var branches = await App.Services.GetRequiredService<CompanyService>().ListBranchesAsync(s.CompanyId);
        var branch = branches.FirstOrDefault(b => b.Id == s.BranchId);

        Title = $"WeldaNor — {company.Name} · {branch?.Name ?? s.BranchName}";
        CompanyText.Text = company.Name;
        UnitText.Text = branch?.Name ?? s.BranchName;
        UserText.Text = s.FullName;
        FyText.Text = $"FY {s.FinancialYearCode}";
    }

    private void PageScroller_SizeChanged(object sender, SizeChangedEventArgs e) => FitPage();

    /// <summary>
    /// At full size the page keeps its minimum dimensions; once the window shrinks below
    /// that, the page tracks the viewport (less the scrollbars) and overflow scrolls instead.
    /// </summary>
    private void FitPage()
    {
        // Each scrollbar eats into the other axis, so the order matters. Guess vertical overflow
        // from the raw height, then settle horizontal overflow net of a vertical bar, then recheck
        // vertical net of a horizontal bar.
        var vw = PageScroller.ActualWidth;
        var vh = PageScroller.ActualHeight;
        var willOverflowY = vh < MinPageHeight;
        var willOverflowX = vw - (willOverflowY ? SystemParameters.VerticalScrollBarWidth : 0) < MinPageWidth;
        willOverflowY = vh - (willOverflowX ? SystemParameters.HorizontalScrollBarHeight : 0) < MinPageHeight;
        // Example with 17 px bars and a 1110×630 viewport. Vertical overflows, so 1110−17=1093 <
        // 1100 and horizontal overflows too. Then 630−17=613, and the page is held at 1100×640.
        PageHost.Width = Math.Max(MinPageWidth, vw - (willOverflowY ? SystemParameters.VerticalScrollBarWidth : 0));
        PageHost.Height = Math.Max(MinPageHeight, vh - (willOverflowX ? SystemParameters.HorizontalScrollBarHeight : 0));
    }

    /// <summary>Route to a page from anywhere in the app.</summary>
    public void Navigate(string tag)
    {
        // Only visible entries match. A tag the user lacks permission for, or an unknown tag,
        // leaves the current page unchanged.
        var nav = new[] { NavHome, NavWeighbridge, NavPurchase, NavMilling, NavCmr, NavSales, NavAccounts,
            NavStock, NavReports, NavMasters, NavUsers, NavSettings }
            .FirstOrDefault(n => (n.Tag as string) == tag && n.Visibility == Visibility.Visible);
        // Checking raises Checked and loads the page. If the entry is already checked, no event
        // fires and the page is not rebuilt.
        if (nav != null) nav.IsChecked = true;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag }) return;
        // Every selection builds a fresh page, so nothing on a previous page is kept. Any
        // unmatched tag shows the home page.
        PageHost.Content = tag switch
        {
            "weighbridge" => new WeighbridgePage(),
            "purchase" => new PurchasePage(),
            "milling" => new MillingPage(),
            "cmr" => new CmrPage(),
            "sales" => new SalesPage(),
            "accounts" => new AccountsPage(),
            "stock" => new StockPage(),
            "reports" => new ReportsPage(),
            "masters" => new MastersPage(),
            "users" => new UsersPage(),
            "settings" => new SettingsPage(this),
            _ => new HomePage()
        };
    }

    private void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ChangePasswordWindow(_session.Require().UserId) { Owner = this };
        if (dlg.ShowDialog() == true) Notify.Success("Your password has been changed.", "Password changed");
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        var s = _session.Require();
        // Failures in the activity log or the remote logout are only logged, so the user is always
        // signed out.
        try
        {
            await App.Services.GetRequiredService<ActivityLogService>().WriteAsync(s.UserId, "LOGOUT");

            // Tell the service the session ends so its slot frees immediately.
            var remote = App.Services.GetService<RemoteClient>();
            if (remote != null) await remote.LogoutAsync();
        }
        catch (Exception ex) { Log.Warning(ex, "Logout could not be recorded"); }

        Log.Information("User {User} logged out", s.Username);
        ForceLogout();
    }

    /// <summary>Ends the session back at the login screen — used by logout and by session invalidation.</summary>
    public void ForceLogout()
    {
        _session.End();
        // This must be set before Close so the Closed handler does not shut the app down.
        _loggingOut = true;
        Close();
        // _session is now cleared; App.ShowLogin opens a fresh window once this one is gone.
        Dispatcher.BeginInvoke(new Action(App.ShowLogin), DispatcherPriority.ApplicationIdle);
    }
}
