/*
 * Shows and edits one company's details, logo, units and financial years through CompanyService,
 * always scoped to the session's company id. ReloadAsync fills the company fields and both grids
 * on load and again after each successful company, unit or financial-year save. _info keeps the
 * last loaded company record, and saves send a copy built from it with the edited fields, so
 * values such as RowVersion carry over. A BusinessRuleException from a save is shown as text
 * beside the form rather than thrown.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;

namespace WeldaNor.App.Views.Pages;

public partial class CompanyPage : UserControl
{
    private readonly MainWindow _main;
    /// <summary>
    /// Both services are resolved when the page is constructed, so App.Services and a session must
    /// already be set up by then.
    /// </summary>
    private readonly CompanyService _company = App.Services.GetRequiredService<CompanyService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Stays null until the first reload finishes; the company handlers return early while it is
    /// null.
    /// </summary>
    private CompanyInfo? _info;
    private string? _logoPath;
    /// <summary>
    /// The unit shown in the editor; an Id of 0 marks a unit that has not been saved yet.
    /// </summary>
    private BranchInfo? _editingUnit;

    public CompanyPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// With selectUnitId the grid reselects that unit after reloading; without it the editor resets
    /// to a blank new unit, which happens after every save in this page.
    /// </summary>
    private async Task ReloadAsync(long? selectUnitId = null)
    {
        _info = await _company.GetCompanyAsync(_session.CompanyId);
        CName.Text = _info.Name;
        CLegal.Text = _info.LegalName ?? "";
        CGstin.Text = _info.Gstin ?? "";
        CPan.Text = _info.Pan ?? "";
        CPhone.Text = _info.Phone ?? "";
        CEmail.Text = _info.Email ?? "";
        CCity.Text = _info.City ?? "";
        CState.Text = _info.StateCode ?? "";
        CAddress.Text = _info.Address ?? "";
        ShowLogo(_info.LogoPath);

        var units = await _company.ListBranchesAsync(_session.CompanyId);
        UnitsGrid.ItemsSource = units;
        if (selectUnitId != null)
            UnitsGrid.SelectedItem = units.FirstOrDefault(u => u.Id == selectUnitId);
        else
            NewUnit_Click(this, new RoutedEventArgs());

        FyGrid.ItemsSource = await _company.ListFinancialYearsAsync(_session.CompanyId);
    }

    /// <summary>
    /// Runs without being awaited by callers, and _logoPath is set first so a later company save
    /// writes back this path even if loading fails to give an image.
    /// </summary>
    private async void ShowLogo(string? path)
    {
        _logoPath = path;
        LogoImage.Source = await WeldaNor.App.Ui.ImageLoader.LoadStoredAsync(path);
        NoLogoText.Visibility = LogoImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task SaveLogoAsync(string? path, string message)
    {
        await _company.SetLogoAsync(_session, path);
        var current = await _company.GetCompanyAsync(_session.CompanyId);
        // Only LogoPath and RowVersion come from the fresh record, so _info keeps its other loaded
        // values and the next company update uses the row version written by SetLogoAsync.
        _info = _info! with { LogoPath = current.LogoPath, RowVersion = current.RowVersion };
        ShowLogo(current.LogoPath);
        Notify.Success(message, "Saved");
    }

    private async void ChooseLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        // A cancelled dialog, or no company loaded yet, leaves everything unchanged.
        if (dialog.ShowDialog() != true || _info == null) return;

        CError.Text = "";
        try
        {
            var store = App.Services.GetRequiredService<FileStoreService>();
            // The file store keeps the image bytes under the chosen file's extension and returns
            // the stored path, which SaveLogoAsync then records on the company.
            var path = await store.SaveLogoAsync(_session, _session.CompanyId,
                Path.GetExtension(dialog.FileName), await File.ReadAllBytesAsync(dialog.FileName));
            await SaveLogoAsync(path, "Logo saved. It now appears on the login screen.");
        }
        catch (BusinessRuleException ex) { CError.Text = ex.Message; }
    }

    private async void RemoveLogo_Click(object sender, RoutedEventArgs e)
    {
        if (_info?.LogoPath == null) return;
        if (!await Notify.ConfirmAsync("Remove logo",
                "Remove the company logo from the login screen and printouts?", "Remove"))
            return;
        try { await SaveLogoAsync(null, "Logo removed."); }
        catch (BusinessRuleException ex) { CError.Text = ex.Message; }
    }

    private async void SaveCompany_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        CError.Text = "";
        try
        {
            // LogoPath is taken from _logoPath so saving the text fields keeps the logo currently
            // shown.
            await _company.UpdateCompanyAsync(_session, _info with
            {
                Name = CName.Text, LegalName = CLegal.Text, Gstin = CGstin.Text, Pan = CPan.Text,
                Phone = CPhone.Text, Email = CEmail.Text, City = CCity.Text, StateCode = CState.Text,
                Address = CAddress.Text, LogoPath = _logoPath,
            });
            Notify.Success("Company details saved.", "Saved");
            await ReloadAsync();
            // The main window header is refreshed after the reload so a changed company name shows
            // there too.
            await _main.RefreshHeaderAsync();
        }
        catch (BusinessRuleException ex) { CError.Text = ex.Message; }
    }

    private void UnitsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UnitsGrid.SelectedItem is BranchInfo b) ShowUnit(b);
    }

    private void NewUnit_Click(object sender, RoutedEventArgs e)
    {
        UnitsGrid.SelectedItem = null;
        // A blank active unit with Id 0, so SaveUnit_Click creates it instead of updating one.
        ShowUnit(new BranchInfo(0, "", "", null, null, true, 0));
    }

    private void ShowUnit(BranchInfo b)
    {
        _editingUnit = b;
        UnitEditor.IsEnabled = true;
        UError.Text = "";
        UnitTitle.Text = b.Id == 0 ? "New unit" : "Unit — " + b.Name;
        UCode.Text = b.Code;
        UName.Text = b.Name;
        UGstin.Text = b.Gstin ?? "";
        UAddress.Text = b.Address ?? "";
        UActive.IsChecked = b.IsActive;
        UCode.Focus();
    }

    private async void SaveUnit_Click(object sender, RoutedEventArgs e)
    {
        var b = _editingUnit;
        if (b == null) return;
        UError.Text = "";
        try
        {
            // IsChecked is nullable; comparing with true turns an unset box into false.
            await _company.SaveBranchAsync(_session, b with
            {
                Code = UCode.Text, Name = UName.Text, Gstin = UGstin.Text,
                Address = UAddress.Text, IsActive = UActive.IsChecked == true,
            });
            // b is the copy from before the save, so its Id still tells whether the unit was new.
            Notify.Success(b.Id == 0
                ? "Unit created. You can now give users access to it in Users & roles."
                : "Unit saved.", "Saved");
            await ReloadAsync();
            await _main.RefreshHeaderAsync();
        }
        catch (BusinessRuleException ex) { UError.Text = ex.Message; }
    }

    private async void AddFy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var f = await _company.AddNextFinancialYearAsync(_session);
            Notify.Success(
                $"Financial year {f.Code} created ({f.Start:dd-MM-yyyy} to {f.End:dd-MM-yyyy}).", "Saved");
            await ReloadAsync();
        }
        catch (BusinessRuleException ex) { await Notify.AlertAsync("Financial year", ex.Message); }
    }
}
