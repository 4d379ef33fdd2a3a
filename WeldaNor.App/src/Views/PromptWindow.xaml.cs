/*
 * Shows a modal dialog that collects a remark and, when asked, a positive weight in kilograms;
 * after ShowDialog returns true, the caller reads Kg and Reason.
 */
using System.Globalization;
using System.Windows;

namespace WeldaNor.App.Views;

/// <summary>
/// A small modal prompt: a message, an optional weight field, and a remark.
/// </summary>
public partial class PromptWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly bool _askWeight;
    private readonly bool _reasonOptional;

    /// <summary>
    /// Stays null unless a weight was asked for and OK passed its check.
    /// </summary>
    public decimal? Kg { get; private set; }
    public string Reason => ReasonBox.Text.Trim();

    public PromptWindow(string title, string message, string okText, bool askWeight = false,
        decimal? initialKg = null, bool reasonOptional = false)
    {
        InitializeComponent();
        Title = title;
        this.Bar.Title = title;
        Message.Text = message;
        OkButton.Content = okText;

        _askWeight = askWeight;
        _reasonOptional = reasonOptional;

        WeightPanel.Visibility = askWeight ? Visibility.Visible : Visibility.Collapsed;
        if (reasonOptional) ReasonLabel.Text = "Remarks (optional)";
        if (initialKg.HasValue)
            WeightBox.Text = initialKg.Value.ToString("0.###", CultureInfo.InvariantCulture);

        // Focus starts in the weight box when one is shown, otherwise in the remark box.
        Loaded += (_, _) => (askWeight ? WeightBox : ReasonBox).Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";

        if (_askWeight)
        {
            // Commas are stripped as thousands separators before an invariant parse, so "1,250.5"
            // becomes 1250.5; zero, negative or unparsable input is rejected.
            if (!decimal.TryParse(WeightBox.Text.Replace(",", ""), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var kg) || kg <= 0)
            {
                ErrorText.Text = "Enter the weight in kg.";
                return;
            }
            Kg = kg;
        }

        // Reason is trimmed, so "  ab  " counts as 2 characters and fails.
        if (!_reasonOptional && Reason.Length < 5)
        {
            ErrorText.Text = "Enter a reason (at least 5 characters).";
            return;
        }

        // Setting DialogResult closes the dialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
