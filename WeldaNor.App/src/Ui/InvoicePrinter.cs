/*
 * Builds a one-page WPF fixed document showing a sales invoice and prints it. PrintAsync loads the
 * company record, asks for a printer through PrintDialog, sizes a FixedPage from the chosen media
 * (falling back to A4 at 96 dpi), and places the StackPanel from Build inside 38 px margins. Build
 * stacks the header, title, parties, items table, totals and signature blocks as nested Grids.
 * Text goes through the local helper Txt and table cells through AddRow, and both use the brushes
 * created at the top of Build. The InterState flag chooses between one IGST column and the
 * CGST/SGST pair.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Sales;

namespace WeldaNor.App.Ui;

/// <summary>
/// Renders a SalesInvoice as a classic tax invoice — company header, buyer block, items with HSN and
/// CGST/SGST or IGST columns, totals, amount in words, signature block — and sends it to the printer.
/// Laid out on an A4-proportioned page rather than a thermal strip.
/// </summary>
public static class InvoicePrinter
{
    /// <summary>
    /// Fallback size used when the print ticket reports no media size: 210 / 25.4 × 96 ≈ 793.7 px,
    /// and the same sum for 297 mm gives the height.
    /// </summary>
    private const double A4Width      = 793.70078740157477; // 210 mm at 96 dpi
    private const double A4Height     = 1122.5196850393702; // 297 mm at 96 dpi
    /// <summary>
    /// Used for every explicit number format so digit grouping and decimal marks do not follow the
    /// machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The company is fetched before the dialog opens, so the lookup runs even when the user then
    /// cancels; cancelling returns without printing anything.
    /// </summary>
    public static async Task PrintAsync(SalesInvoice inv, SessionInfo session)
    {
        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(session.CompanyId);

        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // PageMediaSize reports width and height in 1/96-inch units, the same units as WPF layout,
        // so they can be used directly; either value may be null.
        double pageWidth = dlg.PrintTicket.PageMediaSize?.Width ?? A4Width;
        double pageHeight = dlg.PrintTicket.PageMediaSize?.Height ?? A4Height;
        // Media size is given in portrait, so landscape swaps the two values, e.g. 793.7 × 1122.5
        // becomes 1122.5 × 793.7.
        if (dlg.PrintTicket.PageOrientation == PageOrientation.Landscape)
        {
            (pageWidth, pageHeight) = (pageHeight, pageWidth);
        }

        var page = new FixedPage
        {
            Width = pageWidth,
            Height = pageHeight,
            Background = Brushes.White,
        };

        // A null image leaves the logo column of the header empty.
        var logoImage = await ImageLoader.LoadStoredAsync(company.LogoPath);
        var sheet = Build(inv, company, session, logoImage);
        // Only the width is fixed; on A4 the sheet is 793.7 − 76 = 717.7 px wide, and every
        // star-sized column inside is shared out of that.
        sheet.Width = pageWidth - 76; // print margins: 38 px each side
        FixedPage.SetLeft(sheet, 38);
        FixedPage.SetTop(sheet, 38);
        page.Children.Add(sheet);

        var pc = new PageContent();
        ((System.Windows.Markup.IAddChild)pc).AddChild(page);

        var doc = new FixedDocument();
        // The paginator is given the same size as the FixedPage so the page is not reported to the
        // printer at another size.
        doc.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
        doc.Pages.Add(pc);
        // The second argument is the job description shown in the print queue.
        dlg.PrintDocument(doc.DocumentPaginator, "Invoice " + inv.InvoiceNo);
    }

    /// <summary>
    /// Returns a panel with no width set; PrintAsync sets the width afterwards. The three brushes
    /// are created on each call and captured by AddRow, Txt and the inline blocks.
    /// </summary>
    private static StackPanel Build(SalesInvoice inv, CompanyInfo c, SessionInfo s, System.Windows.Media.Imaging.BitmapSource? logoImage)
    {
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var grey = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        var shade = new SolidColorBrush(Color.FromRgb(238, 238, 238));
        var sheet = new StackPanel();

        // ── Company header with logo
        var header = new Grid();
        // The Auto column is only as wide as the logo, so when a logo is present the centred
        // company text is centred in the remaining width, not on the page.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (logoImage != null)
        {
            // No column is set, so the image lands in column 0; Uniform stretch keeps its aspect
            // ratio within 56 px height and 100 px width.
            header.Children.Add(new Image
            {
                Source = logoImage,
                Height = 56,
                MaxWidth = 100,
                Margin = new Thickness(0, 0, 12, 0),
                Stretch = Stretch.Uniform,
            });
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Txt(c.LegalName ?? c.Name, 17, FontWeights.Bold, align: TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(c.Address))
        {
            // CRLF is replaced first; if the LF step ran first, stray CRs would remain. "Mill
            // Road\r\nTown" becomes "Mill Road, Town".
            text.Children.Add(Txt(c.Address.Replace("\r\n", ", ").Replace('\n', ' '),
                9.5, fg: grey, align: TextAlignment.Center));
        }
        // Null or blank parts are dropped before joining, so a missing GSTIN or phone leaves no
        // dangling label; if all three are missing the line is empty.
        text.Children.Add(Txt(string.Join("   ", new[] { c.Gstin == null ? null : "GSTIN: " + c.Gstin,
            c.Phone == null ? null : "Ph: " + c.Phone, c.Email }.Where(x => !string.IsNullOrWhiteSpace(x))),
            9.5, FontWeights.SemiBold, align: TextAlignment.Center));
        Grid.SetColumn(text, 1);
        header.Children.Add(text);
        sheet.Children.Add(header);

        // ── Title
        var title = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Any status other than exactly "POSTED" prints the cancelled title.
        title.Children.Add(Txt(inv.Status == "POSTED" ? "TAX INVOICE" : "TAX INVOICE — CANCELLED",
            14, FontWeights.Bold, align: TextAlignment.Center));
        // Both texts sit in the same grid cell and overlap; one centres and the other aligns
        // right, so they share a single line.
        title.Children.Add(Txt("Original for recipient", 8.5, fg: grey, align: TextAlignment.Right));
        sheet.Children.Add(new Border { BorderBrush = dark, BorderThickness = new Thickness(0, 1.5, 0, 1.5),
            Padding = new Thickness(0, 4, 0, 4), Child = title });

        // ── Parties + invoice meta
        var parties = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        // A 1.3 : 1 star split gives the buyer block about 56.5 % of the width and the meta block
        // the rest.
        parties.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        parties.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var bill = new StackPanel();
        bill.Children.Add(Txt("Bill to", 9, fg: grey));
        bill.Children.Add(Txt(inv.CustomerName, 11.5, FontWeights.Bold));
        if (inv.CustomerAddress != null) bill.Children.Add(Txt(inv.CustomerAddress, 9.5));
        // A missing buyer GSTIN prints as "Unregistered" instead of leaving the line out.
        bill.Children.Add(Txt("GSTIN: " + (inv.CustomerGstin ?? "Unregistered"), 9.5, FontWeights.SemiBold));
        parties.Children.Add(bill);

        var meta = new StackPanel();
        // Blank values add no row, so optional fields such as vehicle or slip number simply
        // disappear; labels get a fixed 95 px column.
        void MetaRow(string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(Txt(label, 9.5, fg: grey));
            var v = Txt(value, 10, FontWeights.SemiBold);
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            meta.Children.Add(row);
        }
        MetaRow("Invoice no", inv.InvoiceNo);
        MetaRow("Date", Fmt.Date(inv.InvoiceDate));
        MetaRow("Place of supply", inv.PlaceOfSupply);
        MetaRow("Vehicle no", inv.VehicleNumber);
        MetaRow("W/B slip", inv.SlipNo);
        Grid.SetColumn(meta, 1);
        parties.Children.Add(meta);
        sheet.Children.Add(parties);

        // ── Items table
        string[] heads = inv.InterState
            ? new[] { "#", "Description", "HSN", "Bags", "Qty (qtl)", "Rate/qtl", "Taxable ₹", "IGST %", "IGST ₹" }
            : new[] { "#", "Description", "HSN", "Bags", "Qty (qtl)", "Rate/qtl", "Taxable ₹", "GST %", "CGST ₹", "SGST ₹" };
        // A width of 0 marks the star-sized Description column. The fixed widths add up to 436 px
        // inter-state or 484 px intra-state, so on A4 Description gets about 281.7 or 233.7 px.
        // Each widths array must have as many entries as the matching heads and cells arrays (9 or
        // 10).
        var widths = inv.InterState
            ? new[] { 24, 0, 48, 40, 64, 64, 80, 46, 70 }
            : new[] { 24, 0, 48, 40, 64, 64, 78, 42, 62, 62 };

        var table = new Grid();
        foreach (var wide in widths)
        {
            table.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = wide > 0 ? new GridLength(wide) : new GridLength(1, GridUnitType.Star),
            });
        }

        // Header, item rows and the total row share one Grid.
        AddRow(table, heads, head: true);
        // Cell order in each branch must follow heads, because AddRow places cells by index.
        foreach (var l in inv.Lines)
        {
            // Zero bags print blank. Quantity shows three decimals with grouping, and the rate
            // format "0.##" prints 18 as "18" and 2.5 as "2.5".
            string[] cells = inv.InterState
                ? new[] { l.LineNo.ToString(Inv), l.ItemName + (l.VarietyName == null ? "" : " — " + l.VarietyName),
                    l.HsnCode ?? "", l.Bags == 0 ? "" : l.Bags.ToString(Inv), new Weight(l.QtyG).Quintals.ToString("#,##0.000", Inv),
                    new Money(l.RateP).ToString(), new Money(l.TaxableP).ToString(),
                    new BasisPoints(l.GstRateBp).Percent.ToString("0.##", Inv), new Money(l.IgstP).ToString() }
                : new[] { l.LineNo.ToString(Inv), l.ItemName + (l.VarietyName == null ? "" : " — " + l.VarietyName),
                    l.HsnCode ?? "", l.Bags == 0 ? "" : l.Bags.ToString(Inv), new Weight(l.QtyG).Quintals.ToString("#,##0.000", Inv),
                    new Money(l.RateP).ToString(), new Money(l.TaxableP).ToString(),
                    new BasisPoints(l.GstRateBp).Percent.ToString("0.##", Inv), new Money(l.CgstP).ToString(), new Money(l.SgstP).ToString() };
            AddRow(table, cells);
        }
        // Grams are summed before one conversion, so the total quantity is not built from per-line
        // figures that were already rounded.
        string qty = new Weight(inv.Lines.Sum(l => l.QtyG)).Quintals.ToString("#,##0.000", Inv);
        int bags = inv.Lines.Sum(l => l.Bags);
        // Taxable and tax totals come from the invoice's own fields, not from sums of the line
        // cells.
        AddRow(table, inv.InterState
            ? new[] { "", "Total", "", bags == 0 ? "" : bags.ToString(Inv), qty, "", new Money(inv.TaxableP).ToString(), "", new Money(inv.IgstP).ToString() }
            : new[] { "", "Total", "", bags == 0 ? "" : bags.ToString(Inv), qty, "", new Money(inv.TaxableP).ToString(), "", new Money(inv.CgstP).ToString(), new Money(inv.SgstP).ToString() },
            bold: true);
        sheet.Children.Add(table);

        // ── Words + totals
        var foot = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(Txt("Amount in words", 9, fg: grey));
        // The cast to long keeps only whole rupees, so any paise in the total are left out of the
        // words.
        left.Children.Add(Txt("Rupees " + WeighingUi.Words((long)new Money(inv.TotalP).Rupees) + " only", 10, FontWeights.SemiBold));
        if (inv.Remarks != null) left.Children.Add(Txt("Remarks: " + inv.Remarks, 9.5, fg: grey));
        foot.Children.Add(left);

        var sums = new Grid();
        sums.ColumnDefinitions.Add(new ColumnDefinition());
        sums.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Each call appends one Auto-height row with the label on the left and the amount
        // right-aligned in an Auto column. Bold rows also get 12 pt text and a "₹ " prefix. A zero
        // IGST is therefore hidden on an intra-state invoice, and the same holds for CGST and SGST
        // on an inter-state one.
        void SRow(string label, long p, bool bold = false)
        {
            if (p == 0 && !bold && label != "Taxable value") return; // hide zero lines except taxable, always shown
            int row = sums.RowDefinitions.Count;
            sums.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Txt(label, bold ? 12 : 10, bold ? FontWeights.Bold : FontWeights.Normal);
            var v = Txt((bold ? "₹ " : "") + new Money(p), bold ? 12 : 10, bold ? FontWeights.Bold : FontWeights.SemiBold, align: TextAlignment.Right);
            l.Margin = v.Margin = new Thickness(0, 1, 0, 1);
            Grid.SetRow(l, row); Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            sums.Children.Add(l);
            sums.Children.Add(v);
        }
        SRow("Taxable value", inv.TaxableP);
        SRow("CGST", inv.CgstP);
        SRow("SGST", inv.SgstP);
        SRow("IGST", inv.IgstP);
        SRow("Round off", inv.RoundOffP);
        SRow("Invoice total", inv.TotalP, bold: true);
        Grid.SetColumn(sums, 1);
        foot.Children.Add(sums);
        sheet.Children.Add(foot);

        // ── Declaration + signature
        sheet.Children.Add(Txt("We declare that this invoice shows the actual price of the goods described and that all particulars are true and correct.",
            8.5, fg: grey));
        ((TextBlock)sheet.Children[^1]).Margin = new Thickness(0, 14, 0, 0);

        // The 40 px top margin leaves blank space above the signature captions for signing.
        var sig = new Grid { Margin = new Thickness(0, 40, 0, 0) };
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.Children.Add(Txt("Receiver's signature", 10, fg: grey));
        // The two line breaks leave an empty line between the company name and the signatory
        // caption.
        var auth = Txt("For " + (c.LegalName ?? c.Name) + "\n\nAuthorised signatory", 10, fg: grey, align: TextAlignment.Right);
        Grid.SetColumn(auth, 1); sig.Children.Add(auth);
        sheet.Children.Add(sig);

        // The footer stamps the session user's full name and the local print time in 12-hour form
        // with AM/PM.
        sheet.Children.Add(Txt($"Computer generated · WeldaNor · {s.FullName} · printed {DateTime.Now:dd-MM-yyyy hh:mm tt}",
            8, fg: grey, align: TextAlignment.Center));
        ((TextBlock)sheet.Children[^1]).Margin = new Thickness(0, 16, 0, 0);

        return sheet;

        // To avoid doubled lines, each cell draws only its right and bottom edges. The first
        // column adds a left edge and the first row a top edge, so the table gets a single 0.8 px
        // grid. The first two columns align left and all others right.
        void AddRow(Grid g, string[] cells, bool head = false, bool bold = false)
        {
            // The new row index is the current row count, so the header added first is row 0; the
            // row == 0 test gives that row a top edge even without the head flag.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = new Border
                {
                    BorderBrush = dark,
                    BorderThickness = new Thickness(i == 0 ? 0.8 : 0, head || row == 0 ? 0.8 : 0, 0.8, 0.8),
                    Padding = new Thickness(4, 3, 4, 3),
                    Background = head ? shade : Brushes.Transparent,
                    Child = Txt(cells[i], head ? 9 : 9.5,
                        head || bold ? FontWeights.SemiBold : FontWeights.Normal,
                        align: i <= 1 ? TextAlignment.Left : TextAlignment.Right),
                };
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, i);
                g.Children.Add(cell);
            }
        }

        // All text wraps and uses Segoe UI; when no colour is given it falls back to the dark
        // brush captured from Build.
        TextBlock Txt(string text, double size = 10, FontWeight? w = null, Brush? fg = null, TextAlignment align = TextAlignment.Left) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = w ?? FontWeights.Normal,
            Foreground = fg ?? dark,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI"),
        };
    }
}
