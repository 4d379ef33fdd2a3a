using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace WeldaNor.App.Views;

/// Cold-start feedback in the WeldaNor brand - an ERP opens slowly, so we show it.
public partial class SplashWindow : Window
{
    /// <summary>
    /// Startup never closes the splash in under ten seconds.
    /// </summary>
    private static readonly TimeSpan MinimumShown = TimeSpan.FromSeconds(10);

    private readonly Stopwatch _shown = Stopwatch.StartNew();

    public SplashWindow()
    {
        InitializeComponent();

        VersionText.Text = "Version " + WeldaNor.App.Ui.Vendor.Version;
        VendorText.Text = "Example Systems, Sampletown, Demo State";
    }

    public async Task StatusAsync(string text)
    {
        StatusText.Text = text;
        // Let WPF actually paint this frame before we go back to blocking work.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// Hold the splash for its minimum so it never just flashes past.
    public async Task CloseGentlyAsync()
    {
        // If startup took 3 s, it waits 7 s; after 12 s it closes at once.
        var remaining = MinimumShown - _shown.Elapsed;
        if (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining);
        }
        Close();
    }
}
