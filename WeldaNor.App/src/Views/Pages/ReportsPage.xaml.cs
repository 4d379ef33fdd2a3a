/*
 * Lists the reports in ReportService.Catalog that the session is permitted to see, under disabled
 * group headings, and runs the selected report into a DataGrid. Choosing a report shows the
 * parameter panels named by its flags and runs it at once; the Run button and F5 run it again.
 * RunAsync builds a ReportRequest from every parameter control, whether or not its panel is
 * visible. It passes each result to Render, which binds columns by position and records the
 * heading rows and the totals row. Grid_LoadingRow reads those to bold the rows. _result holds the
 * last successful report and decides whether Print and Export are enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Accounts;
using WeldaNor.Services.Cmr;
using WeldaNor.Services.Core;
using WeldaNor.Services.Reports;
using Serilog;

namespace WeldaNor.App.Views.Pages;

public partial class ReportsPage : UserControl
{
    private readonly ReportService _svc = App.Services.GetRequiredService<ReportService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    private ReportResult? _result;

    public ReportsPage()
    {
        InitializeComponent();

        // Build the grouped catalogue, permission-filtered.
        string? lastGroup = null;
        // A heading is added each time the group changes between consecutive reports, so a group
        // appearing in two separate runs of the catalogue gets two headings.
        foreach (var d in ReportService.Catalog.Where(d => _session.Has(d.Permission)))
        {
            if (d.Group != lastGroup)
            {
                lastGroup = d.Group;
                // Heading items have no Tag, so Current is null for them. Every heading except the
                // first gets a 10-unit top margin to separate the groups.
                ReportList.Items.Add(new ListBoxItem
                {
                    Content = lastGroup.ToUpperInvariant(), IsEnabled = false, FontSize = 11,
                    FontWeight = FontWeights.Bold, Foreground = (System.Windows.Media.Brush)FindResource("BrandBrush"),
                    Margin = new Thickness(0, ReportList.Items.Count == 0 ? 0 : 10, 0, 0)
                });
            }
            ReportList.Items.Add(new ListBoxItem { Content = d.Title, Tag = d, Padding = new Thickness(10, 6, 10, 6) });
        }

        Quick.ItemsSource = new[] { "Today", "This month", "Last month", "This year (FY)" };
        // Index 1 selects the "This month" range, from the first of the month to today.
        SetRange(1);
        PAsOn.SelectedDate = DateTime.Today;
        ShowParams(ReportParams.None);

        // The account and season lists load once. If loading fails, the error is only logged and
        // the lists stay empty, so requests carry null for account and season.
        Loaded += async (_, _) => await LoadParamListsAsync();
    }

    private ReportDefinition? Current =>
        (ReportList.SelectedItem as ListBoxItem)?.Tag as ReportDefinition;

    private async Task LoadParamListsAsync()
    {
        try
        {
            if (_session.Has("ACCOUNTS.VIEW"))
            {
                var accounts = await App.Services.GetRequiredService<AccountsService>().ListAccountsAsync(_session);
                PAccount.ItemsSource = accounts;
                // The account whose SystemKey is "CASH" is preselected. If there is none, nothing
                // is selected.
                PAccount.SelectedValue = accounts.FirstOrDefault(a => a.SystemKey == "CASH")?.Id;
            }
            if (_session.Has("CMR.VIEW"))
            {
                var seasons = await App.Services.GetRequiredService<CmrService>().ListSeasonsAsync(_session);
                PSeason.ItemsSource = seasons;
                // The first OPEN season is preferred, then the first season of any status.
                PSeason.SelectedItem = seasons.FirstOrDefault(s => s.Status == "OPEN") ?? seasons.FirstOrDefault();
            }
        }
        catch (Exception ex) { Log.Error(ex, "Report parameter lists"); }
    }

    private void SetRange(int quick)
    {
        var today = DateTime.Today;
        // The financial year starts on 1 April. A day in February gives 1 April of the previous
        // year, and a day in May gives 1 April of the same year.
        var fyStart = new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        (PFrom.SelectedDate, PTo.SelectedDate) = quick switch
        {
            0 => (today, today),
            1 => (new DateTime(today.Year, today.Month, 1), today),
            2 => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                  new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            _ => (fyStart, today),
        };
    }

    private void Quick_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 when the selection is cleared, so the dates are left untouched.
        if (Quick.SelectedIndex >= 0) SetRange(Quick.SelectedIndex);
    }

    private void ShowParams(ReportParams p)
    {
        RangePanel.Visibility = p.HasFlag(ReportParams.DateRange) ? Visibility.Visible : Visibility.Collapsed;
        AsOnPanel.Visibility = p.HasFlag(ReportParams.AsOn) ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = p.HasFlag(ReportParams.Account) ? Visibility.Visible : Visibility.Collapsed;
        SeasonPanel.Visibility = p.HasFlag(ReportParams.Season) ? Visibility.Visible : Visibility.Collapsed;
        // In the constructor no report is selected yet, so the Run button starts disabled.
        RunButton.IsEnabled = Current is not null;
    }

    private async void ReportList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early when the selection is cleared or is not a report item.
        if (Current is not { } def) return;
        ReportTitle.Text = def.Title;
        ReportDescription.Text = def.Description;
        ShowParams(def.Params);
        await RunAsync();
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private async Task RunAsync()
    {
        if (Current is not { } def) return;
        try
        {
            // A date picker left empty falls back to today.
            var request = new ReportRequest(
                DateOnly.FromDateTime(PFrom.SelectedDate ?? DateTime.Today),
                DateOnly.FromDateTime(PTo.SelectedDate ?? DateTime.Today),
                DateOnly.FromDateTime(PAsOn.SelectedDate ?? DateTime.Today),
                PAccount.SelectedValue as long?,
                (PSeason.SelectedItem as CmrSeason)?.Id);

            Mouse.OverrideCursor = Cursors.Wait;
            _result = await _svc.RunAsync(_session, def.Key, request);
            Render(_result);
        }
        catch (BusinessRuleException ex)
        {
            // A business-rule failure clears the grid and _result. Other failures keep the
            // previous report and its Print and Export buttons.
            _result = null;
            Grid.Columns.Clear(); Grid.ItemsSource = null; RowCount.Text = "";
            Notify.Error(ex.Message, "Please check");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Report {Key} failed", def.Key);
            Notify.Error("The report could not be made: " + ex.Message, "Please check");
        }
        finally
        {
            // The finally block restores the wait cursor on every path.
            Mouse.OverrideCursor = null;
            PrintButton.IsEnabled = ExportButton.IsEnabled = _result is not null;
        }
    }

    /// <summary>
    /// These hold indexes into the grid's rows. The totals row is added after all report rows, so
    /// its index equals Rows.Count and never falls among the heading indexes.
    /// </summary>
    private readonly HashSet<int> _headingRows = [];
    private int _totalsIndex = -1;

    private void Render(ReportResult r)
    {
        ReportTitle.Text = r.Title;
        ReportDescription.Text = r.Subtitle;

        Grid.Columns.Clear();
        var rightAlign = new Style(typeof(TextBlock));
        rightAlign.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        for (var i = 0; i < r.Columns.Count; i++)
        {
            var col = r.Columns[i];
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = col.Header,
                Binding = new Binding($"[{i}]"),
                ElementStyle = col.IsNumeric ? rightAlign : null,
                Width = col.Kind == ColKind.Text && i == r.Columns.Count - 1
                    ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
            });
        }

        var rows = r.Rows.Select(row => r.Columns.Select((c, i) =>
            ReportOutput.Cell(c, row[i])).ToArray()).ToList();
        _headingRows.Clear();
        for (var i = 0; i < r.Rows.Count; i++)
            if (r.Rows[i].Skip(1).All(x => x is null)) _headingRows.Add(i);  // group heading: name only
        _totalsIndex = -1;
        if (r.Totals is not null)
        {
            rows.Add(r.Columns.Select((_, i) => ReportOutput.Cell(r.Columns[i], r.Totals[i])).ToArray());
            _totalsIndex = rows.Count - 1;
        }
        Grid.ItemsSource = rows;
        // The count covers report rows only, not the added totals row.
        RowCount.Text = r.Rows.Count == 0 ? "No entries for this period." : $"{r.Rows.Count} row(s)";
        NotesText.Text = string.Join("  ", r.Notes);
    }

    /// <summary>Heading rows render bold, like the totals row.</summary>
    private void Grid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // Rows are reused as the grid scrolls, so the weight is reset to Normal as well as set to
        // Bold.
        var i = e.Row.GetIndex();
        e.Row.FontWeight = i == _totalsIndex || _headingRows.Contains(i)
            ? FontWeights.Bold : FontWeights.Normal;
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        try
        {
            // The company is fetched on each print, so the printout uses its current details.
            var co = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(_session.CompanyId);
            ReportOutput.Print(_result, co);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Report print failed");
            Notify.Error("Printing failed: " + ex.Message, "Please check");
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        try
        {
            var co = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(_session.CompanyId);
            // Only the company name is passed to the CSV export.
            ReportOutput.ExportCsv(_result, co.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Report export failed");
            Notify.Error("Export failed: " + ex.Message, "Please check");
        }
    }

    private async void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            // Marking the key handled stops F5 from being processed further.
            e.Handled = true;
            await RunAsync();
        }
    }
}
