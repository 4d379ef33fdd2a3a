using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Views;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;

namespace WeldaNor.App.Ui;

/// <summary>
/// Lets a picker grow inline: F2 on a lookup opens an add window, saves, and hands
/// the new row back to be selected — so no one ever has to leave the screen they
/// were working on.
/// </summary>
public static class MasterQuickAdd
{
    /// <param name="preset">Optional values to start the new record from.</param>
    public static void Attach(ComboBox combo, string masterKey, Func<MasterRecord, Task> onSaved,
                              Func<MasterRecord>? preset = null)
    {
        combo.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.F2) return;
            // Handled keeps F2 from reaching the combo or other handlers.
            e.Handled = true;
            // The preset is built at key press, not at attach time.
            var created = await ShowAsync(Window.GetWindow(combo), masterKey, preset?.Invoke());
            if (created is null) return;
            await onSaved(created);
            combo.Focus();          // keep the keyboard where the operator left it
        };
    }

    /// <summary>Opens the add form and saves; returns the record, or null if cancelled.</summary>
    public static async Task<MasterRecord?> ShowAsync(Window? owner, string masterKey, MasterRecord? preset = null)
    {
        var session = App.Services.GetRequiredService<WeldaNor.Services.Core.UserSession>().Require();
        // Rights are checked again on every open, since ShowAsync can be called without Attach.
        if (!session.Has("MASTERS.EDIT"))
        {
            Notify.Error("You do not have permission to add master records.", "Not allowed");
            return null;
        }

        var def = MasterCatalog.Get(masterKey);
        var record = preset ?? new MasterRecord();

        // Only seed defaults for a genuinely fresh record — preset values win.
        if (record.Id == 0)
            foreach (var f in def.Fields.Where(f => f.Kind == FieldKind.Bool && record[f.Column] is null))
                record[f.Column] = f.Column == "track_batches";
        var lookups = await MasterForm.LoadLookupsAsync(def, session);

        var win = new QuickAddWindow(def, record, lookups) { Owner = owner };
        // Saved is returned only when the dialog closes with a true result.
        return win.ShowDialog() == true ? win.Saved : null;
    }
}
