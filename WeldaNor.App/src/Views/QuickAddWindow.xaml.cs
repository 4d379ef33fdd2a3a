using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using Serilog;

namespace WeldaNor.App.Views;

/// <summary>
/// Modal "create a missing master" window. On save it hands the new record back through
/// <see cref="Saved"/> so the caller can refresh its lookups and select the new item.
/// </summary>
public partial class QuickAddWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MasterDefinition _def;
    private readonly MasterForm _form;
    public MasterRecord? Saved { get; private set; }

    public QuickAddWindow(MasterDefinition def, MasterRecord? preset,
        Dictionary<string, IReadOnlyList<LookupItem>> lookups)
    {
        InitializeComponent();
        _def = def;
        Title = Bar.Title = $"New — {def.Title}";
        Heading.Text = $"Add {def.Title.ToLowerInvariant()}";

        _form = new MasterForm(def, lookups, canEdit: true, resourceOwner: this);
        _form.Build(FieldsPanel, preset);
        Loaded += (_, _) => _form.FirstEditor?.Focus();
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var rec = new MasterRecord();
        // Field values are read before the button is disabled and the save is awaited.
        _form.ReadInto(rec);

        // This blocks a second click while the save is in flight. The finally block re-enables the
        // button on every outcome.
        SaveButton.IsEnabled = false;
        try
        {
            var actor = App.Services.GetRequiredService<UserSession>().Require();
            var svc = App.Services.GetRequiredService<MasterService>();
            Saved = await svc.SaveAsync(_def, actor, rec);
            Notify.Success($"{_def.Title}: {Saved[_def.DisplayColumn]} added.", "Saved");
            // Saved holds the record the service returned, not the one read from the form. Setting
            // DialogResult closes the window.
            DialogResult = true;
        }
        catch (BusinessRuleException ex)
        {
            // Business rule messages are shown to the user as written. Any other error is logged
            // and shown with a prefix.
            ErrorText.Text = ex.Message;
            ErrorText.BringIntoView();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Quick add {Master} failed", _def.Key);
            ErrorText.Text = "Could not save: " + ex.Message;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must be exactly Ctrl, so Ctrl+Shift+S does not save. A Save button
        // disabled by a pending save is honoured here too.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (SaveButton.IsEnabled) Save_Click(sender, e);
            e.Handled = true;
        }
        // Esc closes — but not while an open lookup dropdown still owns focus.
        else if (e.Key == Key.Escape && !_form.LookupHasFocus)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}
