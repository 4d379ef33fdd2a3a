/*
 * Reads and edits a company's details, logo, units (branches) and financial years in SQLite via
 * Dapper. Every write first passes Require (permission) and Check (field normalization through
 * MasterService.Convert). It then runs inside one UnitOfWork: read the prior state, apply the
 * change, write an audit entry with AuditService, then commit. Company and unit edits use
 * row_version optimistic concurrency: the UPDATE matches only the version the caller loaded and
 * increments it. The read methods open their own connection and skip the permission check.
 */
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Masters;

namespace WeldaNor.Services.Core;

/// <summary>Company home-screen data: details, logo, units (branches) and financial years.</summary>
public class CompanyService
{
    /// <summary>Permission required to change company details, logo, units or financial years.</summary>
    public const string EditPermission = "COMPANY.EDIT";

    /// <summary>
    /// Each read opens its own connection from this factory, and each write begins a UnitOfWork on
    /// it.
    /// </summary>
    private readonly SqliteConnectionFactory db;

    /// <summary>
    /// Audit entries are written through the same UnitOfWork as the change, before CommitAsync is
    /// called.
    /// </summary>
    private readonly AuditService audit;

    /// <summary>
    /// Supplies the modified/created UTC timestamps and today's date for the financial-year window.
    /// ImportLogo does not use it and reads DateTime.Now instead.
    /// </summary>
    private readonly IClock clock;

    /// <summary>Creates a company service.</summary>
    public CompanyService(SqliteConnectionFactory db, AuditService audit, IClock clock)
    {
        this.db = db;
        this.audit = audit;
        this.clock = clock;
    }

    /// <summary>The company row with the given id.</summary>
    public virtual async Task<CompanyInfo> GetCompanyAsync(long companyId)
    {
        // QuerySingleAsync throws when no row (or more than one) matches, so an unknown company id
        // raises an exception rather than returning null.
        await using var conn = await db.OpenAsync();
        return await conn.QuerySingleAsync<CompanyInfo>(
            "SELECT id AS Id, name AS Name, legal_name AS LegalName, gstin AS Gstin, pan AS Pan, address AS Address, city AS City,\n       state_code AS StateCode, phone AS Phone, email AS Email, logo_path AS LogoPath, row_version AS RowVersion\nFROM companies WHERE id = @companyId",
            new
            {
                companyId
            });
    }

    /// <summary>Saves company details (the current company only).</summary>
    public virtual async Task UpdateCompanyAsync(SessionInfo s, CompanyInfo info)
    {
        CompanyService.Require(s);
        // The id check runs before validation, so a session may only edit the company it is logged
        // into.
        if (info.Id != s.CompanyId)
            throw new BusinessRuleException("You can only edit your own company.");
        if (string.IsNullOrWhiteSpace(info.Name))
            throw new BusinessRuleException("Company name is required.");
        // Each optional field is normalized or rejected by Check; the ! only silences the
        // compiler's nullable warning and does not test the value.
        var gstin = CompanyService.Check(new MasterField("gstin", "GSTIN", FieldKind.Gstin), info.Gstin)!;
        var pan = CompanyService.Check(new MasterField("pan", "PAN", FieldKind.Pan), info.Pan)!;
        var phone = CompanyService.Check(new MasterField("phone", "Phone", FieldKind.Phone), info.Phone)!;
        var email = CompanyService.Check(new MasterField("email", "Email", FieldKind.Email), info.Email)!;
        // The state code is validated as a Code field capped at 2 characters.
        var stateCode = CompanyService.Check(new MasterField("state_code", "State code", FieldKind.Code) { MaxLength = 2 }, info.StateCode)!;
        await using var uow = await UnitOfWork.BeginAsync(db);
        // The prior row is read inside the transaction and before the UPDATE, so the audit gets
        // the values being replaced.
        var before = await uow.Connection.QuerySingleAsync(
            "SELECT * FROM companies WHERE id = @Id", new
            {
                info.Id
            }, uow.Transaction);
        // The row_version match makes this optimistic: if the caller loaded version 4 and another
        // save already made it 5, no row matches. info.RowVersion is not advanced here, so saving
        // the same object twice fails the second time. Blank stores empty or whitespace text as
        // NULL and trims the rest.
        var n = await uow.Connection.ExecuteAsync(
            "UPDATE companies SET name = @name, legal_name = @legal, gstin = @gstin, pan = @pan, address = @address, city = @city,\n    state_code = @state, phone = @phone, email = @email, logo_path = @logo,\n    modified_by = @by, modified_at_utc = @now, row_version = row_version + 1\nWHERE id = @id AND row_version = @rv",
            new
            {
                name = info.Name.Trim(),
                legal = CompanyService.Blank(info.LegalName),
                gstin,
                pan,
                address = CompanyService.Blank(info.Address),
                city = CompanyService.Blank(info.City),
                state = stateCode,
                phone,
                email,
                logo = CompanyService.Blank(info.LogoPath),
                by = s.UserId,
                now = DbFormat.Utc(this.clock.UtcNow),
                id = info.Id,
                rv = info.RowVersion
            }, uow.Transaction);
        // The row was just read by id, so zero affected rows here means its version moved on; the
        // throw leaves before CommitAsync.
        if (n == 0)
            throw new BusinessRuleException("Company details were changed by someone else. Please reload and try again.");
        // The after-image is the caller's info object as passed, not the trimmed and normalized
        // values written to the table.
        await this.audit.WriteAsync(uow, s.UserId, "companies", info.Id, "UPDATE", before, info);
        await uow.CommitAsync();
    }

    /// <summary>Path to the company's logo image, or null when none is set or the file is missing.</summary>
    public virtual async Task<string?> GetLogoPathAsync(long companyId)
    {
        await using var conn = await db.OpenAsync();
        // ExecuteScalarAsync yields null both when the company row is absent and when logo_path is
        // NULL.
        var path = await conn.ExecuteScalarAsync<string?>("SELECT logo_path FROM companies WHERE id = @companyId", new
        {
            companyId
        });
        // The file is checked on every call, so a stored path whose file has been deleted reads as
        // no logo while the column keeps the path.
        return path != null && File.Exists(path) ? path : null;
    }

    /// <summary>Points the company at a new logo image (the file must already be inside the data folder).</summary>
    public virtual async Task SetLogoAsync(SessionInfo s, string? logoPath)
    {
        CompanyService.Require(s);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var old = await uow.Connection.ExecuteScalarAsync<string?>(
            "SELECT logo_path FROM companies WHERE id = @id", new
            {
                id = s.CompanyId
            }, uow.Transaction);
        // No row_version condition here, so this write always applies, yet it bumps the version. A
        // company edit still holding the older version will then get the "changed by someone else"
        // error. A null logoPath clears the logo.
        await uow.Connection.ExecuteAsync(
            "UPDATE companies SET logo_path = @logoPath, modified_by = @by, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new
            {
                logoPath,
                by = s.UserId,
                now = DbFormat.Utc(this.clock.UtcNow),
                id = s.CompanyId
            }, uow.Transaction);
        // The old path is audited under the "LOGO" action so the previous image can be traced.
        await this.audit.WriteAsync(uow, s.UserId, "companies", s.CompanyId, "LOGO", new { logoPath = old }, new { logoPath });
        await uow.CommitAsync();
    }

    /// <summary>Copies a user-picked image into the data folder's <c>images</c> subfolder and returns its path.</summary>
    public static string ImportLogo(string sourcePath, string dataRoot, long companyId)
    {
        // Lower-casing lets ".PNG" or ".JPG" pass the extension check.
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp"))
            throw new BusinessRuleException("Logo must be a PNG, JPG or BMP image.");
        // The limit is 2,097,152 bytes and the test is strictly greater, so a file of exactly that
        // size is accepted. FileInfo.Length throws if the source file does not exist.
        if (new FileInfo(sourcePath).Length > 2 * 1024 * 1024)
            throw new BusinessRuleException("Logo image must be smaller than 2 MB.");
        // The name combines company id and a local timestamp to the second, e.g. company_7_logo_
        // followed by 14 digits and the extension.
        var target = Path.Combine(AppPaths.ImagesFolder(dataRoot), $"company_{companyId}_logo_{DateTime.Now:yyyyMMddHHmmss}{ext}");
        // File.Copy without overwrite throws if the target exists, so two imports for one company
        // within the same second fail.
        File.Copy(sourcePath, target);

        // Only the file is copied; the database is unchanged until this path is passed to
        // SetLogoAsync.
        return target;
    }

    /// <summary>Units (branches) of the company, for the Units list.</summary>
    public virtual async Task<IReadOnlyList<BranchInfo>> ListBranchesAsync(long companyId)
    {
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<(long Id, string Code, string Name, string? Address, string? Gstin, long IsActive, long RowVersion)>(
            "SELECT id, code, name, address, gstin, is_active, row_version FROM branches WHERE company_id = @companyId ORDER BY code", new
            {
                companyId
            });

        // is_active is stored as an integer and becomes true only when it equals 1.
        return rows
            .Select(b => new BranchInfo(b.Id, b.Code, b.Name, b.Address, b.Gstin, b.IsActive == 1, b.RowVersion))
            .ToList();
    }

    /// <summary>Creates (Id = 0) or updates a unit. The current user is given access to a new unit.</summary>
    /// <returns>The unit Id.</returns>
    public virtual async Task<long> SaveBranchAsync(SessionInfo s, BranchInfo b)
    {
        CompanyService.Require(s);
        // The normalized code, required and at most 10 characters, is what the duplicate check,
        // the write and the audit all use.
        var code = CompanyService.Check(new MasterField("code", "Unit code", FieldKind.Code) { Required = true, MaxLength = 10 }, b.Code)!;
        if (string.IsNullOrWhiteSpace(b.Name))
            throw new BusinessRuleException("Unit name is required.");
        var gstin = CompanyService.Check(new MasterField("gstin", "GSTIN", FieldKind.Gstin), b.Gstin);
        // This guard only applies when editing the session's own unit.
        if (b.Id == s.BranchId && !b.IsActive)
            throw new BusinessRuleException("You cannot deactivate the unit you are logged into.");
        // Computed once so every statement in this save records the same timestamp.
        var now = DbFormat.Utc(this.clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection;
        var tx = uow.Transaction;
        // NOCASE makes "HO" clash with an existing "ho". id <> @id excludes the unit being edited
        // from its own check; for a new unit @id is 0.
        var dup = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM branches WHERE company_id = @cid AND code = @code COLLATE NOCASE AND id <> @id", new
            {
                cid = s.CompanyId,
                code,
                id = b.Id
            }, tx);
        if (dup > 0)
            throw new BusinessRuleException("Unit code '" + code + "' already exists.");
        var id = b.Id;
        object? before = null;
        // Id 0 selects the insert path; RETURNING id hands back the new row's key.
        if (b.Id == 0)
        {
            id = await conn.ExecuteScalarAsync<long>(
                "INSERT INTO branches (company_id, code, name, address, gstin, is_active, created_by, created_at_utc) VALUES (@cid, @code, @name, @address, @gstin, @active, @by, @now) RETURNING id",
                new
                {
                    cid = s.CompanyId,
                    code,
                    name = b.Name.Trim(),
                    address = CompanyService.Blank(b.Address),
                    gstin,
                    active = b.IsActive ? 1 : 0,
                    by = s.UserId,
                    now
                }, tx);
            // Granting the creator access in the same transaction means the new unit and its
            // access row are committed together.
            await conn.ExecuteAsync(
                "INSERT INTO user_branches (user_id, branch_id) VALUES (@u, @id)", new
                {
                    u = s.UserId,
                    id
                }, tx);
        }
        else
        {
            // The company filter makes a unit from another company read as null. The UPDATE below
            // then matches nothing and reports the concurrency message.
            before = await conn.QuerySingleOrDefaultAsync(
                "SELECT * FROM branches WHERE id = @id AND company_id = @cid", new { id, cid = s.CompanyId }, tx);
            var n = await conn.ExecuteAsync(
                "UPDATE branches SET code = @code, name = @name, address = @address, gstin = @gstin, is_active = @active,\n    modified_by = @by, modified_at_utc = @now, row_version = row_version + 1\nWHERE id = @id AND company_id = @cid AND row_version = @rv",
                new
                {
                    code,
                    name = b.Name.Trim(),
                    address = CompanyService.Blank(b.Address),
                    gstin,
                    active = b.IsActive ? 1 : 0,
                    by = s.UserId,
                    now,
                    id,
                    cid = s.CompanyId,
                    rv = b.RowVersion
                }, tx);
            if (n == 0)
                throw new BusinessRuleException("This unit was changed by someone else. Please reload and try again.");
        }

        // Inserts are audited with a null before-image. The after-image is the caller's record
        // with the normalized code substituted.
        await this.audit.WriteAsync(uow, s.UserId, "branches", id, b.Id == 0 ? "INSERT" : "UPDATE", before, b with{Code = code
        });
        await uow.CommitAsync();
        return id;
    }

    /// <summary>Financial years of the company, latest first.</summary>
    public virtual async Task<IReadOnlyList<FinancialYearInfo>> ListFinancialYearsAsync(long companyId)
    {
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<(long Id, string Code, string StartDate, string EndDate, long IsClosed)>(
            "SELECT id, code, start_date, end_date, is_closed FROM financial_years WHERE company_id = @companyId ORDER BY start_date DESC", new
            {
                companyId
            });

        // Dates are stored as text and parsed back with DateOnly.Parse; a value it cannot parse
        // throws.
        return rows
            .Select(f => new FinancialYearInfo(f.Id, f.Code, DateOnly.Parse(f.StartDate), DateOnly.Parse(f.EndDate),
                f.IsClosed == 1))
            .ToList();
    }

    /// <summary>
    /// Adds the next financial year (the day after the latest one's end date, ending a year later minus a day).
    /// Only allowed within 3 months of that next year's start date.
    /// </summary>
    public virtual async Task<FinancialYearInfo> AddNextFinancialYearAsync(SessionInfo s)
    {
        CompanyService.Require(s);
        await using var uow = await UnitOfWork.BeginAsync(db);
        // QuerySingleAsync throws when the company has no financial year yet, so this method can
        // only extend an existing sequence.
        var last = await uow.Connection.QuerySingleAsync<string>(
            "SELECT end_date FROM financial_years WHERE company_id = @cid ORDER BY end_date DESC LIMIT 1", new
            {
                cid = s.CompanyId
            }, uow.Transaction);
        // A latest end date of 31 March of year Y gives a start of 1 April of Y and an end of 31
        // March of Y+1.
        var start = DateOnly.Parse(last).AddDays(1);
        var end = start.AddYears(1).AddDays(-1);
        // Adding is allowed only while start is at most three months after today. After one year
        // is added, the next start is a year later, which normally falls outside this window.
        if (start > this.clock.Today.AddMonths(3))
            throw new BusinessRuleException($"The next financial year ({start:dd-MM-yyyy}) can be created only within 3 months of its start.");

        // The code is the start year, a dash and the end year's last two digits, zero-padded. An
        // end year ending in 07 gives the suffix 07, not 7.
        var code = $"{start.Year}-{end.Year % 100:D2}";
        var id = await uow.Connection.ExecuteScalarAsync<long>(
            "INSERT INTO financial_years (company_id, code, start_date, end_date, created_by, created_at_utc) VALUES (@cid, @code, @s, @e, @by, @now) RETURNING id",
            new
            {
                cid = s.CompanyId,
                code,
                s = DbFormat.Date(start),
                e = DbFormat.Date(end),
                by = s.UserId,
                now = DbFormat.Utc(this.clock.UtcNow)
            }, uow.Transaction);
        await this.audit.WriteAsync(uow, s.UserId, "financial_years", id, "INSERT", null, new
        {
            code,
            start,
            end
        });
        await uow.CommitAsync();
        // The result is built from local values rather than re-read, and reports the new year as
        // not closed.
        return new FinancialYearInfo(id, code, start, end, false);
    }

    private static void Require(SessionInfo s)
    {
        // Every write method calls this first, so a session without COMPANY.EDIT fails before any
        // validation or database access.
        if (!s.Has(CompanyService.EditPermission))
            throw new BusinessRuleException("You do not have permission for this action.");
    }

    private static string? Check(MasterField f, string? value)
    {
        // err is only read when ok is false, and its text becomes the user-facing message.
        var (ok, normalized, err) = MasterService.Convert(f, value);
        if (!ok)
            throw new BusinessRuleException(err!);

        return (string?)normalized;
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims everything else.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
