using Wpf.Ui.Controls;

namespace WeldaNor.App.Ui;

/// <summary>
/// The one way the app talks to people. <see cref="Success"/> auto-dismisses as a
/// quiet toast; <see cref="Error"/> stays a little longer; without a presenter a plain
/// message box is shown. Irreversible actions go through <see cref="ConfirmAsync"/>
/// with the object named — never a generic "Are you sure?"
/// </summary>
public static class Notify
{
    /// <summary>
    /// Only one presenter is held, and a later Attach replaces it. Until one is attached, every
    /// notice falls back to a blocking message box.
    /// </summary>
    private static SnackbarPresenter? _presenter;

    public static void Attach(SnackbarPresenter presenter) => _presenter = presenter;

    public static void Success(string message, string title = "Saved") =>
        Show(title, message, ControlAppearance.Success, SymbolRegular.CheckmarkCircle24);

    public static void Info(string message, string title = "WeldaNor") =>
        Show(title, message, ControlAppearance.Info, SymbolRegular.Info24);

    public static void Error(string message, string title = "Please check") =>
        Show(title, message, ControlAppearance.Danger, SymbolRegular.ErrorCircle24);

    private static void Show(string title, string message, ControlAppearance appearance, SymbolRegular icon)
    {
        if (_presenter is null) { System.Windows.MessageBox.Show(message, title); return; }

        new Snackbar(_presenter)
        {
            Title = title,
            Content = message,
            Appearance = appearance,
            Icon = new SymbolIcon(icon, 14),
            Timeout = TimeSpan.FromSeconds(appearance == ControlAppearance.Danger ? 6 : 3),
        }.Show();
    }

    /// <summary>Confirm an irreversible action, naming the exact object.</summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var box = new MessageBox
        {
            Title = title,
            Content = message,
            PrimaryButtonText = confirmText,
            CloseButtonText = "Cancel",
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // Only the primary button confirms. Cancel or closing the box yields false.
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }

    /// <summary>OK-only notice alert (e.g. "uploaded successfully").</summary>
    public static Task AlertAsync(string title, string message)
    {
        var box = new MessageBox
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // Callers can await this to continue only after the alert is closed.
        return box.ShowDialogAsync();
    }
}
