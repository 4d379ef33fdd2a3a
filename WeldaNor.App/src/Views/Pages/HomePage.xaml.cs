/*
 * Fills a WPF home page with a greeting, licence and system cards, and a dashboard fetched from
 * DashboardService, then draws a daily bar chart by hand on a Canvas. Most cards and chart series
 * are shown or hidden by permission keys checked through the session's Has method. ShowDashboard
 * stores the day list in _days before BuildLegend and DrawChart run, and later resizes redraw from
 * that same list. Licence, system and backup details come from services resolved through
 * App.Services. After each manual backup, the backup button's enabled state is set again from the
 * BACKUP.RUN permission.
 */
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Services.Core;
using WeldaNor.Services.Licensing;
using WeldaNor.Services.Reports;
using Serilog;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace WeldaNor.App.Views.Pages;

public partial class HomePage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Resolved once per page instance; every method calls Require on it instead of keeping a
    /// SessionInfo in a field.
    /// </summary>
    private readonly UserSession _session = App.Services.GetRequiredService<UserSession>();
    /// <summary>Days shown in the chart, oldest first.</summary>
    private IReadOnlyList<DashDay> _days = [];

    public HomePage()
    {
        InitializeComponent();
        // Loaded can fire again when the page is put back into the visual tree, so the page
        // reloads its data each time it is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Frozen brushes cannot be modified, so one static instance can be shared by every page
    /// instance and by both the legend and the chart bars.
    /// </summary>
    private static readonly global::System.Windows.Media.Brush BoughtBrush = Frozen(global::System.Windows.Media.Color.FromRgb(0x2A, 0x78, 0xD6));
    private static readonly global::System.Windows.Media.Brush SoldBrush = Frozen(global::System.Windows.Media.Color.FromRgb(0xEB, 0x68, 0x34));

    private static global::System.Windows.Media.Brush Frozen(global::System.Windows.Media.Color c)
    {
        var b = new global::System.Windows.Media.SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>Indian digit grouping (lakhs).</summary>
    private static readonly CultureInfo Indian = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// With en-IN grouping, 1234567.5 becomes "12,34,567.50 qtl"; Rs shows whole rupees, so 250000
    /// becomes "₹ 2,50,000".
    /// </summary>
    private static string Q(decimal qtl) => qtl.ToString("#,##0.00", Indian) + " qtl";
    private static string Rs(decimal rupees) => "₹ " + rupees.ToString("#,##0", Indian);

    /// <summary>
    /// Refresh reruns the whole load, including the system cards, not just the dashboard figures.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        // Today tiles and the pending buttons built by AddPending share this handler; the string
        // Tag is the navigation key. Nothing happens if there is no string Tag or if the page is
        // not hosted in a MainWindow.
        if (sender is FrameworkElement { Tag: string key }
            && Window.GetWindow(this) is MainWindow main)
        {
            main.Navigate(key);
        }
    }

    private async Task LoadAsync()
    {
        // The greeting and system cards are filled before the dashboard await, so they appear even
        // if the dashboard call fails. LoadSystemCards is async void and is not awaited, so it
        // runs alongside the dashboard call.
        var session = _session.Require();
        WelcomeText.Text = "Welcome, " + session.FullName;
        DateText.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy");
        LoadSystemCards(session);
        try
        {
            var d = await App.Services.GetRequiredService<DashboardService>().GetAsync(session);
            ShowDashboard(session, d);
        }
        catch (Exception ex)
        {
            // On failure the tiles keep whatever they showed before, and the user gets a
            // notification with the exception message.
            Log.Error(ex, "Dashboard");
            Ui.Notify.Error("Dashboard figures could not be loaded: " + ex.Message, "Please check");
        }
    }

    private void ShowDashboard(SessionInfo s, Dashboard d)
    {
        Visibility Show(bool v) => v ? Visibility.Visible : Visibility.Collapsed;
        var t = d.Today;
        // The vehicles-inside tile appears if the user holds either the gate-entry permission or
        // the weighment permission.
        TileInside.Visibility = Show(s.Has("GATE.ENTRY") || s.Has("WEIGHMENT.CAPTURE"));
        VInside.Text = t.VehiclesInside.ToString(Indian);
        VInsideSub.Text = $"{t.Weighments} weighed today · {Q(t.WeighedQtl)}";
        TilePurchase.Visibility = Show(s.Has("PURCHASE.VIEW"));
        VPurchase.Text = Q(t.PurchaseQtl);
        VPurchaseSub.Text = $"{t.PurchaseBills} bill(s) · {Rs(t.PurchaseAmount)}";
        TileMilling.Visibility = Show(s.Has("MILLING.VIEW"));
        VMilling.Text = Q(t.MilledQtl);
        // Outturn is rice divided by paddy milled: 60 qtl of rice from 90 qtl milled gives 66.67
        // %. The zero check avoids dividing by zero on days with no milling.
        VMillingSub.Text = t.MilledQtl > 0
            ? $"Rice {Q(t.RiceQtl)} · outturn {(t.RiceQtl / t.MilledQtl) * 100:0.00} %"
            : "No milling yet today";
        TileSales.Visibility = Show(s.Has("SALES.VIEW"));
        VSales.Text = Rs(t.SalesAmount);
        VSalesSub.Text = $"{t.SalesInvoices} invoice(s) · {Q(t.SalesQtl)}";

        // Cleared first so that a refresh does not stack a second set of buttons.
        PendingList.Children.Clear();
        AddPending(d.Pending.PurchaseWeighments, "paddy vehicle(s) to bill", "purchase");
        AddPending(d.Pending.Dispatches, "dispatch(es) to invoice", "sales");
        AddPending(d.Pending.CmrWeighments, "CMR truck(s) to receive", "cmr");
        // AddPending skips zero counts, so an empty panel means all three counts are zero.
        if (PendingList.Children.Count == 0)
        {
            PendingList.Children.Add(new TextBlock { Text = "Nothing pending. All weighed vehicles are billed.", Style = (Style)FindResource("Sub") });
        }

        // The money card depends on whether the service returned Money, not on a permission check
        // here.
        MoneyCard.Visibility = Show(d.Money is not null);
        if (d.Money is { } money)
        {
            VCash.Text = Rs(money.Cash);
            VBank.Text = Rs(money.Bank);
            VReceive.Text = Rs(money.ToReceive);
            VPay.Text = Rs(money.ToPay);
        }

        StockCard.Visibility = Show(s.Has("STOCK.VIEW"));
        // The stock list is bound even when the card is hidden by permission.
        StockList.ItemsSource = d.Stock;
        StockEmpty.Visibility = Show(d.Stock.Count == 0);

        CmrCard.Visibility = Show(s.Has("CMR.VIEW"));
        CmrList.ItemsSource = d.Cmr;
        CmrEmpty.Visibility = Show(d.Cmr.Count == 0);

        MonthCard.Visibility = Show(d.Month is not null);
        if (d.Month is { } m)
        {
            // The month name comes from the local clock, not from the dashboard data.
            MonthTitle.Text = $"THIS MONTH — {DateTime.Today:MMMM}".ToUpperInvariant();
            MPurchase.Text = Q(m.PurchaseQtl) + " · " + Rs(m.PurchaseAmount);
            MSales.Text = Q(m.SalesQtl) + " · " + Rs(m.SalesAmount);
            MMilled.Text = Q(m.MilledQtl);
            // A null outturn is shown as a dash instead of a number.
            MOutturn.Text = m.OutturnPercent is decimal o ? $"{o:0.00} %" : "—";
        }

        // The column count matches the visible tiles, so hidden tiles leave no gaps; three of four
        // visible gives three columns. Math.Max keeps at least one column when every tile is
        // hidden.
        TodayRow.Columns = Math.Max(1, TodayRow.Children.OfType<UIElement>().Count(c => c.Visibility == Visibility.Visible));
        BottomRow.Columns = Math.Max(1, BottomRow.Children.OfType<UIElement>().Count(c => c.Visibility == Visibility.Visible));

        // Must be set before BuildLegend and DrawChart, because both read _days.
        _days = d.Days;
        ChartCard.Visibility = Show(_days.Count > 0);
        BuildLegend(s);
        DrawChart();
    }

    /// <summary>Legend follows the same roles the chart uses.</summary>
    private void BuildLegend(SessionInfo s)
    {
        Legend.Children.Clear();
        if (s.Has("PURCHASE.VIEW"))
        {
            // Legend totals add up every day in the chart, not just today.
            AddLegend(BoughtBrush, "Paddy bought", _days.Sum(x => x.PurchaseQtl));
        }

        if (s.Has("SALES.VIEW"))
        {
            AddLegend(SoldBrush, "Sold", _days.Sum(x => x.SalesQtl));
        }
    }

    /// <summary>Redraw when the chart is resized.</summary>
    private void Chart_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

    private void DrawChart()
    {
        Chart.Children.Clear();
        // Leaves the canvas empty when there is no data or while it is under 50 px wide, for
        // example before layout when ActualWidth is still 0.
        if (_days.Count == 0 || Chart.ActualWidth < 50)
        {
            return;
        }

        // Permissions are read again here so the bars match the legend built with the same keys.
        var session = _session.Require();
        var showBought = session.Has("PURCHASE.VIEW");
        var showSold = session.Has("SALES.VIEW");

        var text = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush");
        var line = Frozen(global::System.Windows.Media.Color.FromArgb(0x22, 0, 0, 0));
        // 52 px on the left hold the value labels, which are 44 px wide and right-aligned.
        const double left = 52;
        double width = Chart.ActualWidth - left;
        // 20 px at the bottom are kept for date labels and 4 px at the top as a margin.
        double height = Chart.ActualHeight - 20 - 4;
        // Only the series the user may see affect the scale.
        decimal max = _days.Max(x => Math.Max(showBought ? x.PurchaseQtl : 0, showSold ? x.SalesQtl : 0));
        // An all-zero chart uses 10 as its top, since Log10 of zero would break NiceCeiling. A
        // maximum of 137 gives a top of 200.
        double top = NiceCeiling(max == 0 ? 10 : (double)max);

        // Gridlines and axis values at zero, half and the top.
        foreach (double fraction in new[] { 0.0, 0.5, 1.0 })
        {
            // Fraction 0 falls on the baseline at 4 + height, and fraction 1 falls at y = 4.
            double y = 4 + height - fraction * height;
            // The baseline is drawn in the text brush and thicker; the other gridlines are a faint
            // translucent black.
            Chart.Children.Add(new Line
            {
                X1 = left,
                X2 = left + width,
                Y1 = y,
                Y2 = y,
                Stroke = fraction == 0 ? text : line,
                StrokeThickness = fraction == 0 ? 1 : 0.8,
            });
            var label = new TextBlock
            {
                Text = (top * fraction).ToString("#,##0", Indian),
                FontSize = 11,
                Foreground = text,
                Width = 44,
                TextAlignment = System.Windows.TextAlignment.Right,
            };
            Canvas.SetLeft(label, 0);
            // Moved up 8 px so the 11-pt label sits across its gridline.
            Canvas.SetTop(label, y - 8);
            Chart.Children.Add(label);
        }

        // One entry per permitted measure, in a fixed order: bought first, then sold.
        var series = new List<(global::System.Windows.Media.Brush Brush, string Name, Func<DashDay, decimal> Value)>();
        if (showBought)
        {
            series.Add((BoughtBrush, "Paddy bought", x => x.PurchaseQtl));
        }

        if (showSold)
        {
            series.Add((SoldBrush, "Sold", x => x.SalesQtl));
        }

        // Each day gets an equal slot of width; 700 px over 7 days gives 100 px per slot.
        double slot = width / _days.Count;
        // Bars share 60 % of the slot, minus 2 px gaps between them, and are capped at 22 px. With
        // two series in a 100 px slot this gives (60 − 2) / 2 = 29, which is capped to 22.
        double barWidth = Math.Min(22, (slot * 0.6 - 2 * (series.Count - 1)) / series.Count);
        for (int i = 0; i < _days.Count; i++)
        {
            var day = _days[i];
            double groupW = series.Count * barWidth + (series.Count - 1) * 2;
            // Centres the group in its slot: a group of 2 × 22 + 2 = 46 px starts 27 px into a 100
            // px slot.
            double x0 = left + i * slot + (slot - groupW) / 2;
            for (int s = 0; s < series.Count; s++)
            {
                decimal value = series[s].Value(day);
                // Any non-zero value gets at least 2 px so it stays visible. With a top of 200 and
                // a height of 176, a value of 1 would be 0.88 px and is raised to 2.
                double h = value == 0 ? 0 : Math.Max(2, (double)value / top * height);
                double x = x0 + s * (barWidth + 2);
                // Zero values draw no bar but still get a hover area below.
                if (h > 0)
                {
                    var bar = new Border
                    {
                        Width = barWidth,
                        Height = h,
                        Background = series[s].Brush,
                        CornerRadius = new CornerRadius(Math.Min(4, barWidth / 2), Math.Min(4, barWidth / 2), 0, 0),
                    };
                    Canvas.SetLeft(bar, x);
                    // Bars grow upward from the baseline, so their top is the baseline minus the
                    // bar height.
                    Canvas.SetTop(bar, 4 + height - h);
                    Chart.Children.Add(bar);
                }

                // Invisible hit area covers the whole column height, so tiny values are hoverable too.
                var hit = new Border
                {
                    Width = barWidth + 2,
                    Height = height,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ToolTip = $"{series[s].Name} · {day.Date:ddd dd MMM}: {Q(value)}",
                };
                // The hit area extends 1 px on each side of the bar, covering the 2 px gap between
                // bars.
                Canvas.SetLeft(hit, x - 1);
                Canvas.SetTop(hit, 4);
                Chart.Children.Add(hit);
            }

            var label = new TextBlock
            {
                Text = day.Date == DateOnly.FromDateTime(DateTime.Today) ? "Today" : day.Date.ToString("ddd dd", CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = text,
                Width = slot,
                TextAlignment = System.Windows.TextAlignment.Center,
            };
            // Each label spans the whole slot and is centred under its bar group.
            Canvas.SetLeft(label, left + i * slot);
            Canvas.SetTop(label, 4 + height + 3);
            Chart.Children.Add(label);
        }
    }

    /// <summary>Round the axis up to 1/2/2.5/5 times a power of ten.</summary>
    private static double NiceCeiling(double v)
    {
        // Magnitude is the largest power of ten not above v. For 2600 it is 1000, and 1000, 2000
        // and 2500 fall short, so 5000 is returned.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (double s in new[] { 1.0, 2.0, 2.5, 5.0, 10.0 })
        {
            if (s * magnitude >= v)
            {
                return s * magnitude;
            }
        }
        return 10 * magnitude;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // A fresh licence check is taken and passed into the dialog.
        var state = App.Services.GetRequiredService<LicenseService>().Check();
        var win = new ActivationWindow(state) { Owner = Window.GetWindow(this) };
        // Only a confirmed dialog refreshes the licence and system cards; the dashboard figures
        // are not reloaded.
        if (win.ShowDialog() == true)
        {
            LoadSystemCards(_session.Require());
        }
    }

    /// <summary>
    /// Licence text is set before the first await; system information fills in after
    /// SystemInfoService returns.
    /// </summary>
    private async void LoadSystemCards(SessionInfo s)
    {
        var state = App.Services.GetRequiredService<LicenseService>().Check();
        LicCustomer.Text = state.License?.CustomerName ?? "—";
        LicExpiry.Text = state.License is { } lic ? $"{(lic.IsDemo ? "Demo until" : "Valid until")} {lic.ExpiresOn:dd-MM-yyyy}" : "";
        LicModules.Text = state.License is { Modules.Count: > 0 } lic2 ? "Modules: " + string.Join(", ", lic2.Modules) : "";

        // Show the bar while on the demo or when the licence does not allow work.
        // Hide it for a full licence that allows work.
        bool demoPassed = state.License?.IsDemo == true;
        if (state.AllowsTransactions && !demoPassed)
        {
            LicenseBar.IsOpen = false;
            LicenseBar.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Still working but on the demo: say so, and say how to keep working.
            LicenseBar.Title = state.AllowsTransactions ? "Demo version" : "Read-only mode";
            LicenseBar.Message = state.AllowsTransactions
                ? state.Message + " Use “Activate full version” below to keep working after the demo."
                : state.Message;
            // A demo that still works is shown as informational; read-only mode is shown as a
            // warning.
            LicenseBar.Severity = state.AllowsTransactions ? InfoBarSeverity.Informational : InfoBarSeverity.Warning;
            LicenseBar.Visibility = Visibility.Visible;
            LicenseBar.IsOpen = true;
        }
        var config = App.Services.GetRequiredService<WeldaNor.Services.Infrastructure.AppConfig>();
        // Shown on a demo or in read-only mode, but never on a client installation.
        ActivateButton.Visibility = (demoPassed || !state.AllowsTransactions)
            && config.DeploymentMode != WeldaNor.Domain.DeploymentMode.Client ? Visibility.Visible : Visibility.Collapsed;

        var info = await App.Services.GetRequiredService<SystemInfoService>().GetAsync();
        bool asClient = config.DeploymentMode == WeldaNor.Domain.DeploymentMode.Client;
        // On a client, the machine name reported by SystemInfoService is shown as the server it
        // connects to.
        SysMode.Text = asClient ? "Client of " + info.MachineName : $"{config.DeploymentMode} mode";
        SysDb.Text = $"Database v{info.SchemaVersion}  ·  app v{typeof(App).Assembly.GetName().Version?.ToString(3)}";
        // A client shows the configured server address with the data root reported by the server;
        // other modes show the local configured data root.
        SysFolder.Text = asClient ? "Server " + config.ServerAddress + " · data " + info.DataRoot : config.DataRoot;
        // Backup is the server's job; on a client it says so instead of acting.
        BackupButton.Visibility = asClient ? Visibility.Collapsed : Visibility.Visible;
        // In modes other than Client and Server, BackupText keeps its existing text.
        if (asClient)
        {
            BackupText.Text = "Backups are made on the server PC automatically every day.";
        }
        else if (config.DeploymentMode == WeldaNor.Domain.DeploymentMode.Server)
        {
            BackupText.Text = "The WeldaNor Server service also makes a backup every day.";
        }
        // Enabled only with the backup permission, whether or not the button is visible.
        BackupButton.IsEnabled = s.Has("BACKUP.RUN");
    }

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the backup runs so that repeated clicks cannot start overlapping backups.
        BackupButton.IsEnabled = false;
        try
        {
            var config = App.Services.GetRequiredService<WeldaNor.Services.Infrastructure.AppConfig>();
            var result = await App.Services.GetRequiredService<BackupService>()
                .BackupAsync(WeldaNor.Services.Infrastructure.AppPaths.BackupsFolder(config.DataRoot), "manual", 30);
            BackupText.Text = result.Message;
            if (result.Success)
            {
                WeldaNor.App.Ui.Notify.Success(result.Message, "Backup complete");
            }
            else
            {
                WeldaNor.App.Ui.Notify.Error(result.Message, "Backup failed");
            }
            Log.Information("Manual backup: {Success} {Message}", result.Success, result.Message);
            // Records the user and an action code that tells a successful backup from a failed
            // one.
            await App.Services.GetRequiredService<ActivityLogService>().WriteAsync(_session.Require().UserId,
                result.Success ? "BACKUP" : "BACKUP_FAILED", result.Message);
        }
        finally
        {
            // Restored from the permission rather than set to true, so a user without BACKUP.RUN
            // never sees the button enabled.
            BackupButton.IsEnabled = _session.Require().Has("BACKUP.RUN");
        }
    }

    /// <summary>Pending work, as buttons that open its page.</summary>
    private void AddPending(int count, string text, string page)
    {
        if (count == 0)
        {
            return;
        }
        var b = new global::Wpf.Ui.Controls.Button
        {
            // The Tag holds the page key that Tile_Click passes to MainWindow.Navigate.
            Content = $"{count}  {text}",
            Tag = page,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            Icon = new global::Wpf.Ui.Controls.SymbolIcon(global::Wpf.Ui.Controls.SymbolRegular.ChevronRight16, 14, false),
        };
        b.Click += Tile_Click;
        PendingList.Children.Add(b);
    }

    /// <summary>Legend item: colour swatch, name and total.</summary>
    private void AddLegend(System.Windows.Media.Brush brush, string label, decimal total)
    {
        // The 16 px left margin separates consecutive legend items.
        var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(16, 0, 0, 0) };
        item.Children.Add(new global::System.Windows.Controls.Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = brush, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        item.Children.Add(new TextBlock { Text = label + "  " + Q(total), Margin = new System.Windows.Thickness(6, 0, 0, 0), FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush") });
        Legend.Children.Add(item);
    }
}
