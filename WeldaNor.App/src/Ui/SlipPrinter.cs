/*
 * Prints a weighment slip for a visit in one of two ways, chosen by the print profile for the
 * branch and this PC. The text way builds ESC/POS bytes and sends them raw to a Windows printer.
 * The graphic way draws a WPF FixedDocument from a StackPanel layout. PrintAsync loads the profile
 * unless one is passed, returns early for automatic prints the profile does not allow, loads the
 * company, then hands off to PrintTextAsync or PrintGraphicAsync. Both paths resolve the printer
 * through FindQueue, which throws for a named printer that is not installed, and may show the
 * print dialog before sending. BuildSlip's local helpers fill grids captured from the enclosing
 * method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Hardware.Printing;
using WeldaNor.Services.Core;
using WeldaNor.Services.Weighing;
using static WeldaNor.Services.Weighing.GateWeighmentService;

namespace WeldaNor.App.Ui;

/// <summary>
/// Prints the weighment slip, honouring the print profile for this branch and PC.
/// </summary>
public static class SlipPrinter
{
    // A5 portrait in 96 dpi, which is what WPF measures in.
    private const double A5Width = 559.3700787401575;
    private const double A5Height = 793.7007874015749;

    // Margin round the slip, and the width its layout is designed for, in 1/96 inch.
    private const double PageMargin = 38;
    /// <summary>
    /// BuildSlip's fixed column widths (68, 72, 70 and 120 units) are laid out against this width.
    /// PrintGraphicAsync divides the printable width by it to get the scale factor.
    /// </summary>
    private const double SlipDesignWidth = 503.3700787401575;

    public static async Task PrintAsync(Window owner, VisitRow v, SessionInfo session,
        string weighbridgeName, bool automatic = false, PrintProfile? profileOverride = null)
    {
        // A passed profile skips the service lookup entirely. Otherwise the profile is keyed by
        // branch, this machine's name and the slip document type.
        var profile = profileOverride ?? await App.Services.GetRequiredService<PrintProfileService>()
            .GetAsync(session.BranchId, Environment.MachineName, "WEIGHMENT_SLIP");

        // An automatic print that the profile does not allow returns here, before the company is
        // loaded or any printer is touched. Manual prints always go on.
        if (automatic && !profile.AutoPrint) return;

        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(session.CompanyId);

        // The profile's IsText flag alone picks the path. Text profiles never load photos or the
        // logo.
        if (profile.IsText) await PrintTextAsync(v, company, session, weighbridgeName, profile);
        else await PrintGraphicAsync(v, company, session, weighbridgeName, profile);
    }

    // -- Text (thermal / dot matrix) --------------------------------------- ESC/POS straight to
    // the named Windows printer. The print dialog is shown only if the profile asks for it; the
    // profile's copies and cut/feed are honoured.

    /// <summary>Installed printers, for the printer-settings page to offer. Empty if there are none.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        // Any failure while enumerating queues is logged and turned into an empty list, so the
        // settings page gets no printers rather than an exception.
        try
        {
            using var server = new LocalPrintServer();
            // Both local queues and network connections are listed by full name, sorted ordinally
            // by the default string comparer.
            return [.. server.GetPrintQueues(
                    [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
                .Select(q => q.FullName).OrderBy(n => n)];
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not list printers");
            return [];
        }
    }

    /// <summary>
    /// A specific installed printer, or null if the profile leaves the name blank.
    /// Throws if the named printer is not installed on this PC.
    /// </summary>
    private static PrintQueue? FindQueue(string? name)
    {
        // Null means "let the caller decide". PrintTextAsync then falls back to the Windows
        // default queue, and PrintGraphicAsync leaves the dialog's own queue in place.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var server = new LocalPrintServer();
        // The name match ignores case. When nothing matches, the BusinessRuleException carries a
        // message meant for the operator, so printing stops before any dialog opens.
        return server.GetPrintQueues(
                [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new WeldaNor.Domain.BusinessRuleException(
                $"Printer '{name}' is not installed on this PC. Check Settings → Printer settings.");
    }

    /// <summary>
    /// WPF's PageMediaSize takes MEASUREMENT UNITS (1/96 inch), not millimetres.
    /// </summary>
    private static PageMediaSize? MediaSize(string paper) => paper switch
    {
        "A4" => new PageMediaSize(PageMediaSizeName.ISOA4, A5Height, 1122.5196850393702),
        "A5" => new PageMediaSize(PageMediaSizeName.ISOA5, A5Width, A5Height),
        "LETTER" => new PageMediaSize(PageMediaSizeName.NorthAmericaLetter, 8.5 * 96, 11 * 96),
        _ => null
    };

    /// <summary>
    /// The order of steps is: resolve the printer (optionally through the dialog), fall back to the
    /// default queue, build the text lines, encode them to ESC/POS, then send the bytes.
    /// </summary>
    private static async Task PrintTextAsync(VisitRow v, CompanyInfo company, SessionInfo s,
        string weighbridgeName, PrintProfile p)
    {
        var printer = p.PrinterName;

        if (p.ShowDialog)
        {
            var dlg = new PrintDialog();
            // The named printer, if installed, is preselected in the dialog. A missing named
            // printer throws here, before the dialog is shown.
            var queue = FindQueue(printer);
            if (queue is not null) dlg.PrintQueue = queue;
            // Closing or cancelling the dialog returns without printing, and without any error.
            if (dlg.ShowDialog() != true) return;
            // Whatever queue the operator picked in the dialog replaces the profile's printer for
            // this print only.
            printer = dlg.PrintQueue.FullName;
        }

        // With a blank name and no dialog, the Windows default queue is used.
        if (string.IsNullOrWhiteSpace(printer)) printer = LocalPrintServer.GetDefaultPrintQueue().FullName;

        // CharsPerLine controls how TextSlip wraps and pads lines to the printer's width. The
        // timestamp uses invariant culture with a 12-hour clock, for example "05-03-2024 02:30
        // PM".
        var lines = TextSlip.Build(
            v, company, p.CharsPerLine,
            weighbridgeName, s.FullName,
            DateTime.Now.ToString("dd-MM-yyyy hh:mm tt", CultureInfo.InvariantCulture));

        // Copies and cut/feed are encoded into the byte stream itself, so the spooler receives a
        // single job whatever the copy count.
        var data = EscPos.Encode(
            lines.Select(l => new EscPos.TextLine(l.Text, l.Bold, l.Center, l.Large)),
            p.Output == "TEXT_THERMAL",        // dot matrix = just feed away from the tear
            p.CutOrFeed,
            p.Copies);

        // Off the UI thread - the Windows print spooler is slow on cheap machines.
        await Task.Run(() => RawPrinter.Send(printer, data, $"Weighment slip {v.SlipNo}"));
    }

    // -- Graphic (WPF FixedDocument) ---------------------------------------

    private static async Task PrintGraphicAsync(VisitRow v, CompanyInfo company, SessionInfo s,
        string weighbridgeName, PrintProfile p)
    {
        // Photos load only when the profile asks for them and the visit has a weighment id. Images
        // that fail to load (null) are skipped rather than stopping the print.
        var photos = new List<BitmapSource>();
        if (p.IncludePhotos && v.WeighmentId is { } wid)
            foreach (var img in await App.Services.GetRequiredService<GateWeighmentService>().ListImagesAsync(wid))
            {
                var bmp = await ImageLoader.LoadStoredAsync(img.FilePath);
                if (bmp is not null) photos.Add(bmp);
            }

        // The logo may come back null, and BuildSlip then lays out the letterhead without it.
        var logoImage = await ImageLoader.LoadStoredAsync(company.LogoPath);

        var dlg = new PrintDialog();
        var queue = FindQueue(p.PrinterName);
        if (queue is not null)
        {
            dlg.PrintQueue = queue;
            // The queue's user ticket is preferred over its default, so per-user settings such as
            // the tray carry over.
            dlg.PrintTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
        }

        // Only "A4", "A5" and "LETTER" set the media size. Any other value leaves the ticket's
        // existing size alone.
        if (MediaSize(p.Paper) is { } size) dlg.PrintTicket.PageMediaSize = size;
        dlg.PrintTicket.PageOrientation = p.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait;

        if (p.ShowDialog)
        {
            // With the dialog shown, the copy count goes on the ticket so the operator can change
            // it. The document is then built with a single slip, because the driver makes the
            // copies.
            dlg.PrintTicket.CopyCount = p.Copies;
            if (dlg.ShowDialog() != true) return;
        }

        // With the dialog on, the operator may pick a different size/printer/orientation, so the
        // document is built last and sized off whatever the ticket now says.
        var width = dlg.PrintTicket.PageMediaSize?.Width ?? A5Width;
        // A ticket without a media size falls back to A5 portrait.
        var height = dlg.PrintTicket.PageMediaSize?.Height ?? A5Height;
        // PageMediaSize is always portrait, so landscape swaps the two sides. For example, A5
        // becomes 793.7 wide by 559.37 high.
        if (dlg.PrintTicket.PageOrientation == PageOrientation.Landscape) (width, height) = (height, width);

        // Without the dialog, copies are made by putting p.Copies identical pages into one
        // document.
        var copies = p.ShowDialog ? 1 : p.Copies;
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = new Size(width, height);
        for (var i = 0; i < copies; i++)
        {
            var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            // Each page gets its own slip tree. A WPF element can have only one parent, so one
            // slip cannot be shared across pages.
            var slip = BuildSlip(v, company, s, weighbridgeName, photos, logoImage);

            // On paper wider than the slip is laid out for, scale it up (by at most 1.35x).
            double slipScale = Math.Clamp((width - 2 * PageMargin) / SlipDesignWidth, 1.0, 1.35);
            // The slip is narrowed by the scale so that after the transform it fills the printable
            // width exactly. On A4 portrait: (793.70 − 76) / 503.37 ≈ 1.43, clamped to 1.35. Width
            // is 717.70 / 1.35 ≈ 531.6, drawn at 717.7. On A5: 483.37 / 503.37 ≈ 0.96, clamped to
            // 1.0, so the slip is 483.37 wide at full size.
            slip.Width = (width - 2 * PageMargin) / slipScale;
            // LayoutTransform, unlike RenderTransform, makes layout account for the scaled size,
            // so text wraps at the narrowed width before scaling.
            slip.LayoutTransform = new ScaleTransform(slipScale, slipScale);
            FixedPage.SetLeft(slip, PageMargin);
            FixedPage.SetTop(slip, PageMargin);
            page.Children.Add(slip);

            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }

        // The print dialog sends the whole document as one job to the ticket's queue.
        dlg.PrintDocument(doc.DocumentPaginator, $"Weighment slip {v.SlipNo}");
    }


    /// <summary>
    /// The slip reads top to bottom: letterhead, title band, details grid, boxed gross/tare
    /// weights, net weight, weighbridge and operator line, up to four photos, signature line, then
    /// footer.
    /// </summary>
    private static StackPanel BuildSlip(VisitRow v, CompanyInfo c, SessionInfo s,
        string weighbridgeName, IReadOnlyList<BitmapSource> photos, BitmapSource? logoImage)
    {
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var grey = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        var root = new StackPanel();

        // Letterhead - logo and company side by side.
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The logo takes an auto-sized first column. The company block always sits in the star
        // column, so it stays centred even when there is no logo.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (logoImage is not null)
            top.Children.Add(new Image
            {
                Source = logoImage,
                Height = 54,
                MaxWidth = 90,
                Margin = new Thickness(0, 0, 10, 0),
                Stretch = Stretch.Uniform
            });

        var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(Tb(c.Name, 16, FontWeights.Bold, align: TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(c.Address))
            head.Children.Add(Tb(c.Address.Replace("\r\n", ", ").Replace('\n', ' '), 9.5, fg: grey, align: TextAlignment.Center));
        // Phone and GSTIN are joined only when present. With both null the detail line is omitted.
        var detail = string.Join("   ",
            new[] { c.Phone is not null ? $"Ph: {c.Phone}" : null, c.Gstin is not null ? $"GSTIN: {c.Gstin}" : null }
            .Where(x => x is not null));
        if (detail.Length > 0)
            head.Children.Add(Tb(detail, 9.5, fg: grey, align: TextAlignment.Center));

        Grid.SetColumn(head, 1);
        top.Children.Add(head);
        root.Children.Add(top);

        // Title band
        root.Children.Add(new Border
        {
            BorderBrush = dark,
            BorderThickness = new Thickness(0, 1.5, 0, 1.5),
            Margin = new Thickness(0, 10, 0, 10),
            Padding = new Thickness(0, 4, 0, 4),
            Child = Tb("WEIGHMENT SLIP", 13, FontWeights.Bold, align: TextAlignment.Center)
        });

        // Two-column details
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Slip no falls back to "—", so this first row always appears even before a slip number is
        // assigned.
        Row("Slip no", v.SlipNo ?? "—", "Gate in no", v.GateInNo);
        Row("Date", WeighingUi.LocalTime(v.InAtUtc, "dd-MM-yyyy"), "Vehicle no", v.VehicleNumber, true);
        Row("Purpose", WeighingUi.PurposeLabel(v.Purpose), "Party", v.PartyName);
        // The bag count is appended only when known, for example "Paddy (40 bags)". With no item
        // name, the cell is left out.
        Row("Item", v.ItemName is null ? null : $"{v.ItemName}{(v.Bags is { } b ? $" ({b} bags)" : "")}", "Driver", v.DriverName);
        // The empty right-hand label goes with a null value, which Cell skips, so this row shows
        // only the reference and only when it exists.
        Row("Reference", v.ReferenceNo, "", null);
        root.Children.Add(grid);

        // Weights: label, weight, then time and mode.
        var weights = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // A zero width stands for the star column that takes the remaining space for time and
        // mode.
        foreach (var width in new[] { 70.0, 120.0, 0 })
        weights.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = width > 0 ? new GridLength(width)
                                   : new GridLength(1, GridUnitType.Star)
        });
        Weight("Gross", v.GrossKg, v.GrossAtUtc, v.GrossMode);
        Weight("Tare", v.TareKg, v.TareAtUtc, v.TareMode);
        root.Children.Add(new Border
        {
            BorderBrush = dark,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
            Child = weights
        });

        var net = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 238, 238)),
            BorderBrush = dark,
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(10, 6, 10, 6)
        };
        var netStack = new StackPanel();
        // Net weight is rounded to whole kilograms with group separators from the current culture,
        // or "—" when not yet known.
        netStack.Children.Add(Tb($"NET WEIGHT   {(v.NetKg is { } n ? $"{n:#,##0} kg" : "—")}", 16, FontWeights.Bold, align: TextAlignment.Left));
        if (v.NetKg is { } nk)
            netStack.Children.Add(Tb($"({WeighingUi.Words((long)Math.Round(nk, MidpointRounding.AwayFromZero))} Kilograms only)", 9.5, fg: grey, align: TextAlignment.Left));
        net.Child = netStack;
        root.Children.Add(net);

        root.Children.Add(Tb($"Weighbridge: {weighbridgeName}    Operator: {s.FullName}",
            9.5, fg: grey, align: TextAlignment.Left));
        ((TextBlock)root.Children[root.Children.Count - 1]).Margin = new Thickness(0, 8, 0, 0);

        // Photos
        if (photos.Count > 0)
        {
            // At most four photos are shown, in one row. With two photos there are two columns, so
            // each gets half the width.
            var strip = new UniformGrid { Rows = 1, Columns = Math.Min(photos.Count, 4), Margin = new Thickness(0, 10, 0, 0) };
            foreach (var bmp in photos.Take(4))
                strip.Children.Add(new Border
                {
                    BorderBrush = grey,
                    BorderThickness = new Thickness(0.5),
                    Margin = new Thickness(0, 0, 4, 0),
                    Child = new Image { Source = bmp, Height = 120, Stretch = Stretch.Uniform }
                });
            root.Children.Add(strip);
        }

        var sign = new Grid { Margin = new Thickness(0, 44, 0, 0) };
        sign.ColumnDefinitions.Add(new ColumnDefinition());
        sign.ColumnDefinitions.Add(new ColumnDefinition());
        var left = Tb("Driver signature", 10, fg: grey);
        var right = Tb("Weighbridge operator", 10, fg: grey, align: TextAlignment.Right);
        Grid.SetColumn(right, 1);
        sign.Children.Add(left);
        sign.Children.Add(right);
        root.Children.Add(sign);

        // The footer stamp uses the current culture's formatting, unlike the invariant timestamp
        // on the text slip.
        root.Children.Add(Tb($"Computer generated slip · {Vendor.Product} · printed {DateTime.Now:dd-MM-yyyy hh:mm tt}", 8, fg: grey, align: TextAlignment.Center));
        ((TextBlock)root.Children[root.Children.Count - 1]).Margin = new Thickness(0, 18, 0, 0);

        return root;

        // Every text element on the slip is built here. It defaults to 11-unit normal dark text
        // with wrapping, so long values wrap inside their column instead of being clipped.
        TextBlock Tb(string text, double size = 11, FontWeight? w = null, Brush? fg = null,
                     TextAlignment align = TextAlignment.Left) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = w ?? FontWeights.Normal,
            Foreground = fg ?? dark,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            // Segoe UI pins the face so the slip prints the same on every PC.
            FontFamily = new FontFamily("Segoe UI")
        };

        // Columns 0 and 2 hold labels and columns 1 and 3 hold values, so col + 1 is always the
        // value column of the same pair.
        void Cell(int row, int col, string label, string? value, bool emphasis)
        {
            // A null value drops both the label and the value. The row stays and the other pair in
            // it still shows.
            if (value is null) return;
            var l = Tb(label, 10, fg: grey);
            var vt = Tb(value, emphasis ? 13 : 10.5, emphasis ? FontWeights.Bold : FontWeights.SemiBold);
            l.Margin = vt.Margin = new Thickness(0, 3, 8, 3);
            l.VerticalAlignment = vt.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(l, row); Grid.SetColumn(l, col);
            Grid.SetRow(vt, row); Grid.SetColumn(vt, col + 1);
            grid.Children.Add(l);
            grid.Children.Add(vt);
        }

        // RowDefinitions.Count is the count BEFORE Add, so it is the index of the just-added row.
        void Row(string l1, string? v1, string l2, string? v2, bool emphasise2 = false)
        {
            // A row is added only when at least one of its two values is present, so the grid has
            // no empty gaps.
            if (v1 is null && v2 is null) return;
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(r, 0, l1, v1, false);
            Cell(r, 2, l2, v2, emphasise2);
        }

        void Weight(string label, decimal? kg, string? atUtc, string? mode, bool big = false)
        {
            // Rows are appended in call order, so Gross is always row 0 and Tare is row 1.
            int r = weights.RowDefinitions.Count;
            weights.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            double sz = big ? 15 : 12;
            TextBlock[] cells =
            [
                Tb(label, sz, FontWeights.Bold),
                Tb(kg is { } k ? $"{k:#,##0} kg" : "—", sz, FontWeights.Bold, align: TextAlignment.Right),
                Tb((atUtc is null ? "" : $"   {WeighingUi.LocalTime(atUtc, "dd-MM-yyyy hh:mm tt")}") +
                    (mode switch { "MANUAL" => "  (manual)", "PRETARE" => "  (fixed tare)", _ => "" }),
                    9.5, fg: grey),
            ];
            // The index is the column, so the three cells fill the weights grid's three columns in order.
            foreach (var (cell, col) in cells.Select((c, i) => (c, i)))
            {
                cell.Margin = new Thickness(0, 3, 0, 3);
                cell.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, col);
                weights.Children.Add(cell);
            }
        }
    }
}
