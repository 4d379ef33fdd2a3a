/*
 * Lets an operator pick a weighbridge, list its cameras, edit one camera in a form, save it, and
 * test it with a live view or a snapshot. When the page loads, InitAsync fills the weighbridge
 * box, and selecting a weighbridge runs ReloadAsync. ReloadAsync fills the grid and then either
 * reselects a camera or opens a fresh form through New_Click. Show copies a CameraInfo into the
 * controls, and ReadForm copies the controls back onto that same record, so Show has to run before
 * any preview, save or test. _live holds the one running test wall, which StopLive tears down on
 * unload, on every Show and before a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.App.Ui;
using WeldaNor.Domain;
using WeldaNor.Hardware.Cameras;
using WeldaNor.Services.Core;
using WeldaNor.Services.Weighing;
using Serilog;

namespace WeldaNor.App.Views.Pages;

/// <summary>
/// Cameras tab: set up the weighbridge's cameras, then test the live view and take a snapshot to
/// check framing, before they are used on the weighbridge screen. Settings → Cameras.
/// </summary>
public partial class CameraSettingsPage : UserControl
{
    private readonly CameraAdminService _admin = App.Services.GetRequiredService<CameraAdminService>();
    private readonly WeighbridgeAdminService _wbAdmin = App.Services.GetRequiredService<WeighbridgeAdminService>();
    private readonly CameraHub _hub = App.Services.GetRequiredService<CameraHub>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// The record the form was last filled from; Id 0 marks a camera not yet saved. ReadForm copies
    /// it, so fields the form lacks (Id, WeighbridgeId, HasPassword) carry over.
    /// </summary>
    private CameraInfo? _editing;
    /// <summary>
    /// The running test wall, or null when none; Live_Click starts or stops it depending on this.
    /// </summary>
    private CameraWall? _live;
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public CameraSettingsPage()
    {
        InitializeComponent();
        // Camera numbers are limited to 1–4, the same range New_Click picks free numbers from.
        ENo.ItemsSource = new[] { 1, 2, 3, 4 };
        EBrand.ItemsSource = CameraUrls.Brands.Select(b => new { b.Code, b.Label }).ToList();

        // Live URL preview as the operator fills the form
        foreach (var t in new Wpf.Ui.Controls.TextBox[] { EHost, ERtspPort, EHttpPort, EChannel, ERtsp, ESnap, EUser })
            t.TextChanged += (_, _) => UpdateUrlPreview();
        // The checkbox raises Click rather than TextChanged, so it is wired up separately.
        ESub.Click += (_, _) => UpdateUrlPreview();

        Loaded += async (_, _) => await InitAsync();
        // Leaving the tab stops the stream so it does not keep playing off-screen.
        Unloaded += (_, _) => StopLive();

        // The engine error is shown at once; Live_Click also refuses to start while the hub has no
        // Vlc.
        if (_hub.Error != null) TestStatus.Text = "Camera engine could not start on this PC: " + _hub.Error;
    }

    private async Task InitAsync()
    {
        var wbs = await _wbAdmin.ListAsync(_session.BranchId, false);
        WeighbridgeBox.ItemsSource = wbs;
        // Setting SelectedIndex raises WeighbridgeBox_SelectionChanged, which loads that
        // weighbridge's cameras. With no weighbridges the editor stays disabled.
        if (wbs.Count > 0) WeighbridgeBox.SelectedIndex = 0;
        else
        {
            Editor.IsEnabled = false;
            EditorTitle.Text = "Set up a weighbridge first (Settings → Weighbridge setup).";
        }
    }

    /// <summary>
    /// Null while nothing is selected; ReloadAsync and New_Click then do nothing.
    /// </summary>
    private long? WeighbridgeId => (WeighbridgeBox.SelectedItem as WeighbridgeInfo)?.Id;

    private async void WeighbridgeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => await ReloadAsync();

    private async Task ReloadAsync(long? selectId = null)
    {
        if (WeighbridgeId is not { } wbId) return;
        var rows = (await _admin.ListAsync(_session.BranchId, wbId)).Select(c => new Row(c)).ToList();
        ListGrid.ItemsSource = rows;
        // Selecting the row raises ListGrid_SelectionChanged, which calls Show. Save passes no id,
        // so after a save the form resets to a new camera.
        if (selectId is { } id && rows.FirstOrDefault(r => r.Info.Id == id) is { } sel) ListGrid.SelectedItem = sel;
        else New_Click(this, new RoutedEventArgs()); // selection changed (or first load) -> fresh form
    }

    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListGrid.SelectedItem is Row r) Show(r.Info);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (WeighbridgeId is not { } wbId) return;
        // The grid is cleared first so no row stays highlighted for a camera other than the one in
        // the form. The null selection is ignored by ListGrid_SelectionChanged.
        ListGrid.SelectedItem = null;
        var used = (ListGrid.ItemsSource as IEnumerable<Row>)?.Select(r => r.Info.CameraNo).ToHashSet() ?? new HashSet<int>();
        // Picks the lowest number not in use. For example, with cameras 1 and 3 saved it gives 2,
        // named "Back". If all four are taken it falls back to 1.
        var no = Enumerable.Range(1, 4).FirstOrDefault(n => !used.Contains(n), 1);
        Show(new CameraInfo(0, wbId, no, no == 1 ? "Front" : no == 2 ? "Back" : $"Camera {no}",
            "HIKVISION", "", 554, 80, 1, true, "admin", "", "", "", true, 0));
    }

    private void Show(CameraInfo c)
    {
        StopLive();
        _editing = c;
        ErrorText.Text = "";
        EditorTitle.Text = c.Id == 0 ? "New camera" : $"Camera {c.CameraNo} — {c.Name}";
        ENo.SelectedItem = c.CameraNo;
        EName.Text = c.Name;
        EBrand.SelectedValue = c.Brand;
        EHost.Text = c.Host ?? "";
        ERtspPort.Text = c.RtspPort.ToString(Inv);
        EHttpPort.Text = c.HttpPort.ToString(Inv);
        EChannel.Text = c.Channel.ToString(Inv);
        ESub.IsChecked = c.UseSubStream;
        ERtsp.Text = c.RtspUrl ?? "";
        ESnap.Text = c.SnapshotUrl ?? "";
        EUser.Text = c.Username ?? "";
        // A stored password is never loaded into the box. HasPassword only decides whether the
        // clear option and the hint appear.
        EPassword.Password = "";
        EClearPassword.IsChecked = false;
        EClearPassword.Visibility = c.HasPassword ? Visibility.Visible : Visibility.Collapsed;
        PasswordHint.Text = c.HasPassword ? "A password is saved (encrypted). Leave blank to keep it." : "";
        EActive.IsChecked = c.IsActive;
        SnapshotImage.Source = null;
        UpdateBrandPanels();
        UpdateUrlPreview();
    }

    private void EBrand_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateBrandPanels();
        UpdateUrlPreview();
    }

    private void UpdateBrandPanels()
    {
        // CUSTOM shows the raw URL fields; every other brand shows the host, port and channel
        // fields.
        var custom = (string?)EBrand.SelectedValue == "CUSTOM";
        PresetPanel.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
        CustomPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Trims the text and parses with invariant culture. " 554 " gives 554, while "5a" throws "RTSP
    /// port: enter a whole number."
    /// </summary>
    private static int Int(string text, string label) =>
        int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var n)
            ? n : throw new BusinessRuleException($"{label}: enter a whole number.");

    private CameraInfo ReadForm()
    {
        var typedPw = EPassword.Password;
        // Password has three states: "" when clear is ticked, the typed text, or null when left
        // blank. FormConnectionAsync treats null as "keep the stored one".
        return _editing! with
        {
            // With no number selected, the camera number falls back to 1.
            CameraNo = (ENo.SelectedItem is int n) ? n : 1,
            Name = EName.Text,
            Brand = (string?)EBrand.SelectedValue ?? "HIKVISION",
            Host = EHost.Text,
            RtspPort = Int(ERtspPort.Text, "RTSP port"),
            HttpPort = Int(EHttpPort.Text, "HTTP port"),
            Channel = Int(EChannel.Text, "Channel"),
            UseSubStream = ESub.IsChecked == true,
            RtspUrl = ERtsp.Text, SnapshotUrl = ESnap.Text,
            Username = EUser.Text,
            Password = EClearPassword.IsChecked == true ? "" : (typedPw.Length > 0 ? typedPw : null),
            IsActive = EActive.IsChecked == true,
        };
    }

    /// <summary>
    /// Runs on every keystroke. A port or channel that does not parse makes ReadForm throw, and the
    /// preview is blanked rather than an error being shown.
    /// </summary>
    private void UpdateUrlPreview()
    {
        try
        {
            var f = ReadForm();
            var (rtsp, snap) = CameraUrls.Build(f.Brand, f.Host, f.RtspPort, f.HttpPort, f.Channel,
                f.UseSubStream, f.RtspUrl, f.SnapshotUrl);
            UrlPreview.Text = rtsp == null ? ""
                : "Live: " + rtsp + "\nPhoto: " + (snap ?? "(live picture)");
        }
        catch (BusinessRuleException) { UrlPreview.Text = ""; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_editing == null) return;
        ErrorText.Text = "";
        try
        {
            // The live test stops before saving, so it never keeps running against settings that
            // are about to change.
            StopLive();
            var saved = ReadForm();
            await _admin.SaveAsync(_session, saved);
            Notify.Success($"Camera {saved.CameraNo} ({saved.Name.Trim()}) saved. The weighbridge screen uses it the next time it opens.", "Saved");
            // Only BusinessRuleException, from ReadForm or SaveAsync, is shown in ErrorText here.
            await ReloadAsync();
        }
        catch (BusinessRuleException x) { ErrorText.Text = x.Message; }
    }

    private async Task<CameraConnection> FormConnectionAsync()
    {
        var f = ReadForm();
        var (rtsp, snap) = CameraUrls.Build(f.Brand, f.Host, f.RtspPort, f.HttpPort, f.Channel,
            f.UseSubStream, f.RtspUrl, f.SnapshotUrl);
        if (rtsp == null) throw new BusinessRuleException(f.Brand == "CUSTOM" ? "Enter the RTSP URL." : "Enter the camera IP address.");
        // Blank password field on an existing camera = keep the stored one (test works the same
        // way Save does, instead of failing on a plaintext the operator didn't retype).
        var pass = f.Password;
        // The stored password is looked up by _editing's saved camera number, not the number now
        // chosen in the form.
        if (pass is null && f.Id > 0 && f.HasPassword)
            pass = (await _admin.GetConnectionsAsync(_session.BranchId, f.WeighbridgeId))
                .FirstOrDefault(x => x.CameraNo == _editing!.CameraNo)?.Password;
        // A blank username becomes null, so no credentials are added for it.
        var user = string.IsNullOrWhiteSpace(f.Username) ? null : f.Username.Trim();
        // The credentials go into the RTSP URL and are also passed separately, for the HTTP
        // snapshot.
        return new CameraConnection(f.CameraNo, f.Name, CameraUrls.WithCredentials(rtsp, user, pass), snap, user, pass);
    }

    private async void Live_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a wall is running acts as stop.
        if (_live != null) { StopLive(); return; }
        ErrorText.Text = "";
        try
        {
            if (_hub.Vlc == null) throw new BusinessRuleException("Camera engine could not start on this PC: " + _hub.Error);
            var c = await FormConnectionAsync();
            // A second click during the password lookup has started a wall already; keep that one.
            if (_live != null) return;
            _live = new CameraWall(_hub);
            LiveHost.Content = _live;
            // The wall is started with just this one camera.
            _live.Start(new[] { c });
            LiveButton.Content = "Stop live view";
            TestStatus.Text = "Connecting… If there is no picture in about 12 seconds, the tile shows the reason.";
        }
        catch (BusinessRuleException x) { ErrorText.Text = x.Message; }
    }

    /// <summary>
    /// With no wall running, it only resets the host and the button.
    /// </summary>
    private void StopLive()
    {
        _live?.Stop();
        _live = null;
        LiveHost.Content = null;
        LiveButton.Content = "Start live view";
    }

    private async void Snapshot_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            var c = await FormConnectionAsync();
            if (c.SnapshotUrl == null)
            {
                TestStatus.Text = "No snapshot URL: photos will be taken from the live picture on the weighbridge screen.";
                return;
            }
            TestStatus.Text = "Fetching snapshot…";
            // The fetch is given a six-second timeout, and the test uses the same kept password as
            // the live view.
            var bytes = await HttpSnapshotClient.GetJpegAsync(c.SnapshotUrl, c.Username, c.Password, TimeSpan.FromSeconds(6));
            SnapshotImage.Source = ImageLoader.FromBytes(bytes);
            // Integer division, so 150000 bytes reads as 146 KB.
            TestStatus.Text = $"Snapshot OK ({bytes.Length / 1024} KB).";
        }
        catch (BusinessRuleException x) { ErrorText.Text = x.Message; }
        catch (Exception x)
        {
            Log.Warning(x, "Camera snapshot test failed");
            SnapshotImage.Source = null;
            TestStatus.Text = "Snapshot failed: " + x.Message;
        }
    }

    /// <summary>
    /// Grid row wrapper; the display text is computed from Info on each read.
    /// </summary>
    private sealed record Row(CameraInfo Info)
    {
        public string BrandText => CameraUrls.Brands.First(b => b.Code == Info.Brand).Label;
        /// <summary>
        /// CUSTOM cameras show their raw RTSP URL; the others show the host followed by "ch" and
        /// the channel, for example "host  ch 1".
        /// </summary>
        public string AddressText => Info.Brand == "CUSTOM" ? (Info.RtspUrl ?? "") : $"{Info.Host}  ch {Info.Channel}";
        public string StatusText => Info.IsActive ? "Active" : "Inactive";
    }
}
