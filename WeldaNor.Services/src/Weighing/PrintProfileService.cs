/*
 * Loads and saves the print settings that one machine in one branch uses for one document type,
 * kept in the print_profiles table. GetAsync looks up the row by branch, case-insensitive machine
 * name and document type, and falls back to PrintProfile.Default when no row exists. SaveAsync
 * checks the caller's permission and the values, then inserts when Id is zero or otherwise runs an
 * update guarded by row_version. It writes the audit entry through the same unit of work before
 * committing. Callers pass back the Id and RowVersion they got from GetAsync.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Weighing;

/// <summary>Print configuration for one document type on one machine.</summary>
public sealed record PrintProfile(long Id, string DocType, string? PrinterName, string Output, string Paper,
    bool Landscape, int Copies, bool ShowDialog, bool AutoPrint, bool IncludePhotos, int CharsPerLine,
    bool CutOrFeed, long RowVersion)
{
    /// <summary>Defaults for a machine with no saved profile: graphic, dialog first, the printer's default paper.</summary>
    public static PrintProfile Default(string docType) => new(0, docType, null, "GRAPHIC", "PRINTER_DEFAULT",
        Landscape: false, Copies: 1, ShowDialog: true, AutoPrint: true, IncludePhotos: true, CharsPerLine: 80,
        CutOrFeed: true, RowVersion: 0);

    /// <summary>
    /// Both TEXT_DOT_MATRIX and TEXT_THERMAL count as text, and so does any other value that is not
    /// exactly "GRAPHIC".
    /// </summary>
    public bool IsText => Output != "GRAPHIC";
}

/// <summary>Per-machine printer profiles, one per document type within a branch.</summary>
public class PrintProfileService
{
    public const string SetupPermission = "PRINTER.SETUP";
    public const string WeighmentSlip = "WEIGHMENT_SLIP";
    /// <summary>
    /// SaveAsync rejects any Output or Paper not in these arrays, using an exact, case-sensitive
    /// match.
    /// </summary>
    public static readonly string[] Outputs = ["GRAPHIC", "TEXT_DOT_MATRIX", "TEXT_THERMAL"];
    public static readonly string[] Papers = ["PRINTER_DEFAULT", "A4", "A5", "LETTER"];

    private readonly SqliteConnectionFactory _db;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public PrintProfileService(SqliteConnectionFactory db, AuditService audit, IClock clock)
    {
        _db = db; _audit = audit; _clock = clock;
    }

    /// <summary>How this document should be printed on this machine, or built-in defaults when none was saved.</summary>
    public virtual async Task<PrintProfile> GetAsync(long branchId, string machine, string docType)
    {
        await using var conn = await _db.OpenAsync();
        // Only the machine name is compared case-insensitively. Dapper's QuerySingleOrDefault
        // throws if more than one row matches.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            """
            SELECT id, doc_type, printer_name, output, paper, landscape, copies, show_dialog, auto_print, include_photos,
                chars_per_line, cut_or_feed, row_version FROM print_profiles
            WHERE branch_id = @branchId AND machine_name = @machine COLLATE NOCASE AND doc_type = @docType
            """, new { branchId, machine, docType });
        // SQLite returns integers as long, so each flag is true only when it is stored as exactly
        // 1. Copies and CharsPerLine are narrowed back to int.
        return row is null ? PrintProfile.Default(docType)
            : new PrintProfile(row.Id, row.Doc_Type, row.Printer_Name, row.Output, row.Paper, row.Landscape == 1,
                (int)row.Copies, row.Show_Dialog == 1, row.Auto_Print == 1, row.Include_Photos == 1,
                (int)row.Chars_Per_Line, row.Cut_Or_Feed == 1, row.Row_Version);
    }

    public virtual async Task<long> SaveAsync(SessionInfo s, string machine, PrintProfile p)
    {
        // The permission check runs before any value checks, so a caller without PRINTER.SETUP
        // never sees validation messages.
        if (!s.Has(SetupPermission)) throw new BusinessRuleException("You do not have permission for this action.");
        if (!Outputs.Contains(p.Output) || !Papers.Contains(p.Paper)) throw new BusinessRuleException("Invalid output or paper.");
        if (p.Copies is < 1 or > 5) throw new BusinessRuleException("Copies must be 1 to 5.");
        if (p.CharsPerLine is < 24 or > 136) throw new BusinessRuleException("Characters per line must be between 24 and 136.");
        // A text print that skips the dialog must name a printer. For example, ShowDialog false
        // with TEXT_THERMAL and PrinterName "  " is rejected. Graphic output may leave the printer
        // empty.
        if (!p.ShowDialog && string.IsNullOrWhiteSpace(p.PrinterName) && p.IsText)
            throw new BusinessRuleException("Choose the dot-matrix / thermal printer for direct text printing.");
        // One timestamp serves as either created_at_utc or modified_at_utc, depending on the
        // branch taken.
        var now = DbFormat.Utc(_clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var binds = new
        {
            b = s.BranchId,
            machine,
            p.DocType,
            printer = string.IsNullOrWhiteSpace(p.PrinterName) ? null : p.PrinterName,
            p.Output,
            p.Paper,
            land = p.Landscape ? 1 : 0,
            p.Copies,
            dlg = p.ShowDialog ? 1 : 0,
            auto = p.AutoPrint ? 1 : 0,
            photos = p.IncludePhotos ? 1 : 0,
            p.CharsPerLine,
            cut = p.CutOrFeed ? 1 : 0,
            by = s.UserId,
            now,
            Id = p.Id,
            rv = p.RowVersion,
        };
        var id = p.Id;
        // An Id of zero means no saved row, which is what PrintProfile.Default produces, so the
        // row is inserted and RETURNING supplies the new id.
        if (p.Id == 0)
        {
            id = await uow.Connection.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                INSERT INTO print_profiles (branch_id, machine_name, doc_type, printer_name, output, paper, landscape, copies, show_dialog, auto_print,
                    include_photos, chars_per_line, cut_or_feed, created_by, created_at_utc)
                VALUES (@b, @machine, @DocType, @printer, @Output, @Paper, @land, @Copies, @dlg, @auto, @photos, @CharsPerLine, @cut, @by, @now) RETURNING id
                """, binds, transaction: uow.Transaction));
        }
        else if (await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE print_profiles SET printer_name = @printer, output = @Output, paper = @Paper, landscape = @land, copies = @Copies,
                show_dialog = @dlg, auto_print = @auto, include_photos = @photos, chars_per_line = @CharsPerLine, cut_or_feed = @cut,
                modified_by = @by, modified_at_utc = @now, row_version = row_version + 1
            WHERE id = @Id AND branch_id = @b AND row_version = @rv
            """, binds, transaction: uow.Transaction)) == 0)
        {
            // The update matches zero rows when another save has already raised row_version, or
            // when the id does not belong to this branch.
            throw new BusinessRuleException("These print settings were changed by someone else. Please reload and try again.");
        }
        // The action name comes from the incoming Id, while the record id is the new id after an
        // insert.
        await _audit.WriteAsync(uow, s.UserId, "print_profiles", id, p.Id == 0 ? "INSERT" : "UPDATE", null, new { machine, p });
        await uow.CommitAsync();
        // Only the id is returned, not the incremented row_version. Saving the same profile object
        // again would fail the version check, so reload it through GetAsync first.
        return id;
    }

    // snake_case so Dapper's plain column labels (doc_type, printer_name, …) map directly.
    private sealed record Row(long Id, string Doc_Type, string? Printer_Name, string Output, string Paper, long Landscape, long Copies, long Show_Dialog, long Auto_Print, long Include_Photos, long Chars_Per_Line, long Cut_Or_Feed, long Row_Version);
}
