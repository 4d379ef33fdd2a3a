/*
 * Lets a manager list the branch's weighbridges, edit one in a side pane, save it, and try its
 * serial settings live before saving. Picking a row calls Show, which fills the editor. Save and
 * Test both build a record from the form with ReadForm. Test opens a temporary adapter through
 * IndicatorManager under a negative id, while a 500 ms timer polls its status. Show, Save and
 * Unloaded all call StopTest first, so a test adapter never outlives the settings it was opened
 * with.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Hardware.Indicators;
using WeldaNor.Services.Core;
using WeldaNor.Services.Weighing;

namespace WeldaNor.App.Views.Pages;

public partial class WeighbridgeSetupPage : UserControl {
    private readonly WeighbridgeAdminService _admin = App.Services.GetRequiredService<WeighbridgeAdminService>();
    private readonly IndicatorManager _indicators = App.Services.GetRequiredService<IndicatorManager>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Runs only while a test is open, and refreshes the weight and status text twice a second.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Holds the formatted lines for the most recent test readings, at most 12 after each trim in
    /// OnTestReading.
    /// </summary>
    private readonly Queue<string> _raw = new();

    /// <summary>The row being edited in the pane, or a brand-new one (Id==0).</summary>
    private WeighbridgeInfo? _editing;
    /// <summary>The temporary "Test" connection — its own notional id, never shown in the weighing screen.</summary>
    private IIndicatorSource? _test;

    public WeighbridgeSetupPage() {
        InitializeComponent();
        // Baud rates are listed as text because EBaud is read back through its Text and parsed by
        // Num.
        EBaud.ItemsSource = new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" };
        EDataBits.ItemsSource = new[] { "8", "7" };
        EParity.ItemsSource = WeighbridgeAdminService.ParityValues;
        EStopBits.ItemsSource = WeighbridgeAdminService.StopBitValues;
        EProtocol.ItemsSource = WeighingUi.ProtocolOptions.Select(o => new { o.Code, o.Label }).ToList();
        RefreshPorts();

        _statusTimer.Tick += (_, _) => UpdateTestStatus();
        // Reloads on every Loaded, so returning to the page shows the current rows.
        Loaded += async (_, _) => await ReloadAsync();
        // Leaving the page closes any test adapter and stops the timer.
        Unloaded += (_, _) => StopTest();
    }

    private void RefreshPorts() {
        // Keeps the typed or selected port across the ItemsSource swap.
        var current = EPort.Text;
        EPort.ItemsSource = SerialIndicatorSource.AvailablePorts();
        EPort.Text = current;
    }
    private void RefreshPorts_Click(object sender, RoutedEventArgs e) => RefreshPorts();

    private async Task ReloadAsync(long? selectId = null) {
        // IsActive:false — managers need to find and reactivate an instrument that has been switched off.
        var rows = (await _admin.ListAsync(_session.BranchId, false)).Select(i => new Row(i)).ToList();
        ListGrid.ItemsSource = rows;
        // After a save the saved row is reselected; if it is not found, SelectedItem becomes null.
        // An empty list opens a blank new form instead.
        if (selectId is { } id)
            ListGrid.SelectedItem = rows.FirstOrDefault(r => r.Info.Id == id);
        else if (rows.Count > 0)
            ListGrid.SelectedItem = rows[0];
        else
            New_Click(this, new RoutedEventArgs());
    }

    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (ListGrid.SelectedItem is Row row)
            Show(row.Info);
    }

    private void New_Click(object sender, RoutedEventArgs e) {
        // Clearing the selection raises SelectionChanged with no Row, so ListGrid_SelectionChanged
        // does not overwrite the defaults shown next.
        ListGrid.SelectedItem = null;
        Show(new WeighbridgeInfo(0, "WB1", "Main weighbridge",
            SerialIndicatorSource.AvailablePorts().FirstOrDefault(), 9600, 8, "None", "One", "AUTO",
            StableReadings: 5, StableToleranceKg: 0m, MinWeightKg: 100m, CapacityKg: 60000m,
            Simulate: false, IsActive: true, RowVersion: 0));
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private void Show(WeighbridgeInfo w) {
        // Any running test used the previous row's settings, so it is closed before the editor
        // changes.
        StopTest();
        _editing = w;
        // Users without the permission can still browse the rows but cannot change them.
        Editor.IsEnabled = _session.Has("WEIGHBRIDGE.SETUP");
        ErrorText.Text = "";
        EditorTitle.Text = w.Id == 0 ? "New weighbridge" : "Weighbridge — " + w.Name;
        ECode.Text = w.Code;
        EName.Text = w.Name;
        ESimulate.IsChecked = w.Simulate;
        EPort.Text = w.ComPort ?? "";
        EBaud.Text = w.BaudRate.ToString(Inv);
        EDataBits.SelectedItem = w.DataBits.ToString(Inv);
        EParity.SelectedItem = w.Parity;
        EStopBits.SelectedItem = w.StopBits;
        EProtocol.SelectedValue = w.Protocol;
        EStable.Text = w.StableReadings.ToString(Inv);
        // "0.###" drops trailing zeros and keeps up to three decimals, so 0.5000 shows as "0.5".
        ETolerance.Text = w.StableToleranceKg.ToString("0.###", Inv);
        EMin.Text = w.MinWeightKg.ToString("0.###", Inv);
        // A null capacity shows blank, which Num maps to -1 and ReadForm back to null.
        ECapacity.Text = w.CapacityKg?.ToString("0.###", Inv) ?? "";
        EActive.IsChecked = w.IsActive;
    }

    /// <summary>
    /// Copies _editing with the form's values, so Id and RowVersion carry over unchanged. Requires
    /// a row in the editor. A bad number throws BusinessRuleException from Num. The (int) casts
    /// truncate, so "9600.7" becomes 9600.
    /// </summary>
    private WeighbridgeInfo ReadForm() {
        var capacity = Num(ECapacity.Text, "Capacity", required: false);
        return _editing!
            with {
                Code = ECode.Text,
                Name = EName.Text,
                Simulate = ESimulate.IsChecked == true,
                ComPort = EPort.Text.Trim(),
                BaudRate = (int)Num(EBaud.Text, "Baud rate"),
                DataBits = int.Parse((string?)EDataBits.SelectedItem ?? "8", Inv),
                Parity = (string?)EParity.SelectedItem ?? "None",
                StopBits = (string?)EStopBits.SelectedItem ?? "One",
                Protocol = (string?)EProtocol.SelectedValue ?? "AUTO",
                StableReadings = (int)Num(EStable.Text, "Stable readings"),
                StableToleranceKg = Num(ETolerance.Text, "Tolerance"),
                MinWeightKg = Num(EMin.Text, "Minimum weight"),
                // Negative encodes "clear it".
                CapacityKg = capacity < 0 ? null : capacity,
                IsActive = EActive.IsChecked == true
            };
    }

    private async void Save_Click(object sender, RoutedEventArgs e) {
        if (_editing is null) return;
        ErrorText.Text = "";
        try {
            StopTest();
            // Uses the id returned by SaveAsync, so a new row (Id 0) can be reselected and closed
            // under its stored id.
            var id = await _admin.SaveAsync(_session, ReadForm());
            // Drop the cached adapter so the new parameters are used straight away.
            _indicators.Close(id);
            Notify.Success("Weighbridge saved.", "Saved");
            // Reselecting the row calls Show again, which refreshes the editor title and values.
            await ReloadAsync(id);
        } catch (BusinessRuleException ex) {
            ErrorText.Text = ex.Message;
        }
    }

    private void Test_Click(object sender, RoutedEventArgs e) {
        // The same button starts and stops the test.
        if (_test is not null) {
            StopTest();
            return;
        }
        try {
            var cfg = ReadForm();
            // A temporary negative id, so it never shares an adapter with the saved indicator.
            var temp = WeighingUi.ToConfig(cfg) with { Id = -1 - Math.Abs(cfg.Id) };
            _raw.Clear();
            RawBox.Text = "";
            // The handler is attached after Open and removed in StopTest before Close.
            _test = _indicators.Open(temp);
            _test.ReadingReceived += OnTestReading;
            _statusTimer.Start();
            TestButton.Content = "Stop test";
            UpdateTestStatus();
        } catch (BusinessRuleException ex) {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Dispatcher.BeginInvoke runs the handler body on the dispatcher's thread, so _raw and RawBox
    /// are only touched there.
    /// </summary>
    private void OnTestReading(IndicatorReading r) => Dispatcher.BeginInvoke(() => {
        // Each line shows local time, the raw frame with control characters spelled out, and the
        // decoded weight. Older lines are then dropped down to 12.
        _raw.Enqueue($"{r.ReceivedUtc.ToLocalTime():HH:mm:ss.f}  {Visible(r.Raw)}  →  {r.Kg:0.###} kg {(r.Stable ? "STABLE" : "moving")}");
        while (_raw.Count > 12) _raw.Dequeue();
        RawBox.Text = string.Join(Environment.NewLine, _raw);
        RawBox.ScrollToEnd();
    });

    /// <summary>Make control characters visible — exactly what the protocol decoder has to cope with.</summary>
    private static string Visible(string s) =>
        s.Replace("\x02", "<STX>").Replace("\x03", "<ETX>").Replace("\r", "<CR>").Replace("\n", "<LF>");

    private void UpdateTestStatus() {
        if (_test is null) {
            TestWeight.Text = "—";
            TestStatus.Text = "Press Start test to open the port with the settings on the right.";
            return;
        }
        // Last stays null until the first reading arrives, and the weight then shows a dash.
        var last = _test.Last;
        TestWeight.Text = last is null ? "—" : $"{last.Kg:#,##0.###} kg";
        // The fallback branch covers any other status and reports whether the last reading was
        // stable.
        TestStatus.Text = _test.Status switch {
            IndicatorStatus.Disconnected => "Not connected — " + (_test.LastError ?? "opening port…"),
            IndicatorStatus.NoData => "Port open, but no data from the indicator. Check baud rate, cable and that the indicator is on.",
            _ => last!.Stable ? "Connected · STABLE" : "Connected · weight moving",
        };
    }

    private void StopTest() {
        // Also runs when no test is open, and then only resets the button and status text.
        _statusTimer.Stop();
        if (_test is not null) {
            _test.ReadingReceived -= OnTestReading;
            _indicators.Close(_test.Config.Id);
            _test = null;
        }
        TestButton.Content = "Start test";
        UpdateTestStatus();
    }

    /// <summary>
    /// Parse a setup number. Culture-invariant and comma-tolerant, so "9600" and "5" parse the same in any
    /// session culture. <paramref name="required"/> false returns -1 for a blank entry,
    /// used to clear an optional capacity.
    /// </summary>
    internal static decimal Num(string? text, string label, bool required = true) {
        // A blank optional entry returns -1, and ReadForm treats any negative capacity as "clear
        // it".
        if (!required && string.IsNullOrWhiteSpace(text)) return -1m;
        // Commas are stripped as thousands separators, so "1,200" gives 1200. NumberStyles.Number
        // also accepts a sign, a decimal point and surrounding spaces.
        if (!decimal.TryParse(text?.Replace(",", ""), System.Globalization.NumberStyles.Number, Inv, out var amount))
            throw new BusinessRuleException(label + ": enter a number.");
        return amount;
    }

    /// <summary>
    /// Wraps a WeighbridgeInfo with the display columns the list grid binds to.
    /// </summary>
    private sealed record Row(WeighbridgeInfo Info) {
        public string Code => Info.Code;
        public string Name => Info.Name;
        public string Protocol => Info.Protocol;
        /// <summary>
        /// For example, COM3 at 9600 baud with 8 data bits, "None" parity and "One" stop bit shows
        /// "COM3 · 9600 · 8N1". Any stop-bit value other than "One" or "Two" shows as 1.5.
        /// </summary>
        public string PortText => Info.Simulate ? "Simulated" : $"{Info.ComPort} · {Info.BaudRate} · {Info.DataBits}{Info.Parity[0]}{(Info.StopBits == "One" ? "1" : Info.StopBits == "Two" ? "2" : "1.5")}";
        public string StatusText => Info.IsActive ? "Active" : "Inactive";
    }
}
