/*
 * Turns a ReportResult into either a printed FlowDocument or a CSV file, without the report itself
 * knowing about layout. Cell formats values for display with Indian digit grouping and blank
 * zeros, and MakeCell wraps that text in a bordered table cell. Print builds, in order, the
 * company name, the title, a header row, the data rows, any totals, the notes and a footer.
 * ExportCsv writes the same rows, using CsvCell for raw invariant values and Csv for quoting. Both
 * open a dialog first and return with no output if it is cancelled.
 */
using System.Globalization;
using System.IO;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using WeldaNor.Services.Core;
using WeldaNor.Services.Reports;

namespace WeldaNor.App.Ui;

/// <summary>Render / print / export a <see cref="ReportResult"/> — reports stay presentation-agnostic.</summary>
public static class ReportOutput
{
	/// <summary>
	/// The invariant culture gives CSV and percent values a '.' decimal separator and no
	/// locale-dependent grouping.
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// The en-IN culture supplies the lakh/crore grouping pattern used by Cell.
	/// </summary>
	static readonly CultureInfo Indian = CultureInfo.GetCultureInfo("en-IN");

	/// <summary>
	/// Zero amounts and quantities print blank so sparse tables stay readable, but a zero percent
	/// still shows "0.00". Indian grouping gives 1234567.5 as "12,34,567.50" for Money and
	/// "12,34,568" for Int.
	/// </summary>
	public static string Cell(ReportColumn c, object? v) => v switch
	{
		null                      => "",
		decimal d when c.Kind == ColKind.Kg      => d == 0 ? "" : d.ToString("#,##0.###", Indian),
		decimal d when c.Kind == ColKind.Qtl     => d == 0 ? "" : d.ToString("#,##0.00", Indian),
		decimal d when c.Kind == ColKind.Money   => d == 0 ? "" : d.ToString("#,##0.00", Indian),
		decimal d when c.Kind == ColKind.Int     => d == 0 ? "" : d.ToString("#,##0", Indian),
		decimal d when c.Kind == ColKind.Percent => d.ToString("0.00", Inv),
		string s when c.Kind == ColKind.Date     => Fmt.Date(s),
		_                                                   => Convert.ToString(v, Inv) ?? "",
	};

	/// <summary>One table cell with quiet rules; numeric columns are right-aligned.</summary>
	internal static TableCell MakeCell(string text, ReportColumn c, bool bold, Brush? bg = null)
	{
		// The paragraph margin is zeroed so rows stay tight. Borders are drawn only on the right
		// and bottom, so neighbouring cells share single lines and the table's own border closes
		// the left and top edges.
		var cell = new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0) })
		{
			Padding = new Thickness(3, 1.5, 3, 1.5),
			BorderBrush = Brushes.Gray,
			BorderThickness = new Thickness(0, 0, 0.3, 0.3),
		};
		cell.TextAlignment = c.IsNumeric ? TextAlignment.Right : TextAlignment.Left;
		cell.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
		cell.Background = bg;
		return cell;
	}

	/// <summary>Paginated, column-aware print: landscape when there are more than 8 columns,
	/// smaller font when crowded. Describes the document ourselves (not a screenshot).</summary>
	public static void Print(ReportResult r, CompanyInfo company)
	{
		var dlg = new PrintDialog();
		// Orientation is set before the dialog opens, so landscape is the preselected choice. The
		// printable size is read only after the dialog closes, so it matches whatever the user
		// finally picked.
		if (r.Columns.Count > 8)
			dlg.PrintTicket.PageOrientation = PageOrientation.Landscape;
		if (dlg.ShowDialog() != true) return;
		double width = dlg.PrintableAreaWidth, height = dlg.PrintableAreaHeight;
		// Setting ColumnWidth to the full page width keeps the document in a single column instead
		// of letting FlowDocument split it. Reports with eleven or more columns drop to 8.5pt.
		var doc = new FlowDocument
		{
			PageWidth   = width,
			PageHeight  = height,
			PagePadding = new Thickness(36),
			ColumnWidth = width,
			FontFamily  = new FontFamily("Segoe UI"),
			FontSize    = r.Columns.Count > 10 ? 8.5 : 9.5,
		};
		doc.Blocks.Add(new Paragraph(new Run(company.Name))
		{
			FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0),
		});
		doc.Blocks.Add(new Paragraph(new Run(r.Title + "  ·  " + r.Subtitle))
		{
			FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 8),
		});

		var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5) };
		// Text columns get 1.6 star and the others get 1. For example, one text column beside four
		// numeric ones takes 1.6/5.6, or about 29%, of the width.
		foreach (var c in r.Columns)
			table.Columns.Add(new TableColumn { Width = c.Kind == ColKind.Text ? new GridLength(1.6, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });
		var group = new TableRowGroup();
		table.RowGroups.Add(group);

		var header = new TableRow();
		foreach (var c in r.Columns)
			header.Cells.Add(MakeCell(c.Header, c, true, new SolidColorBrush(Color.FromRgb(230, 230, 230))));
		group.Rows.Add(header);

		foreach (var row in r.Rows)
		{
			var tr = new TableRow();
			// A row whose cells after the first are all null is treated as a group heading and
			// printed bold. A one-element row also counts as a heading.
			bool heading = row.Skip(1).All(x => x == null);
			// Each row is indexed by column position, so it needs at least as many entries as
			// there are columns.
			for (int i = 0; i < r.Columns.Count; i++)
				tr.Cells.Add(MakeCell(Cell(r.Columns[i], row[i]), r.Columns[i], heading));
			group.Rows.Add(tr);
		}
		if (r.Totals is { } t)
		{
			var tr = new TableRow();
			for (int i = 0; i < r.Columns.Count; i++)
				tr.Cells.Add(MakeCell(Cell(r.Columns[i], t[i]), r.Columns[i], true, new SolidColorBrush(Color.FromRgb(242, 242, 242))));
			group.Rows.Add(tr);
		}
		doc.Blocks.Add(table);

		foreach (var note in r.Notes)
			doc.Blocks.Add(new Paragraph(new Run(note)) { FontSize = 8, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0) });
		// The footer uses the local clock in 12-hour form.
		doc.Blocks.Add(new Paragraph(new Run($"Printed {DateTime.Now:dd-MM-yyyy hh:mm tt} · WeldaNor"))
		{
			FontSize = 7.5, Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0),
		});
		dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, r.Title);
	}

	/// <summary>RFC4180 CSV (UTF-8 BOM) of the same rows/totals the paper shows.</summary>
	public static void ExportCsv(ReportResult r, string companyName)
	{
		// Splitting the title on invalid file-name characters and joining the pieces removes those
		// characters, so "Sales/Purchase" becomes "SalesPurchase".
		var dlg = new SaveFileDialog
		{
			FileName = $"{string.Concat(r.Title.Split(Path.GetInvalidFileNameChars()))} {DateTime.Now:yyyy-MM-dd}.csv",
			Filter   = "Excel (CSV)|*.csv",
			DefaultExt = ".csv",
		};
		if (dlg.ShowDialog() != true) return;
		var sb = new StringBuilder();
		sb.AppendLine(Csv(companyName));
		sb.AppendLine(Csv(r.Title + " — " + r.Subtitle));
		sb.AppendLine();
		sb.AppendLine(string.Join(",", r.Columns.Select(c => Csv(c.Header))));
		foreach (var row in r.Rows)
		{
			sb.AppendLine(string.Join(",", r.Columns.Select((c, i) => Csv(CsvCell(c, row[i])))));
		}
		if (r.Totals is { } t)
			sb.AppendLine(string.Join(",", r.Columns.Select((c, i) => Csv(CsvCell(c, t[i])))));
		// The BOM lets spreadsheet programs detect UTF-8, so characters such as the em dash in the
		// title line survive.
		File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
		// This opens the saved file in its associated program. If that fails, the user is only
		// told where the file was saved.
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
		catch (Exception) { Notify.Info("Saved to " + dlg.FileName, "WeldaNor"); }
	}

	/// <summary>
	/// A value is quoted only if it contains a comma, a double quote or a newline, and inner quotes
	/// are doubled: a"b becomes "a""b".
	/// </summary>
	internal static string Csv(string? s) =>
		s == null ? "" : s.Contains(',') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

	/// <summary>
	/// Decimals are written ungrouped and zeros are kept, so 1234567.5 exports as 1234567.5 and 0
	/// as 0, leaving both usable as numbers in a spreadsheet.
	/// </summary>
	internal static string CsvCell(ReportColumn c, object? v) => v switch
	{
		null            => "",
		decimal d       => d.ToString(Inv),
		string s when c.Kind == ColKind.Date => Fmt.Date(s),
		_               => Convert.ToString(v, Inv) ?? "",
	};
}
