using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Masters;

/// <summary>
/// Seeds every company with the standard master data it needs to take its first weighment, so the
/// operator does not have to key in the basic units, GST rates and items first.
///
/// Each step is idempotent — it inserts nothing if the table already has rows — so running this
/// again is safe once the operators have edited the data.
/// </summary>
public sealed class MasterDefaultsService
{
    private readonly SqliteConnectionFactory _db;
    private readonly IClock _clock;

    public MasterDefaultsService(SqliteConnectionFactory db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>Seeds every company in the database.</summary>
    public async Task EnsureForAllCompaniesAsync()
    {
        await using var conn = await _db.OpenAsync();
        // The ids are read into a list first so the query's reader is done before any company is
        // seeded. Each company is then seeded in its own transaction.
        var companyIds = (await conn.QueryAsync<long>("SELECT id FROM companies")).ToList();
        foreach (var companyId in companyIds)
            await EnsureAsync(companyId);
    }

    /// <summary>
    /// Inserts the standard units of measure, GST rates and the nine starter items for
    /// <paramref name="companyId"/> if it has none yet. Anything the operator has already created —
    /// or edited — is left untouched.
    /// </summary>
    public async Task EnsureAsync(long companyId)
    {
        // One timestamp is shared by every row inserted in this run.
        var now = DbFormat.Utc(_clock.UtcNow);
        // All three seeding steps share one transaction and are committed together at the end.
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var conn = uow.Connection;
        var tx = uow.Transaction;

        // The check is per table, not per row. A company with any unit at all gets none of these,
        // and deleting one seeded unit does not bring it back.
        if (await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM uoms WHERE company_id = @companyId", new { companyId }, tx) == 0)
        {
            // Weights are grams per unit: a quintal is 100 kg = 100000 g and a tonne is 1000000 g.
            // BAG and NOS are counts, so they have no weight.
            foreach (var (code, name, grams) in new (string, string, long?)[]
            {
                ("KG", "Kilogram", Weight.GramsPerKg),
                ("QTL", "Quintal", Weight.GramsPerQuintal),
                ("MT", "Metric tonne", Weight.GramsPerTonne),
                ("BAG", "Bag", null),
                ("NOS", "Numbers", null),
            })
            {
                await conn.ExecuteAsync(
                    "INSERT INTO uoms (company_id, code, name, grams_per_unit, created_at_utc) " +
                    "VALUES (@companyId, @code, @name, @grams, @now)",
                    new { companyId, code, name, grams, now }, tx);
            }
        }

        if (await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM taxes WHERE company_id = @companyId", new { companyId }, tx) == 0)
        {
            // Rates are in basis points, so 500 is 5% and 1800 is 18%.
            foreach (var (name, bp) in new[] { ("GST Nil / Exempt", 0), ("GST 5%", 500), ("GST 12%", 1200), ("GST 18%", 1800) })
            {
                await conn.ExecuteAsync(
                    "INSERT INTO taxes (company_id, name, gst_rate_bp, created_at_utc) " +
                    "VALUES (@companyId, @name, @bp, @now)",
                    new { companyId, name, bp, now }, tx);
            }
        }

        if (await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM items WHERE company_id = @companyId", new { companyId }, tx) == 0)
        {
            // Units are seeded before items, so on a new company QTL and NOS exist here. If the
            // operator already had units of their own that lack either code, no starter item is
            // seeded, as it would point at no unit.
            var qtl = await conn.ExecuteScalarAsync<long>(
                "SELECT id FROM uoms WHERE company_id = @companyId AND code = 'QTL'", new { companyId }, tx);
            var nos = await conn.ExecuteScalarAsync<long>(
                "SELECT id FROM uoms WHERE company_id = @companyId AND code = 'NOS'", new { companyId }, tx);
            (string Code, string Name, string Category, long Uom)[] starter =
            [
                ("I00001", "Paddy", "PADDY", qtl),
                ("I00002", "Raw rice", "RAW_RICE", qtl),
                ("I00003", "Steam rice", "STEAM_RICE", qtl),
                ("I00004", "Broken rice", "BROKEN_RICE", qtl),
                ("I00005", "Rice bran", "RICE_BRAN", qtl),
                ("I00006", "Rice husk", "RICE_HUSK", qtl),
                ("I00007", "Paddy husk", "PADDY_HUSK", qtl),
                ("I00008", "FRK", "FRK", qtl),
                ("I00009", "Gunny bags", "GUNNY", nos),
            ];
            if (qtl == 0 || nos == 0)
                starter = [];
            // Batch tracking is on for every starter item except gunny bags, which are stocked
            // only as a count.
            foreach (var (itemCode, itemName, category, uom) in starter)
            {
                await conn.ExecuteAsync(
                    "INSERT INTO items (company_id, code, name, category, base_uom_id, track_batches, created_at_utc) " +
                    "VALUES (@companyId, @Code, @Name, @Category, @Uom, @track, @now)",
                    new { companyId, Code = itemCode, Name = itemName, Category = category, Uom = uom,
                        track = category != "GUNNY" ? 1 : 0, now }, tx);
            }
        }

        // Nothing from this run is kept until this commit.
        await uow.CommitAsync();
    }
}
