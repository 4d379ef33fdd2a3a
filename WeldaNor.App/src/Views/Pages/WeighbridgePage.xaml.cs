/*
 * Runs a weighbridge dashboard. It opens a live indicator source for the chosen weighbridge and
 * polls it every 300 ms to show the weight and whether it is stable, and it lists the vehicles
 * inside and those entered today. Choosing a row fills the vehicle panel, whose buttons depend on
 * visit status, slip state and session permissions; with no row chosen and gate-entry rights, the
 * gate-in form shows instead. Each saving action goes through RunAsync, whose _busy flag turns
 * away overlapping actions. After a weight is captured, camera snapshots taken at click time are
 * stored on the weighment and the lists reload with the same gate entry still chosen. A completed
 * weighment then prints its slip straight away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Hardware.Indicators;
using WeldaNor.Services.Core;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Weighing;

namespace WeldaNor.App.Views.Pages;

/// <summary>Weighbridge dashboard: arrive → weigh → print → leave.</summary>
public partial class WeighbridgePage : UserControl
{
    /// <summary>
    /// Services are resolved from the application container as the page is built, and
    /// GetRequiredService throws if one is not registered, so the page cannot be built without
    /// them.
    /// </summary>
    private readonly GateWeighmentService _svc = App.Services.GetRequiredService<GateWeighmentService>();
    private readonly WeighbridgeAdminService _wbAdmin = App.Services.GetRequiredService<WeighbridgeAdminService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly IndicatorManager _indicators = App.Services.GetRequiredService<IndicatorManager>();
    /// <summary>
    /// The session is taken once, so every permission check on this page reads this same value.
    /// </summary>
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Ticks on the UI thread, so UpdateLive can set controls directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly CameraAdminService _cameraAdmin = App.Services.GetRequiredService<CameraAdminService>();
    private readonly CameraWall _cameras = new(App.Services.GetRequiredService<CameraHub>());

    /// <summary>
    /// Null means no indicator is open, and UpdateLive then shows "NO WEIGHBRIDGE". It is set when
    /// a weighbridge is chosen and cleared by CloseSource.
    /// </summary>
    private IIndicatorSource? _source;
    /// <summary>
    /// The visit shown in the right panel. ReloadAsync uses its gate entry id to choose the same
    /// row again after a refresh, and Escape only acts while it is set.
    /// </summary>
    private VisitRow? _selected;
    /// <summary>
    /// Set only inside RunAsync. While it is true, further actions return at once and the capture
    /// button stays disabled.
    /// </summary>
    private bool _busy;

    private static readonly System.Windows.Media.Brush Green = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1e, 0x8e, 0x3e));
    private static readonly System.Windows.Media.Brush Amber = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xc7, 0x7c, 0x02));
    private static readonly System.Windows.Media.Brush Red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb3, 0x26, 0x1e));

    public WeighbridgePage()
    {
        InitializeComponent();
        // Items carry Code and Label, and the code below reads SelectedValue as the purpose code
        // string.
        GPurpose.ItemsSource = GatePurposes.All
            .Select(p => new { p.Code, p.Label })
            .ToList();
        _timer.Tick += (_, _) => UpdateLive();
        // InitAsync catches its own errors, so this async handler does not throw. It runs on each
        // load, which restarts the timer and reloads the lists.
        Loaded += async (_, _) => await InitAsync();
        // The indicator source and cameras are released and the live timer stopped when the page
        // leaves the screen; InitAsync starts the timer again when it is loaded again.
        Unloaded += (_, _) => { _timer.Stop(); CloseSource(); _cameras.Stop(); };
        CameraHost.Content = _cameras;
        // NewGateIn_Click checks the same permission again, because F3 reaches it without the
        // button.
        NewGateInButton.IsEnabled = _session.Has("GATE.ENTRY");
        // one-screen create: "+" on each dropdown while you are weighing
        AttachQuickAdd(GVehicle, "vehicles", () => Preset(("number", GVehicle.Text?.Trim()), ("vehicle_type", "LORRY")));
        AttachQuickAdd(GParty, "parties", () => Preset(("name", TypedText(GParty)),
            ("roles", new[] { PurposeIsOutward() ? "CUSTOMER" : "SUPPLIER" })));
        AttachQuickAdd(GAgency, "agencies", null);
        AttachQuickAdd(GItem, "items", null);
        AttachQuickAdd(GVariety, "varieties", () => Preset(("kind", PurposeIsOutward() ? "RICE" : "PADDY")));
    }

    /// <summary>
    /// Only these two codes count as outward. Any other purpose, or no selection at all, is treated
    /// as inward.
    /// </summary>
    private bool PurposeIsOutward()
    {
        var p = GPurpose.SelectedValue as string;
        return p is "OUTWARD_SALES" or "TRANSFER_OUT";
    }

    /// <summary>
    /// A pair is kept only if its value is a non-empty string or a non-null non-string. For
    /// example, ("name", null) with ("roles", [...]) gives a record holding only roles.
    /// </summary>
    private static MasterRecord Preset(params (string Prop, object? Value)[] values)
    {
        var r = new MasterRecord();
        foreach (var (prop, value) in values)
            if (value is string s ? s != "" : value is not null)
                r[prop] = value;
        return r;
    }

    /// <summary>
    /// Returns typed text only when no real item is chosen (id &gt; 0) and the text is not the "—"
    /// placeholder, so an existing party's name is never offered as a new one.
    /// </summary>
    private static string? TypedText(ComboBox c)
    {
        if (c.SelectedValue is long id && id > 0) return null;
        var t = c.Text?.Trim();
        return t is { Length: > 0 } && t != "—" ? t : null;
    }

    private void AttachQuickAdd(ComboBox combo, string masterKey, Func<MasterRecord>? preset)
        => MasterQuickAdd.Attach(combo, masterKey, async saved =>
        {
            await RefreshLookupAsync(combo, masterKey);
            // The vehicle dropdown holds plain display strings, so the new vehicle is put in by
            // its number. The other dropdowns hold items and are chosen by id.
            if (combo == GVehicle) combo.Text = (string)saved["number"]!;
            else combo.SelectedValue = saved.Id;
        }, preset);

    /// <summary>
    /// Inactive items are dropped and an id 0 "—" entry is put first. Sel reads id 0 as "none", and
    /// ResetGateInForm chooses it with 0L.
    /// </summary>
    private static List<LookupItem> WithNone(IEnumerable<LookupItem> items)
        => items.Where(i => i.IsActive).Prepend(new LookupItem(0, "—", true)).ToList();

    private async Task RefreshLookupAsync(ComboBox combo, string masterKey)
    {
        var data = await _masters.LookupAsync(masterKey, _session);
        // Vehicles become a list of active display strings with no "—" entry, so the field can
        // also take a number that is typed in.
        combo.ItemsSource = combo == GVehicle
            ? data.Where(v => v.IsActive).Select(v => v.Display).ToList()
            : (IEnumerable<object?>)WithNone(data);
    }

    private async Task InitAsync()
    {
        try
        {
            // Choosing index 0 fires WeighbridgeBox_SelectionChanged, which opens the indicator
            // and the cameras.
            var bridges = await _wbAdmin.ListAsync(_session.BranchId, activeOnly: true);
            WeighbridgeBox.ItemsSource = bridges;
            if (bridges.Count > 0) WeighbridgeBox.SelectedIndex = 0;
            else LiveHint.Text = "No weighbridge is set up. An administrator can add one in Weighbridge setup.";
            // Started before the lookups load, so the live weight keeps updating even if the
            // loading below throws into the catch.
            _timer.Start();
            await LoadLookupsAsync();
            await ReloadAsync();
            if (_selected is null) ShowVisit(null);   // nothing selected → empty state, not a blank panel
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Weighbridge page init");
            Notify.Error(ex.Message);
        }
    }

    /// <summary>
    /// The old indicator and cameras are closed first, so only one bridge is open at a time. The
    /// camera area stays hidden until the new bridge's cameras actually start.
    /// </summary>
    private async void WeighbridgeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CloseSource();
        _cameras.Stop();                        // old bridge's cameras off even if none here
        CameraHost.Visibility = Visibility.Collapsed;
        if (WeighbridgeBox.SelectedItem is WeighbridgeInfo w)
        {
            _source = _indicators.Open(WeighingUi.ToConfig(w));
            Serilog.Log.Information("Weighbridge {Code} opened ({Port}, {Protocol}, simulate={Sim})",
                w.Code, w.ComPort, w.Protocol, w.Simulate);
            await StartCamerasAsync(w.Id);
        }
        // Shows the new source's state at once instead of after the next tick.
        UpdateLive();
    }

    private async Task StartCamerasAsync(long weighbridgeId)
    {
        // Best-effort: a failed camera connection must never break the weighbridge or dashboard.
        try
        {
            var cams = await _cameraAdmin.GetConnectionsAsync(_session.BranchId, weighbridgeId);
            // A late completion must not relink cameras for a bridge that is no longer current.
            if (cams.Count == 0 || (WeighbridgeBox.SelectedItem as WeighbridgeInfo)?.Id != weighbridgeId) return;
            _cameras.Start(cams);
            CameraHost.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Cameras could not start");
        }
    }

    /// <summary>
    /// Runs after the weight is saved. Awaiting the snapshot task here means a failed snapshot also
    /// falls into the catch below.
    /// </summary>
    private async Task SavePhotosAsync(Task<IReadOnlyList<(int CameraNo, byte[] Jpeg)>> shots, VisitRow before, VisitRow after)
    {
        try
        {
            var jpegs = await shots;
            // With no photos or no weighment id, there is nothing to link the photos to, so
            // nothing is saved.
            if (jpegs.Count == 0 || after.WeighmentId is not { } wid) return;
            // Gross is assumed only when gross was empty before the capture and filled after it;
            // any other change counts as tare.
            var side = before.GrossKg is null && after.GrossKg is not null ? WeighSide.Gross : WeighSide.Tare;
            var now = DateTime.Now;
            // Uses the slip number, or the gate-in number when there is no slip, with every
            // non-letter-or-digit turned into '-'. For example, slip "WB/12" with gross from
            // camera 1 at 14:30:05 gives "WB-12_G1_143005.jpg".
            var id = new string((after.SlipNo ?? after.GateInNo).Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
            var store = App.Services.GetRequiredService<FileStoreService>();
            var files = new List<(int, string)>();
            foreach (var (no, jpeg) in jpegs)
                files.Add((no, await store.SaveImageAsync(_session, $"{id}_{side.ToString()[0]}{no}_{now:HHmmss}.jpg", jpeg)));
            await _svc.AddImagesAsync(_session, wid, side, files);
        }
        catch (Exception ex)
        {
            // The weight is already saved — a missing photo must not look like a failed weighing.
            Serilog.Log.Error(ex, "Weighment photos could not be saved");
            Notify.Error("Weight saved, but camera photos could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// A second call returns at once because the field is already null.
    /// </summary>
    private void CloseSource()
    {
        if (_source is null) return;
        _indicators.Close(_source.Config.Id);
        _source = null;
    }

    // ---------------- Live weight light ----------------

    private void UpdateLive()
    {
        if (_source is null)
        {
            SetPill("NO WEIGHBRIDGE", Red);
            LiveWeight.Text = "—";
            return;
        }
        (_source as IndicatorSourceBase)?.RaiseStatusIfChanged();
        var r = _source.Last;
        switch (_source.Status)
        {
            case IndicatorStatus.Disconnected:
                SetPill("NOT CONNECTED", Red);
                LiveWeight.Text = "—";
                LiveHint.Text = _source.LastError ?? "Opening port…";
                break;
            case IndicatorStatus.NoData:
                SetPill("INDICATOR OFF", Red);
                LiveWeight.Text = "—";
                LiveHint.Text = "No data from the indicator — check that it is on and the cable is connected.";
                break;
            default:
                // Connected and any other status not handled above come here.
                var stable = r?.Stable ?? false;
                SetPill(stable ? "STABLE" : "MOVING", stable ? Green : Amber);
                // "#,##0" rounds to whole kilograms with group separators from the current
                // culture. For example, 12345.6 shows as "12,346 kg" where the separator is a
                // comma.
                LiveWeight.Text = (r?.Kg ?? 0).ToString("#,##0") + " kg";
                LiveHint.Text = _source.Config.Simulate
                    ? "Simulated weights (test without indicator)"
                    : _source.Config.Name;
                break;
        }
        // A STABLE pill alone is not enough: capturing also needs no action running and a status
        // of exactly Connected.
        CaptureButton.IsEnabled = !_busy
            && _source.Status == IndicatorStatus.Connected
            && (r?.Stable ?? false);
    }

    private void SetPill(string text, System.Windows.Media.Brush brush)
    {
        StatusText.Text = text;
        StatusPill.Background = brush;
    }

    // ---------------- Visits list ----------------

    private async Task LoadLookupsAsync()
    {
        // Full list for the gate-in form (only active shown there).
        await RefreshLookupAsync(GVehicle, "vehicles");
        // Loaded one after another; the first failure stops the rest and goes to InitAsync's
        // catch.
        await RefreshLookupAsync(GParty, "parties");
        await RefreshLookupAsync(GAgency, "agencies");
        await RefreshLookupAsync(GItem, "items");
        await RefreshLookupAsync(GVariety, "varieties");
    }

    /// <summary>
    /// Both lists are fetched fresh. Afterwards the given gate entry, or else the one already
    /// shown, is chosen again.
    /// </summary>
    private async Task ReloadAsync(long? selectGateEntryId = null)
    {
        var inside = (await _svc.ListInsideAsync(_session)).Select(v => new VisitItem(v)).ToList();
        var today = (await _svc.ListForDateAsync(_session, DateOnly.FromDateTime(DateTime.Today)))
            .Select(v => new VisitItem(v)).ToList();
        InsideGrid.ItemsSource = inside;
        TodayGrid.ItemsSource = today;
        InsideCount.Text = $"{inside.Count} vehicle(s) inside";
        var gateEntryId = selectGateEntryId ?? _selected?.GateEntryId;
        if (gateEntryId is { } id)
        {
            var grid = ListTabs.SelectedIndex == 1 ? TodayGrid : InsideGrid;
            var list = ListTabs.SelectedIndex == 1 ? today : inside;
            // Searches the visible tab's list first, then today's list. A vehicle found only in
            // today's list while Inside is showing (for example, one that has left) is shown in
            // the panel without a row chosen in the grid.
            var item = list.FirstOrDefault(i => i.Visit.GateEntryId == id) ?? today.FirstOrDefault(i => i.Visit.GateEntryId == id);
            // Setting SelectedItem also fires Grid_SelectionChanged, which shows the same visit.
            if (item is not null && list.Contains(item)) grid.SelectedItem = item;
            // If the entry is in neither list, this passes null and the page falls back to the
            // empty state.
            ShowVisit(item?.Visit);
        }
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection in code leaves SelectedItem null, which fails this check, so the
        // panel is not reset twice.
        if (sender is DataGrid g && g.SelectedItem is VisitItem item)
        {
            ShowGateInForm(false);
            ShowVisit(item.Visit);
        }
    }

    private void ListTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the grids inside the tabs, so only real tab switches
        // clear the panel.
        if (ReferenceEquals(e.Source, ListTabs)) ShowVisit(null);   // nothing stays selected across tabs
    }

    // ---------------- Selected vehicle panel ----------------

    private void ShowVisit(VisitRow? v)
    {
        // Every selection path comes through here, so _selected and the panel always match.
        _selected = v;
        VError.Text = "";

        // Nothing selected → an empty state, never a half-populated panel ("Vehicle — / …").
        var hasVisit = v is not null;
        VDetails.Visibility = VWeights.Visibility = VActions.Visibility = hasVisit ? Visibility.Visible : Visibility.Collapsed;
        if (v is null)
        {
            VVehicle.Text = "Select a vehicle";
            VStage.Text = "Pick a vehicle from the list.";
            VSidePanel.Visibility = Visibility.Collapsed;
            if (_session.Has("GATE.ENTRY"))
            {
                ResetGateInForm();
                ShowGateInForm(true);
                // Queued at Input priority so focus is set after the form has been made visible.
                Dispatcher.BeginInvoke(() => GVehicle.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }
            return;
        }
        ShowGateInForm(false);
        VVehicle.Text = v.VehicleNumber;
        VStage.Text = v.Stage;
        VGate.Text = v.GateInNo + (v.GateOutNo is null ? "" : "  ·  out " + v.GateOutNo);
        VSlip.Text = v.SlipNo ?? "—";
        VPurpose.Text = WeighingUi.PurposeLabel(v.Purpose);
        VParty.Text = v.PartyName ?? "—";
        VItem.Text = (v.ItemName ?? "—") + (v.Bags is int b ? $"  ·  {b} bags" : "");
        VDriver.Text = (v.DriverName ?? "—") + (v.ReferenceNo is null ? "" : "  ·  " + v.ReferenceNo);
        VIn.Text = WeighingUi.LocalTime(v.InAtUtc, "dd-MM-yyyy hh:mm tt");
        VGross.Text = WeightLine(v.GrossKg, v.GrossAtUtc, v.GrossMode);
        VTare.Text = WeightLine(v.TareKg, v.TareAtUtc, v.TareMode);
        VNet.Text = v.NetKg is null ? "—" : WeighingUi.Kg(v.NetKg);

        // A visit can take a weight only if it is open and it either has no slip yet (first
        // weight) or has a next side to weigh, and the user holds WEIGHMENT.CAPTURE.
        var open = v.Status == "OPEN";
        var noSlip = v.WeighmentId is null;
        var side = noSlip ? null : v.NextSide;
        var canWeigh = open && (noSlip || side is not null) && _session.Has("WEIGHMENT.CAPTURE");
        // The gross/tare choice is offered only for the first weight; after that the service's
        // NextSide decides.
        VSidePanel.Visibility = open && noSlip ? Visibility.Visible : Visibility.Collapsed;
        if (open && noSlip)
        {
            var first = GatePurposes.DefaultFirstSide(v.Purpose);
            VSideGross.IsChecked = first == WeighSide.Gross;
            VSideTare.IsChecked = first == WeighSide.Tare;
        }
        CaptureButton.Visibility = canWeigh ? Visibility.Visible : Visibility.Collapsed;
        // For example, "Capture tare weight  (F9)" when tare is next, or just "Capture weight
        // (F9)" before the first weight.
        CaptureButton.Content = "Capture " + (side is { } s ? s.ToString().ToLowerInvariant() + " " : "") + "weight  (F9)";
        ManualButton.Visibility = canWeigh && _session.Has("WEIGHMENT.MANUAL") ? Visibility.Visible : Visibility.Collapsed;
        // Shown only when the vehicle has a stored fixed tare and tare is due, either as the first
        // weight or as the next side.
        FixedTareButton.Visibility = canWeigh && v.VehicleFixedTareKg is not null && (side == WeighSide.Tare || noSlip)
            ? Visibility.Visible : Visibility.Collapsed;
        FixedTareButton.Content = $"Use fixed tare {WeighingUi.Kg(v.VehicleFixedTareKg)} (from {WeighingUi.LocalTime(v.VehicleFixedTareAtUtc, "dd-MM-yyyy")})";

        PrintButton.Visibility = v.WeighmentId is not null ? Visibility.Visible : Visibility.Collapsed;
        // A vehicle may leave once its weighment is completed, or at any time when its purpose is
        // OTHER.
        GateOutButton.Visibility = open && _session.Has("GATE.ENTRY") && (v.WeighmentStatus == "COMPLETED" || v.Purpose == "OTHER")
            ? Visibility.Visible
            : Visibility.Collapsed;
        var canCorrect = open && _session.Has("WEIGHMENT.CORRECT");
        CorrectGrossButton.Visibility = canCorrect && v.GrossKg is not null ? Visibility.Visible : Visibility.Collapsed;
        CorrectTareButton.Visibility = canCorrect && v.TareKg is not null ? Visibility.Visible : Visibility.Collapsed;
        var canCancelW = open && _session.Has("WEIGHMENT.CANCEL");
        CancelWeighButton.Visibility = canCancelW && v.WeighmentId is not null ? Visibility.Visible : Visibility.Collapsed;
        // A gate entry can be cancelled until its weighment is completed, even when no slip
        // exists.
        CancelEntryButton.Visibility = canCancelW && v.WeighmentStatus != "COMPLETED" ? Visibility.Visible : Visibility.Collapsed;
        // Works out the capture button's enabled state again for the new visit.
        UpdateLive();
    }

    /// <summary>
    /// For example, 15230 kg captured manually shows the weight and time followed by "  · manual".
    /// </summary>
    private static string WeightLine(decimal? kg, string? atUtc, string mode)
        => kg is null ? "—" : WeighingUi.Kg(kg) + "   " + WeighingUi.LocalTime(atUtc, "hh:mm tt")
            + (mode switch { "MANUAL" => "  · manual", "PRETARE" => "  · fixed tare", _ => "" });

    private void ShowGateInForm(bool show)
    {
        GateInForm.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        VisitPanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    private void NewGateIn_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.Has("GATE.ENTRY")) return;
        // Clearing both grids first lets ShowVisit(null) show the empty state without a row still
        // marked.
        InsideGrid.SelectedItem = TodayGrid.SelectedItem = null;
        ShowVisit(null);
    }

    private void ResetGateInForm()
    {
        GVehicle.Text = "";
        GPurpose.SelectedIndex = 0;
        // 0L rather than 0, so the value equals the long id of the "—" entry.
        GParty.SelectedValue = 0L;
        GAgency.SelectedValue = 0L;
        GItem.SelectedValue = 0L;
        GVariety.SelectedValue = 0L;
        GBags.Text = GDriver.Text = GDriverPhone.Text = GRef.Text = GRemarks.Text = "";
        GError.Text = "";
    }

    private void GPurpose_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // CMR inward swaps the party field for the agency field, matching which of the two
        // GateIn_Click sends.
        var inward = (string?)GPurpose.SelectedValue == "INWARD_CMR";
        GAgencyPanel.Visibility = inward ? Visibility.Visible : Visibility.Collapsed;
        GPartyPanel.Visibility = inward ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Returns null both for the "—" entry (id 0) and when nothing is chosen.
    /// </summary>
    private static long? Sel(ComboBox c) => c.SelectedValue is long id && id > 0 ? id : null;

    private void CancelGateIn_Click(object sender, RoutedEventArgs e)
    {
        ResetGateInForm();
        GVehicle.Focus();   // stay on the form
    }

    private async void GateIn_Click(object sender, RoutedEventArgs e)
    {
        GError.Text = "";
        int? bags = null;
        // A blank field means no bag count. A value such as "12a" stops the entry before anything
        // is sent.
        if (GBags.Text.Trim().Length > 0)
        {
            if (!int.TryParse(GBags.Text.Trim(), out var n)) { GError.Text = "Bags: enter a whole number."; return; }
            bags = n;
        }
        var cmr = (string?)GPurpose.SelectedValue == "INWARD_CMR";
        await RunAsync(async () =>
        {
            var v = await _svc.GateInAsync(_session, new GateInRequest(GVehicle.Text,
                (string?)GPurpose.SelectedValue ?? "", cmr ? null : Sel(GParty), cmr ? Sel(GAgency) : null,
                Sel(GItem), Sel(GVariety), bags, GDriver.Text, GDriverPhone.Text, GRef.Text, GRemarks.Text));
            Notify.Success(v.VehicleNumber + " entered — " + v.GateInNo + ".", "Gate in");
            ShowGateInForm(false);
            // Changing the tab clears the panel through ListTabs_SelectionChanged, and the reload
            // below then chooses the new entry by id.
            ListTabs.SelectedIndex = 0;
            await ReloadAsync(v.GateEntryId);
        }, GError);
    }

    /// <summary>
    /// Gross unless tare is ticked, so an unset choice means gross.
    /// </summary>
    private WeighSide? ChosenFirstSide() => VSideTare.IsChecked == true ? WeighSide.Tare : WeighSide.Gross;

    private async void Capture_Click(object sender, RoutedEventArgs e)
    {
        // The visit is copied to a local so that a change of selection during the await cannot
        // change which entry gets the weight.
        var v = _selected;
        if (v is null || _source is null || WeighbridgeBox.SelectedItem is not WeighbridgeInfo wb) return;
        var check = _source.CheckCapture();
        if (!check.Ok) { VError.Text = check.Error; Notify.Error(check.Error!, "Cannot capture"); return; }
        var reading = check.Reading!;
        // Started before the save is awaited; SavePhotosAsync waits for the result later.
        var shots = _cameras.SnapshotAllAsync();      // captured now, while the vehicle is still there
        await RunAsync(async () =>
        {
            var after = await _svc.CaptureAsync(_session, new CaptureRequest(v.GateEntryId, wb.Id,
                v.WeighmentId is null ? ChosenFirstSide() : null, WeldaNor.Services.Weighing.CaptureMode.Auto, reading.Kg, reading.Raw, null));
            await SavePhotosAsync(shots, v, after);
            await AfterCaptureAsync(after, reading.Kg);
        }, VError);
    }

    private async void Manual_Click(object sender, RoutedEventArgs e)
    {
        var v = _selected;
        if (v is null || WeighbridgeBox.SelectedItem is not WeighbridgeInfo wb) return;
        var dlg = new PromptWindow("Manual weight", "Vehicle " + v.VehicleNumber + ". Use only when the indicator cannot be used. The weight is marked 'manual' on the slip and in reports.",
            "Save weight", askWeight: true) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // Snapshots are taken only after the dialog is confirmed. A cancelled dialog takes none.
        var shots = _cameras.SnapshotAllAsync();
        await RunAsync(async () =>
        {
            var after = await _svc.CaptureAsync(_session, new CaptureRequest(v.GateEntryId, wb.Id,
                v.WeighmentId is null ? ChosenFirstSide() : null, WeldaNor.Services.Weighing.CaptureMode.Manual, dlg.Kg, null, dlg.Reason));
            await SavePhotosAsync(shots, v, after);
            await AfterCaptureAsync(after, dlg.Kg!.Value);
        }, VError);
    }

    private async void FixedTare_Click(object sender, RoutedEventArgs e)
    {
        var v = _selected;
        if (v is null || WeighbridgeBox.SelectedItem is not WeighbridgeInfo wb) return;
        var fixedTareAtUtc = v.VehicleFixedTareAtUtc;
        // A fixed tare older than a week: confirm before using it.
        if (fixedTareAtUtc is not null && DateTime.TryParse(fixedTareAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var at) && (DateTime.UtcNow - at).TotalDays > 7)
        {
            if (!await Notify.ConfirmAsync("Fixed tare is old",
                    $"The fixed tare of {v.VehicleNumber} was captured on {at.ToLocalTime():dd-MM-yyyy}. Recapture it soon in Masters → Vehicles. Use it now?",
                    "Use fixed tare")) return;
        }
        await RunAsync(async () =>
        {
            var after = await _svc.CaptureAsync(_session, new CaptureRequest(v.GateEntryId, wb.Id,
                v.WeighmentId is null ? WeighSide.Tare : null, WeldaNor.Services.Weighing.CaptureMode.PreTare, null, null, null));
            await AfterCaptureAsync(after, after.TareKg.GetValueOrDefault());
        }, VError);
    }

    private async Task AfterCaptureAsync(VisitRow after, decimal kg)
    {
        var completed = after.WeighmentStatus == "COMPLETED";
        Notify.Success(completed
            ? after.VehicleNumber + ": net " + WeighingUi.Kg(after.NetKg) + "."
            : after.VehicleNumber + ": " + WeighingUi.Kg(kg) + " saved.",
            completed ? "Weighment completed" : "First weight saved");
        await ReloadAsync(after.GateEntryId);
        // A completed weighment is printed without being asked for. Printing handles its own
        // errors, so a failed print does not undo the save.
        if (completed) PrintSlip(after, automatic: true);   // slip straight away
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is { WeighmentId: not null } v) PrintSlip(v);
    }

    /// <summary>Print (or silently queue) the slip. The footer names the weighbridge the slip came from.</summary>
    private async void PrintSlip(VisitRow v, bool automatic = false)
    {
        try
        {
            var bridge = (WeighbridgeBox.SelectedItem as WeighbridgeInfo)?.Name ?? "";
            await SlipPrinter.PrintAsync(Window.GetWindow(this), v, _session, bridge, automatic);
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not printed"); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Slip print failed");
            Notify.Error("Printing failed: " + ex.Message);
        }
    }

    private async void GateOut_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } v) return;
        var dlg = new PromptWindow("Gate out", "Vehicle " + v.VehicleNumber + " leaves the mill.",
            "Gate out", false, null, true) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            var done = await _svc.GateOutAsync(_session, v.GateEntryId, dlg.Reason);
            Notify.Success(done.VehicleNumber + " went out — " + done.GateOutNo + ".", "Gate out");
            // Reloaded with no id, then cleared, because the vehicle has left the Inside list.
            await ReloadAsync();
            ShowVisit(null);
        }, VError);
    }

    private async Task CorrectAsync(WeighSide side)
    {
        if (_selected is not { } v) return;
        var current = side == WeighSide.Gross ? v.GrossKg : v.TareKg;
        var dlg = new PromptWindow("Correct " + side.ToString().ToLowerInvariant() + " weight",
            $"Vehicle {v.VehicleNumber}. Current {side.ToString().ToLowerInvariant()}: {WeighingUi.Kg(current)}. The old value stays in the audit trail.",
            "Save correction", askWeight: true, initialKg: current) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            var after = await _svc.CorrectAsync(_session, v.GateEntryId, side, dlg.Kg!.Value, dlg.Reason);
            Notify.Success($"{side} corrected to {WeighingUi.Kg(dlg.Kg)}.", "Saved");
            await ReloadAsync(after.GateEntryId);
        }, VError);
    }

    private async void CorrectGross_Click(object sender, RoutedEventArgs e) => await CorrectAsync(WeighSide.Gross);
    private async void CorrectTare_Click(object sender, RoutedEventArgs e) => await CorrectAsync(WeighSide.Tare);

    private async void CancelWeighment_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } v) return;
        var dlg = new PromptWindow("Cancel weighment",
            $"Slip {v.SlipNo} of {v.VehicleNumber} will be cancelled; the vehicle can then be weighed again with a new slip.",
            "Cancel weighment") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            await _svc.CancelWeighmentAsync(_session, v.GateEntryId, dlg.Reason);
            Notify.Success("Slip " + v.SlipNo + " cancelled.", "Saved");
            // The gate entry stays open, so it is chosen again and can be weighed with a new slip.
            await ReloadAsync(v.GateEntryId);
        }, VError);
    }

    private async void CancelEntry_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } v) return;
        var dlg = new PromptWindow("Cancel gate entry", $"Gate entry {v.GateInNo} of {v.VehicleNumber} will be cancelled.",
            "Cancel entry") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        await RunAsync(async () =>
        {
            await _svc.CancelGateEntryAsync(_session, v.GateEntryId, dlg.Reason);
            Notify.Success("Gate entry " + v.GateInNo + " cancelled.", "Saved");
            // The cancelled entry is no longer selectable, so the panel returns to the empty
            // state.
            await ReloadAsync();
            ShowVisit(null);
        }, VError);
    }

    private async Task RunAsync(Func<Task> action, TextBlock errorTarget)
    {
        // A second click during a running action is ignored without a message.
        if (_busy) return;
        _busy = true;
        errorTarget.Text = "";
        try { await action(); }
        catch (BusinessRuleException ex) { errorTarget.Text = ex.Message; Notify.Error(ex.Message, "Not saved"); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Weighbridge action failed");
            errorTarget.Text = "Unexpected error: " + ex.Message;
        }
        finally { _busy = false; UpdateLive(); }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F10 and Alt combinations arrive as Key.System, so the real key is read from SystemKey.
        switch (e.Key == Key.System ? e.SystemKey : e.Key)
        {
            case Key.F3:
                NewGateIn_Click(sender, e);
                e.Handled = true;
                return;
            case Key.Escape when _selected is not null:
                NewGateIn_Click(sender, e);
                e.Handled = true;
                return;
            // Each shortcut works only when its button would; F9 in particular needs the same
            // enabled state as a click.
            case Key.F9 when CaptureButton.IsVisible && CaptureButton.IsEnabled:
                Capture_Click(sender, e);
                e.Handled = true;
                return;
            case Key.F10 when GateOutButton.IsVisible:
                GateOut_Click(sender, e);
                e.Handled = true;
                return;
            case Key.P when Keyboard.Modifiers == ModifierKeys.Control && PrintButton.IsVisible:
                Print_Click(sender, e);
                e.Handled = true;
                return;
        }
    }

    /// <summary>List row VM; plain text properties.</summary>
    public sealed record VisitItem(VisitRow Visit)
    {
        public string GateInNo => Visit.GateInNo;
        public string VehicleNumber => Visit.VehicleNumber;
        public string? PartyName => Visit.PartyName;
        public string? ItemName => Visit.ItemName;
        public string InText => WeighingUi.LocalTime(Visit.InAtUtc, "hh:mm tt");
        public string GrossText => Visit.GrossKg?.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        public string TareText => Visit.TareKg?.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        public string NetText => Visit.NetKg?.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }
}
