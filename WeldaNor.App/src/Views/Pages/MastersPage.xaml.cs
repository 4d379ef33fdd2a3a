/*
 * Lets the user pick a master type from a grouped list, browse its records in a searchable grid,
 * and view, add, edit, activate or deactivate one record at a time. Choosing a master reloads
 * lookup lists and records, rebuilds the grid columns, and fills a fresh DataTable of formatted
 * strings. Selecting a grid row opens that record in a generated form. Saving or toggling goes
 * through MasterService and then reloads. The editor state lives in _def, _records, _lookups,
 * _form and _current, and _suppressGridSelection keeps programmatic grid changes from reopening
 * the editor.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;

namespace WeldaNor.App.Views.Pages;

public partial class MastersPage : UserControl
{
    /// <summary>
    /// Fixed culture for every displayed date and number, so the grid looks the same under any user
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly MasterService _service = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Set once from the session's MASTERS.EDIT right; it gates the buttons, form editability, and
    /// the Save and Active handlers.
    /// </summary>
    private readonly bool _canEdit;

    private MasterDefinition? _def;
    private IReadOnlyList<MasterRecord> _records = [];
    /// <summary>
    /// Keyed by lookup master key and rebuilt on each reload; Display uses it to turn ids into
    /// text, and the form receives it too.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<LookupItem>> _lookups = new();
    private MasterForm? _form;
    /// <summary>
    /// Record open in the editor; Id 0 marks a new, unsaved record, and null means nothing is open.
    /// </summary>
    private MasterRecord? _current;
    /// <summary>
    /// True while code replaces the grid's source or selection, so Grid_SelectionChanged ignores
    /// those events.
    /// </summary>
    private bool _suppressGridSelection;

    public MastersPage()
    {
        InitializeComponent();
        _canEdit = _session.Has("MASTERS.EDIT");
        NewButton.Visibility = _canEdit ? Visibility.Visible : Visibility.Collapsed;
        BuildMasterList();
    }

    private void BuildMasterList()
    {
        // GroupBy keeps groups and their definitions in catalog order.
        foreach (var group in MasterCatalog.All.GroupBy(d => d.Group)) {
            // group header (not selectable)
            MasterList.Items.Add(new ListBoxItem {
                Content = new TextBlock { Text = group.Key.ToUpperInvariant(), Style = (Style)FindResource("GroupHeader") },
                IsEnabled = false,
                Focusable = false
            });
            foreach (var def in group)
                MasterList.Items.Add(new ListBoxItem { Content = def.Title, Tag = def, Padding = new Thickness(10, 7, 10, 7) });
        }
        // Index 0 is the disabled header of the first group, so index 1 is its first master;
        // setting it raises MasterList_SelectionChanged, which loads that master.
        MasterList.SelectedIndex = 1; // first real master
    }

    private async void MasterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Header items carry no Tag, so they stop here.
        if (MasterList.SelectedItem is not ListBoxItem { Tag: MasterDefinition def }) return;
        _def = def;
        TitleText.Text = def.Title;
        // With Help "Units" this yields "Units  ·  F2 new · …"; without Help only the shortcut
        // hint shows.
        HelpText.Text = (def.Help is null ? "" : def.Help + "  ·  ") + "F2 new · Ctrl+S save · Esc cancel · Ctrl+F search";
        SearchBox.Text = "";
        // Reload first so StartNew opens a blank record against the new master's fields.
        await ReloadAsync();
        StartNew();
    }

    /// <summary>
    /// Lookups load before records because ApplyFilter's Display needs them to format lookup cells;
    /// selectId is forwarded to reselect a row.
    /// </summary>
    private async Task ReloadAsync(long? selectId = null)
    {
        if (_def is null) return;
        try {
            _lookups.Clear();
            // One call per lookup field, awaited in turn; two fields naming the same master share
            // one dictionary entry.
            foreach (var f in _def.Fields.Where(f => f.Kind is FieldKind.Lookup))
                _lookups[f.LookupMaster!] = await _service.LookupAsync(f.LookupMaster!, _session);

            _records = await _service.ListAsync(_def, _session, ShowInactive.IsChecked == true);
            BuildColumns();
            ApplyFilter(selectId);
        } catch (BusinessRuleException ex) {
            Notify.Error(ex.Message, "Please check");
        }
    }

    private void BuildColumns()
    {
        RecordsGrid.Columns.Clear();
        // i counts only listed fields, matching ApplyFilter's column names: with fields A
        // (listed), B (hidden), C (listed), A binds to c0 and C to c1.
        int i = 0;
        foreach (var f in _def!.Fields.Where(f => f.ShowInList))
            RecordsGrid.Columns.Add(new DataGridTextColumn {
                Header = f.Label,
                Binding = new Binding($"c{i++}"),
                Width = DataGridLength.Auto,
                MinWidth = 70
            });
        // Star width gives Status whatever space the auto-sized columns leave.
        RecordsGrid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("status"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
    }

    private void ApplyFilter(long? selectId = null)
    {
        // Must use the same ShowInList filter and order as BuildColumns, or cells land under the
        // wrong headers.
        var cols = _def!.Fields.Where(f => f.ShowInList).ToList();
        var table = new DataTable();
        table.Columns.Add("id", typeof(long));
        for (int i = 0; i < cols.Count; i++) table.Columns.Add($"c{i}", typeof(string));
        table.Columns.Add("status", typeof(string));

        var term = SearchBox.Text.Trim();
        foreach (var rec in _records) {
            // Cells are formatted before matching, so search works on shown text such as "Yes" or
            // "01-02-2024".
            var cells = cols.Select(f => Display(f, rec[f.Column])).ToList();
            // An empty term keeps every record; otherwise any listed cell must contain it,
            // case-insensitively; id and status are not searched.
            if (term.Length > 0 && !cells.Any(c => c.Contains(term, StringComparison.OrdinalIgnoreCase))) continue;
            var row = table.NewRow();
            row["id"] = rec.Id;
            for (int i = 0; i < cells.Count; i++) row[$"c{i}"] = cells[i];
            row["status"] = rec.IsActive ? "Active" : "Inactive";
            table.Rows.Add(row);
        }
        _suppressGridSelection = true;
        RecordsGrid.ItemsSource = table.DefaultView;
        _suppressGridSelection = false;
        // For example "3 of 10 records" when a search hides seven.
        CountText.Text = $"{table.Rows.Count} of {_records.Count} records";

        // The flag is already cleared here on purpose. Reselecting fires Grid_SelectionChanged,
        // which reopens the editor on the reloaded record; a search reselects the record already
        // open, which stays as it is with its unsaved edits. If the record is filtered out,
        // nothing is selected.
        if (selectId is { } id) {
            // Linear scan of the visible rows; a record hidden by the search is not found.
            var row = table.DefaultView.Cast<DataRowView>().FirstOrDefault(r => (long)r["id"] == id);
            if (row is not null) {
                RecordsGrid.SelectedItem = row;
                RecordsGrid.ScrollIntoView(row);
            }
        }
    }

    private string Display(MasterField f, object? v)
    {
        if (v is null) return "";
        switch (v) {
            case bool b: return b ? "Yes" : "No";
            case DateOnly d: return d.ToString("dd-MM-yyyy", Inv);
            // Money keeps two decimals (1234.5 → "1,234.50"); other decimals show up to three
            // (1234.5 → "1,234.5").
            case decimal m: return m.ToString(f.Kind == FieldKind.Money ? "#,##0.00" : "#,##0.###", Inv);
            case IReadOnlyList<string> multi:
                // Each stored value maps to its option label; a value with no option is shown raw.
                return string.Join(", ", multi.Select(x => f.Options.FirstOrDefault(o => o.Value == x)?.Label ?? x));
            case long lid when f.Kind == FieldKind.Lookup:
                // An id missing from the loaded lookup list shows as "#42".
                return _lookups.GetValueOrDefault(f.LookupMaster!)?.FirstOrDefault(l => l.Id == lid)?.Display ?? $"#{lid}";
            case string s when f.Kind == FieldKind.Choice:
                return f.Options.FirstOrDefault(o => o.Value == s)?.Label ?? s;
            default:
                return Convert.ToString(v, Inv) ?? "";
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Passing the open record's id keeps it selected while it still matches.
        if (_def is not null) ApplyFilter(_current?.Id);
    }

    private async void ShowInactive_Changed(object sender, RoutedEventArgs e) => await ReloadAsync(_current?.Id);

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores cleared selections, so deselecting a row leaves the editor as it is.
        if (_suppressGridSelection || RecordsGrid.SelectedItem is not DataRowView row) return;
        var id = (long)row["id"];
        // Null when the id is absent, which makes ShowEditor show its empty state.
        var record = _records.FirstOrDefault(r => r.Id == id);
        // A search keeps the same record objects, so the open record is not rebuilt; after a
        // reload the objects are new, so the form is rebuilt.
        if (!ReferenceEquals(record, _current)) ShowEditor(record);
    }

    private void ShowEditor(MasterRecord? record)
    {
        _current = record;
        ErrorText.Text = "";
        EditorFields.Children.Clear();
        _form = null;
        bool editing = record is not null;

        SaveButton.Visibility = editing && _canEdit ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = editing && _canEdit ? Visibility.Visible : Visibility.Collapsed;
        // Activation needs a saved record, so it is hidden for new ones.
        ActiveButton.Visibility = editing && _canEdit && record!.Id != 0 ? Visibility.Visible : Visibility.Collapsed;

        if (record is null) {
            EditorTitle.Text = "No record selected";
            EditorStatus.Text = _canEdit ? "Select a record to edit, or press F2 to add a new one." : "Select a record to view it.";
            return;
        }

        EditorTitle.Text = record.Id == 0 ? $"New — {_def!.Title}" : $"{_def!.Title} #{record.Id}";
        EditorStatus.Text = record.Id == 0 ? "Fields marked * are required." : record.IsActive ? "Active" : "Inactive — not offered in new entries";
        ActiveButton.Content = record.IsActive ? "Deactivate" : "Activate";
        ActiveButton.Appearance = record.IsActive ? Wpf.Ui.Controls.ControlAppearance.Danger : Wpf.Ui.Controls.ControlAppearance.Success;
        CancelButton.Content = record.Id == 0 ? "Clear" : "Cancel";

        // A new form replaces the old one each time; the previous controls were cleared above.
        _form = new MasterForm(_def, _lookups, _canEdit, this);
        _form.Build(EditorFields, record);
        // Focus is deferred to Input priority so the controls just built can accept it.
        if (_form.FirstEditor is { } first && _canEdit)
            Dispatcher.BeginInvoke(() => first.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void New_Click(object sender, RoutedEventArgs e) => StartNew();

    private void StartNew()
    {
        if (_def is null) return;
        // Clears the grid selection without triggering Grid_SelectionChanged; read-only users get
        // the empty editor instead of a new record.
        _suppressGridSelection = true;
        RecordsGrid.SelectedItem = null;
        _suppressGridSelection = false;
        if (!_canEdit) { ShowEditor(null); return; }

        var rec = new MasterRecord();
        // Bool fields get explicit values up front rather than staying unset.
        foreach (var f in _def.Fields.Where(f => f.Kind is FieldKind.Bool))
            rec[f.Column] = f.Column == "track_batches"; // sensible default: track batches on
        ShowEditor(rec);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+S calls this directly, so a Save button disabled by a pending save is honoured here.
        if (_def is null || _current is null || !_canEdit || !SaveButton.IsEnabled) return;
        ErrorText.Text = "";
        // Only Id, RowVersion and IsActive come from the open record; the form fills every field
        // value.
        var draft = new MasterRecord { Id = _current.Id, RowVersion = _current.RowVersion, IsActive = _current.IsActive };
        _form?.ReadInto(draft);

        // Disabled during the call so repeat clicks and Ctrl+S return early; finally re-enables it
        // on every path.
        SaveButton.IsEnabled = false;
        try {
            var saved = await _service.SaveAsync(_def, _session, draft);
            Notify.Success($"{_def.Title}: {saved[_def.DisplayColumn]} saved.", "Saved");
            // After a successful save the list reloads with no selection and a blank new record
            // opens.
            await ReloadAsync();
            StartNew();
        } catch (BusinessRuleException ex) {
            ShowError(ex.Message);
        } catch (Exception ex) {
            // Unexpected failures are logged with the master key and shown with a "Could not
            // save:" prefix.
            Serilog.Log.Error(ex, "Saving {Master} failed", _def.Key);
            ShowError("Could not save: " + ex.Message);
        } finally {
            SaveButton.IsEnabled = true;
        }
    }

    // Messages can be multi-line; the toast carries the first line and the full
    // text stays in the form.
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        // "A\nB" gives the toast "A  (see all errors below the form)", while ErrorText keeps both
        // lines.
        Notify.Error(message.Split('\n')[0] + (message.Contains('\n') ? "  (see all errors below the form)" : ""), "Not saved");
        // Loaded priority lets layout take in the new text before scrolling to it.
        Dispatcher.BeginInvoke(new Action(() => ErrorText.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Discards unsaved edits; for a new record this is the Clear action.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => StartNew();

    private async void Active_Click(object sender, RoutedEventArgs e)
    {
        if (_def is null || _current is null || _current.Id == 0 || !_canEdit) return;
        bool activate = !_current.IsActive;
        var name = _current[_def.DisplayColumn];
        // Only deactivation asks for confirmation; activation proceeds at once.
        if (!activate && !await Notify.ConfirmAsync("Deactivate record", $"Deactivate '{name}'? It will no longer be offered in new entries. Existing documents are not affected.", "Deactivate"))
            return;
        try {
            await _service.SetActiveAsync(_def, _session, _current.Id, activate, _current.RowVersion);
            Notify.Success($"'{name}' {(activate ? "activated" : "deactivated")}.", "Saved");
            await ReloadAsync(_current.Id);
            // Opens the reloaded record even if the search hides its row; if the reloaded list
            // lacks it, the editor shows no record.
            ShowEditor(_records.FirstOrDefault(r => r.Id == _current.Id));
        } catch (BusinessRuleException ex) {
            // Unlike save errors, these appear only in the form, with no toast.
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so the page sees keys before the focused field does.
    /// </summary>
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F2 / Ctrl+S / Esc work even from inside the form — but F2 must not swallow
        // the lookup dialog's own New button.
        if (e.Key is Key.F2 && _form?.LookupHasFocus == true) return;
        // e.Handled stops the focused control from also acting on the key.
        if (e.Key == Key.F2) { New_Click(sender, e); e.Handled = true; return; }
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; return; }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { SearchBox.Focus(); e.Handled = true; return; }
        // Escape acts only while a record is open, so with no record it reaches other controls.
        if (e.Key == Key.Escape && _current is not null) { Cancel_Click(sender, e); e.Handled = true; return; }
    }
}
