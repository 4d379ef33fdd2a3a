/*
 * Builds and prints a one-page paddy purchase bill in WPF. PrintAsync loads the company record
 * and, once the print dialog is confirmed, works out the page size and orientation. It then has
 * Build lay out the whole bill as a single StackPanel of text blocks and grids, and places that
 * panel on one FixedPage inside a FixedDocument sent to the chosen printer. Build reads only the
 * bill, company and session values passed in, and OneLine makes every text element it uses.
 * Scaling happens in PrintAsync, not in Build.
 */
namespace WeldaNor.App.Ui;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using WeldaNor.Services.Core;
using WeldaNor.Services.Purchase;

/// <summary>Prints a paddy purchase bill on one fixed page sized to the paper chosen in the
/// print dialog (A5 when the printer reports no size), scaled to fit the page width.</summary>
public static class PurchaseBillPrinter
{
    /// <summary>
    /// A5's 148 × 210 mm expressed in WPF's device-independent units of 1/96 inch, used only when
    /// the print ticket carries no media size.
    /// </summary>
    const double A5Width = 559.3700787401575;
    const double A5Height = 793.7007874015749;

    /// <summary>Prints one purchase bill after the user confirms the print dialog.</summary>
    public static async Task PrintAsync(PurchaseBill b, SessionInfo session)
    {
        // The company is fetched before the dialog opens, so the lookup runs even when the user
        // then cancels.
        var company = await App.Services.GetRequiredService<CompanyService>()
            .GetCompanyAsync(session.CompanyId);
        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so both false and null count as a cancel, and
        // nothing is printed.
        if (dlg.ShowDialog() != true) return;

        // Width and height fall back independently: a missing media size gives full A5 portrait.
        double pageWidth = dlg.PrintTicket.PageMediaSize?.Width ?? A5Width;
        double pageHeight = dlg.PrintTicket.PageMediaSize?.Height ?? A5Height;
        // The media size's width and height are swapped for landscape, so the page and its layout
        // follow the orientation the user chose.
        if (dlg.PrintTicket.PageOrientation == System.Printing.PageOrientation.Landscape)
            (pageWidth, pageHeight) = (pageHeight, pageWidth);

        var page = new FixedPage
        {
            Width = pageWidth,
            Height = pageHeight,
            Background = Brushes.White
        };
        // The logo may be null; Build then leaves the logo column empty.
        var content = Build(b, company, session, await ImageLoader.LoadStoredAsync(company.LogoPath));
        // The printable width after a fixed 38-unit margin on each side; the same 38 is used as
        // the left and top offset below.
        double bleed = pageWidth - 2 * 38.0;
        // For example, A4 portrait is 793.7 wide, so bleed is 717.7 and the ratio 1.426 is clamped
        // to 1.35. A5 gives bleed 483.37 and ratio 0.96, which is clamped up to 1.0, so content is
        // never shrunk below natural size.
        double scale = Math.Clamp(bleed / 503.3700787401575, 1.0, 1.35);
        // Dividing by the scale before the ScaleTransform enlarges it makes the content end up
        // exactly bleed wide. On A4 that is 531.6 × 1.35 = 717.7.
        content.Width = bleed / scale;
        // A LayoutTransform, unlike a RenderTransform, is applied before layout. Text therefore
        // wraps at the pre-scale width, and the scaled size is what the page measures.
        content.LayoutTransform = new ScaleTransform(scale, scale);
        FixedPage.SetLeft(content, 38.0);
        FixedPage.SetTop(content, 38.0);
        page.Children.Add(content);
        // A FixedPage has to be wrapped in a PageContent to join a FixedDocument. Here it is
        // attached through the IAddChild interface.
        var pageContent = new PageContent();
        ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
        var document = new FixedDocument();
        // The paginator's page size is set to the same size as the FixedPage so the printer
        // receives matching dimensions.
        document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
        document.Pages.Add(pageContent);
        dlg.PrintDocument(document.DocumentPaginator, "Purchase bill " + b.BillNo);
    }

    /// <summary>
    /// Invariant culture keeps comma grouping and a dot decimal separator whatever the machine's
    /// regional settings are.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Weight in kilograms without unit, grouped, up to three decimals.</summary>
    static string Kg(long g) => new Domain.Weight(g).Kg.ToString("#,##0.###", Inv);

    /// <summary>A kilogram value with up to three decimals and no trailing zeros.</summary>
    static string Num(decimal v) => v.ToString("0.###", Inv);

    /// <summary>
    /// Produces the bill top to bottom: header, title band, identity grid, deduction table, payable
    /// box, remarks, signature line and footer. It sets no width, since PrintAsync supplies width
    /// and scale.
    /// </summary>
    static StackPanel Build(PurchaseBill b, CompanyInfo c, SessionInfo s,
        System.Windows.Media.Imaging.BitmapSource logoImage)
    {
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var grey = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        var panel = new StackPanel();

        // Header: company identity beside the logo.
        var header = new Grid();
        // The Auto column collapses to nothing when there is no logo. Identity always sits in the
        // star column, so it fills the remaining width either way.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (logoImage is not null)
            header.Children.Add(new Image { Source = logoImage, Height = 50, MaxWidth = 90,
                Margin = new Thickness(0, 0, 10, 0), Stretch = Stretch.Uniform });
        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(OneLine(c.Name, 16, FontWeights.Bold, null, TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(c.Address))
            identity.Children.Add(OneLine(c.Address.Replace("\r\n", ", ").Replace('\n', ' '), 9.5, null, grey,
                TextAlignment.Center));
        // Null phone or GSTIN parts are dropped before joining, so a company with neither gets no
        // contact line at all.
        var contact = string.Join("   ", new[] { c.Phone is null ? null : "Ph: " + c.Phone,
            c.Gstin is null ? null : "GSTIN: " + c.Gstin }.Where(x => x is not null));
        if (contact.Length > 0) identity.Children.Add(OneLine(contact, 9.5, null, grey, TextAlignment.Center));
        Grid.SetColumn(identity, 1);
        header.Children.Add(identity);
        panel.Children.Add(header);

        // Any status other than exactly "POSTED" prints the cancelled title.
        panel.Children.Add(new Border {
            BorderBrush = dark, BorderThickness = new Thickness(0, 1.5, 0, 1.5),
            Margin = new Thickness(0, 10, 0, 8), Padding = new Thickness(0, 4, 0, 4),
            Child = OneLine(b.Status == "POSTED" ? "PADDY PURCHASE BILL" : "PADDY PURCHASE BILL — CANCELLED",
                13, FontWeights.Bold, null, TextAlignment.Center) });

        // Identity block.
        var ids = new Grid();
        // This row index is shared by Row and Cell. Row sets it before each pair of cells is
        // placed.
        int r = 0;
        // A width of 0 is a marker for a star column, giving label, value, label, value with fixed
        // 64-unit label columns.
        foreach (double w in new double[] { 64, 0, 64, 0 })
            ids.ColumnDefinitions.Add(new ColumnDefinition { Width =
                w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        // Each call appends one auto-height row and places up to two label/value pairs on it, in
        // columns 0–1 and 2–3.
        void Row(string l1, string v1, string l2, string? v2)
        {
            r = ids.RowDefinitions.Count;
            ids.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(0, l1, v1);
            Cell(2, l2, v2);
        }
        void Cell(int col, string label, string? value)
        {
            // A null value hides its label too. That is how the broker row shows only its left
            // pair.
            if (value is null) return;
            var l = OneLine(label, 9.5, null, grey);
            var ctrl = OneLine(value, 10.5, FontWeights.SemiBold);
            // Thickness is a struct, so each element receives its own copy of the margin.
            l.Margin = ctrl.Margin = new Thickness(0, 2, 8, 2);
            Grid.SetRow(l, r); Grid.SetColumn(l, col);
            Grid.SetRow(ctrl, r); Grid.SetColumn(ctrl, col + 1);
            ids.Children.Add(l);
            ids.Children.Add(ctrl);
        }
        Row("Bill no", b.BillNo, "Date", Fmt.Date(b.BillDate));
        Row("Supplier", b.SupplierName + (b.SupplierVillage == null ? "" : ", " + b.SupplierVillage),
            "Phone", b.SupplierPhone);
        Row("Vehicle", b.VehicleNumber, "W/B slip", b.SlipNo);
        Row("Item", b.ItemName + (b.VarietyName == null ? "" : " — " + b.VarietyName),
            "Bags", b.Bags.ToString(Inv));
        // The broker row is added only when a broker is named, so the grid has four or five rows.
        if (b.BrokerName is not null) Row("Broker", b.BrokerName, "", null);
        panel.Children.Add(ids);

        // The weight waterfall: gross less bags, moisture, tharugu and other deductions gives net,
        // followed by the amount and the charges.
        var calc = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        calc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        calc.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Every call appends its own row, so lines appear in call order and optional lines simply
        // leave no gap.
        void Calc(string label, string value, bool bold = false)
        {
            int rw = calc.RowDefinitions.Count;
            calc.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = OneLine(label, bold ? 11.5 : 10.5, bold ? FontWeights.Bold : FontWeights.Normal);
            var v = OneLine(value, bold ? 11.5 : 10.5, bold ? FontWeights.Bold : FontWeights.SemiBold,
                null, TextAlignment.Right);
            l.Margin = v.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(l, rw); Grid.SetRow(v, rw); Grid.SetColumn(v, 1);
            calc.Children.Add(l); calc.Children.Add(v);
        }
        Calc("Weight (kg)", Kg(b.GrossG));
        // Deduction lines appear only for positive amounts. The moisture line also needs a
        // recorded moisture reading, which is bound to moistureBp for the label.
        if (b.BagDeductionG > 0)
            Calc($"Less: empty bags  {b.Bags} × {Num(new Domain.Weight(b.BagTareG).Kg)} kg",
                Kg(b.BagDeductionG));
        if (b.MoistureDeductionG > 0 && b.MoistureBp is int moistureBp)
            Calc($"Less: moisture  {new Domain.BasisPoints(moistureBp)} (standard {new Domain.BasisPoints(b.StdMoistureBp)})",
                Kg(b.MoistureDeductionG));
        // Any basis other than "PER_BAG" is labelled per quintal.
        if (b.TharuguDeductionG > 0)
            Calc("Less: tharugu  " + Num(new Domain.Weight(b.TharuguG).Kg) + " kg per "
                + (b.TharuguBasis == "PER_BAG" ? "bag" : "quintal"), Kg(b.TharuguDeductionG));
        if (b.OtherDeductionG > 0) Calc("Less: other deduction", Kg(b.OtherDeductionG));
        // The net line is the only bold row, with the weight also shown in quintals to two
        // decimals.
        Calc("Net weight  (" + new Domain.Weight(b.NetG).Quintals.ToString("#,##0.00") + " qtl)",
            Kg(b.NetG), bold: true);
        Calc($"Amount @ ₹ {new Domain.Money(b.RateP)} per quintal", new Domain.Money(b.AmountP).ToString());
        if (b.HamaliP > 0)
            Calc($"Less: hamali  {b.Bags} × ₹ {new Domain.Money(b.HamaliPerBagP)}",
                new Domain.Money(b.HamaliP).ToString());
        if (b.OtherChargesP > 0)
            Calc("Less: " + (b.OtherChargesNote ?? "other charges"), new Domain.Money(b.OtherChargesP).ToString());
        // Round off is shown for either sign and hidden only when it is zero.
        if (b.RoundOffP != 0) Calc("Round off", new Domain.Money(b.RoundOffP).ToString());
        panel.Children.Add(new Border { BorderBrush = dark, BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6), Child = calc });
        // The top border is 0 so this box joins the table border above without doubling the line.
        var pay = new Border { Background = new SolidColorBrush(Color.FromRgb(238, 238, 238)),
            BorderBrush = dark, BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(10, 6, 10, 6) };
        var paySp = new StackPanel();
        paySp.Children.Add(OneLine($"NET PAYABLE   ₹ {new Domain.Money(b.PayableP)}", 15, FontWeights.Bold));
        // The cast to long drops any fractional rupee value before the amount is put into words.
        paySp.Children.Add(OneLine($"(Rupees {WeighingUi.Words((long)new Domain.Money(b.PayableP).Rupees)} only)",
            9.5, null, grey));
        pay.Child = paySp;
        panel.Children.Add(pay);
        if (b.Remarks is not null) panel.Children.Add(OneLine("Remarks: " + b.Remarks, 9.5, null, grey));

        // The two default columns share the width equally, placing the supplier signature at left
        // and the company's at right.
        var sign = new Grid { Margin = new Thickness(0, 44, 0, 0) };
        sign.ColumnDefinitions.Add(new ColumnDefinition());
        sign.ColumnDefinitions.Add(new ColumnDefinition());
        var left = OneLine("Supplier signature", 10, null, grey);
        var right = OneLine("For " + c.Name, 10, null, grey, TextAlignment.Right);
        Grid.SetColumn(right, 1);
        sign.Children.Add(left);
        sign.Children.Add(right);
        panel.Children.Add(sign);
        // The print time is the local clock in 12-hour form, and the margin set just after applies
        // to this footer as the panel's last child.
        panel.Children.Add(OneLine($"Computer generated · WeldaNor · {s.FullName} · printed {DateTime.Now:dd-MM-yyyy hh:mm tt}",
            8, null, grey, TextAlignment.Center));
        ((TextBlock)panel.Children[^1]).Margin = new Thickness(0, 18, 0, 0);
        return panel;
    }

    /// <summary>One wrapping text line in Segoe UI, dark unless another brush is given.</summary>
    static TextBlock OneLine(string text, double size = 10.5, FontWeight? w = null,
        Brush? fg = null, TextAlignment align = TextAlignment.Left)
    {
        // A new brush of the same near-black as Build's dark brush is made on each call when no
        // foreground is given.
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        return new TextBlock { Text = text, FontSize = size, FontWeight = w ?? FontWeights.Normal,
            Foreground = fg ?? dark, TextAlignment = align, TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI") };
    }
}
