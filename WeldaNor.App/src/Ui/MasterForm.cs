/*
 * Builds an editing form from a master definition and reads the user's input back into a record.
 * LoadLookupsAsync fetches the option list for each lookup field, and the constructor receives
 * those lists. Build adds a label, an editor and optional help text for each field, and registers
 * each editor under its column. ReadInto then reads every editor back according to its control
 * type. Build must run before ReadInto, because Read looks up each field's editor by column. The
 * lookup lists are shared state: a quick-add save reloads one list and refills its combo.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Services.Masters;

namespace WeldaNor.App.Ui;

/// <summary>
/// Builds a real-looking form for one master of any kind, straight from its
/// <see cref="MasterDefinition"/>. Lookup fields offer adding a new entry inline (F2).
/// </summary>
public sealed class MasterForm
{
    private readonly MasterDefinition _def;
    /// <summary>
    /// Option lists keyed by lookup master key. A quick-add save replaces the entry for its master
    /// in place.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<LookupItem>> _lookups;
    private readonly bool _canEdit;
    private readonly FrameworkElement _resources;
    /// <summary>
    /// Editors keyed by column; refilled on every Build and used by Read, FirstEditor and
    /// LookupHasFocus.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _editors = new();

    public MasterForm(MasterDefinition def, Dictionary<string, IReadOnlyList<LookupItem>> lookups,
                      bool canEdit, FrameworkElement resourceOwner)
    {
        _def = def;
        _lookups = lookups;
        _canEdit = canEdit;
        _resources = resourceOwner;
    }

    /// <summary>First real field — where the cursor should land when the form opens.</summary>
    public FrameworkElement? FirstEditor => _editors.Values.FirstOrDefault();

    /// <summary>True while focus is inside a lookup dropdown (so Enter shouldn't save).</summary>
    public bool LookupHasFocus => _editors.Values.OfType<ComboBox>()
        .Any(c => c.Tag is string && c.IsKeyboardFocusWithin);

    /// <summary>
    /// Lists are keyed by master, so two fields on the same master share one entry, and the later
    /// load overwrites the earlier.
    /// </summary>
    public static async Task<Dictionary<string, IReadOnlyList<LookupItem>>> LoadLookupsAsync(
        MasterDefinition def, WeldaNor.Services.Core.SessionInfo session)
    {
        var service = App.Services.GetRequiredService<MasterService>();
        var result = new Dictionary<string, IReadOnlyList<LookupItem>>();
        foreach (var f in def.Fields.Where(f => f.Kind == FieldKind.Lookup))
            result[f.LookupMaster] = await service.LookupAsync(f.LookupMaster, session);
        return result;
    }

    public void Build(Panel target, MasterRecord record)
    {
        // Clearing both keeps _editors matching exactly what is on screen when Build is called
        // again.
        target.Children.Clear();
        _editors.Clear();

        foreach (var f in _def.Fields)
        {
            // The hint appears only when editing is allowed, the same condition under which
            // BuildLookupCombo attaches quick-add.
            string suffix = f.Kind == FieldKind.Lookup && _canEdit ? "   (F2 = add new)" : "";
            target.Children.Add(new TextBlock
            {
                Text = f.Label + (f.Required ? " *" : "") + suffix,
                Style = (Style)_resources.FindResource("FieldLabel"),
            });

            var editor = CreateEditor(f, record[f.Column]);
            // Read-only users still see every value, but the controls are disabled.
            editor.IsEnabled = _canEdit;
            _editors[f.Column] = editor;
            target.Children.Add(editor);

            if (f.Help is not null)
                target.Children.Add(new TextBlock
                {
                    Text = f.Help,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 3, 0, 0),
                    Foreground = _resources.TryFindResource("TextFillColorTertiaryBrush") as Brush ?? Brushes.Gray,
                });
        }
    }

    public void ReadInto(MasterRecord rec)
    {
        foreach (var f in _def.Fields)
            rec[f.Column] = Read(f);
    }

    // ------------------------------------------------------------------

    private FrameworkElement CreateEditor(MasterField f, object? value) => f.Kind switch
    {
        FieldKind.Bool => new CheckBox
        {
            Content = "Yes",
            IsChecked = value is bool b && b,
        },

        FieldKind.Date => new DatePicker
        {
            SelectedDate = value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : null,
        },

        FieldKind.Choice => new ComboBox
        {
            ItemsSource = (f.Required ? f.Options : f.Options.Prepend(new ChoiceOption("", "—"))).ToList(),
            DisplayMemberPath = "Label",
            SelectedValuePath = "Value",
            SelectedValue = value as string ?? (f.Required ? null : ""),
        },

        FieldKind.Lookup => BuildLookupCombo(f, value as long?),

        FieldKind.MultiChoice => BuildMulti(f, value as IReadOnlyList<string> ?? Array.Empty<string>()),

        _ => BuildText(f, value),
    };

    /// <summary>
    /// Decimals use "0.###" with invariant culture, so 12.5000 shows as "12.5" and 3.14159 as
    /// "3.142". A MaxLength of 0 means no limit, which applies to every kind except the three
    /// text-like ones.
    /// </summary>
    private static Wpf.Ui.Controls.TextBox BuildText(MasterField f, object? value)
    {
        var box = new Wpf.Ui.Controls.TextBox
        {
            Text = value switch
            {
                decimal dec => dec.ToString("0.###", Inv),
                _ => Convert.ToString(value, Inv) ?? "",
            },
            MaxLength = f.Kind is FieldKind.Text or FieldKind.MultiLineText or FieldKind.Code ? f.MaxLength : 0,
        };
        if (f.Kind == FieldKind.MultiLineText)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 60;
        }
        if (f.Kind is FieldKind.Code or FieldKind.Phone)
            box.CharacterCasing = CharacterCasing.Upper;
        if (f.Kind is FieldKind.Weight or FieldKind.Money or FieldKind.Integer or FieldKind.Percent)
            box.TextAlignment = TextAlignment.Right;
        // Time fields: a one-line hint of the expected format, no extra controls.
        if (f.Kind == FieldKind.Time)
            box.PlaceholderText = "HH:mm";
        return box;
    }

    /// <summary>
    /// Each option's value is stored in its checkbox Tag, which Read collects from the checked
    /// boxes.
    /// </summary>
    private static WrapPanel BuildMulti(MasterField f, IReadOnlyList<string> selected)
    {
        var panel = new WrapPanel();
        foreach (var option in f.Options)
            panel.Children.Add(new CheckBox
            {
                Content = option.Label,
                Tag = option.Value,
                IsChecked = selected.Contains(option.Value),
                Margin = new Thickness(0, 0, 14, 6),
            });
        return panel;
    }

    /// <summary>
    /// The Tag holds the master key, and LookupHasFocus uses it to tell lookup combos from choice
    /// combos.
    /// </summary>
    private ComboBox BuildLookupCombo(MasterField f, long? current)
    {
        var combo = new ComboBox
        {
            DisplayMemberPath = "Display",
            SelectedValuePath = "Id",
            IsEditable = true,             // type to jump on a long list
            IsTextSearchEnabled = true,
            Tag = f.LookupMaster,
            ToolTip = "F2 — add a new " + MasterCatalog.Get(f.LookupMaster).Title.ToLowerInvariant(),
        };
        FillLookup(combo, f, current);
        // After a save, the list for that master is reloaded from the service and the new record's
        // Id is selected. Only this combo is refilled.
        if (_canEdit) MasterQuickAdd.Attach(combo, f.LookupMaster, async saved =>
        {
            var service = App.Services.GetRequiredService<MasterService>();
            var session = App.Services.GetRequiredService<WeldaNor.Services.Core.UserSession>().Require();
            _lookups[f.LookupMaster] = await service.LookupAsync(f.LookupMaster, session);
            FillLookup(combo, f, saved.Id);
        });
        return combo;
    }

    private void FillLookup(ComboBox combo, MasterField f, long? current)
    {
        // Inactive entries are kept only when they are the record's current value, and get "
        // (inactive)" appended. For example, a current Id 7 pointing at an inactive "Argon" shows
        // as "Argon (inactive)", while other inactive entries are dropped.
        var items = (_lookups.GetValueOrDefault(f.LookupMaster) ?? Array.Empty<LookupItem>()).Where(i =>
        {
            if (i.IsActive) return true;
            return i.Id == current;
        }).Select(i => i is { IsActive: false } ? i with { Display = i.Display + " (inactive)" } : i).ToList();

        // Optional fields get a placeholder with Id 0. Read turns it back into null because it
        // only accepts positive ids.
        if (!f.Required) items.Insert(0, new LookupItem(0, "—", true));

        combo.ItemsSource = items;
        // A null value selects the Id 0 placeholder on optional fields and leaves no selection on
        // required ones.
        combo.SelectedValue = current ?? (f.Required ? default(long?) : 0L);
    }

    private object? Read(MasterField f)
    {
        // The lookup arm must come before the general ComboBox arm. An empty choice string becomes
        // null, an indeterminate checkbox becomes false, and text editors return their raw string
        // unparsed, even for numeric kinds.
        return _editors[f.Column] switch
        {
            CheckBox c => c.IsChecked ?? false,
            DatePicker d => d.SelectedDate is { } dt ? DateOnly.FromDateTime(dt) : (object?)null,
            ComboBox combo when f.Kind == FieldKind.Lookup => combo.SelectedValue is long id && id > 0 ? id : null,
            ComboBox combo => combo.SelectedValue as string is { Length: > 0 } s ? s : null,
            WrapPanel wrap => wrap.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                                                                .Select(c => (string)c.Tag!).ToList(),
            TextBox t => t.Text,
            _ => null,
        };
    }

    /// <summary>
    /// Invariant culture keeps the shown number format independent of the user's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
