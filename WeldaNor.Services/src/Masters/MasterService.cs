using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Masters;

/// <summary>
/// Generic list/create/edit service for master screens, driven by a catalog definition instead
/// of a per-screen list + editor + repository. Records are materialised as maps keyed by column
/// name so the generated grid columns and the generated editor fields read values by column name
/// with no shape reflection.
/// </summary>
/// <remarks>
/// Audit: master rows carry the standard created/modified columns and every save adds an audit
/// row in the same transaction; this generic surface audits the old and new row values.
/// </remarks>
public partial class MasterService
{
    private readonly SqliteConnectionFactory _db;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public MasterService(SqliteConnectionFactory db, AuditService audit, IClock clock)
    {
        _db = db;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>Read permission; edit permission is checked by both write paths.</summary>
    public const string ViewPermission = "MASTERS.VIEW";
    public const string EditPermission = "MASTERS.EDIT";

    /// <summary>Company- or branch-scoped id, per the definition's declared scope.</summary>
    private static long ScopeId(MasterDefinition def, SessionInfo s) =>
        def.Scope == MasterScope.Company ? s.CompanyId : s.BranchId;

    /// <summary>The columns that live on the main table (everything but child-table multichoice).</summary>
    private static IEnumerable<MasterField> Columns(MasterDefinition def) =>
        def.Fields.Where(f => f.Kind != FieldKind.MultiChoice);

    /// <summary>
    /// All rows for the scope (active only unless <paramref name="includeInactive"/>), ordered by
    /// the definition's sort column. Every row is materialised as a column-name-keyed map so the
    /// generated grid columns and editor fields read values without shape reflection.
    /// </summary>
    public virtual async Task<IReadOnlyList<MasterRecord>> ListAsync(
        MasterDefinition def, SessionInfo session, bool includeInactive)
    {
        Require(session, ViewPermission);

        // Multichoice fields are left out because they live in child tables.
        var cols = string.Join(", ", Columns(def).Select(f => f.Column));
        var sql =
            $"SELECT id, is_active, row_version, {cols} FROM {def.Table} WHERE {def.ScopeColumn} = @scope" +
            (includeInactive ? "" : " AND is_active = 1") +
            $" ORDER BY {def.SortColumn} COLLATE NOCASE";

        await using var conn = await _db.OpenAsync();
        var raw = (await conn.QueryAsync(sql, new { scope = ScopeId(def, session) })).Cast<IDictionary<string, object?>>().ToList();
        var records = raw.Select(r => ToRecord(def, r)).ToList();

        // Multichoice members: one query per child table, attached to each record's map.
        foreach (var f in def.Fields.Where(f => f.Kind == FieldKind.MultiChoice))
        {
            var child = f.Child!;
            var pairs = await conn.QueryAsync<(long Owner, string Value)>(
                $"SELECT c.{child.ForeignKey}, c.{child.ValueColumn} FROM {child.Table} c " +
                $"JOIN {def.Table} t ON t.id = c.{child.ForeignKey} WHERE t.{def.ScopeColumn} = @scope",
                new { scope = ScopeId(def, session) });
            // A record with no members gets an empty array, not null, so the editor always sees a
            // list.
            var byOwner = pairs.GroupBy(p => p.Owner).ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(p => p.Value).OrderBy(v => v).ToList());
            foreach (var r in records)
                r[f.Column] = byOwner.GetValueOrDefault(r.Id) ?? Array.Empty<string>();
        }
        return records;
    }

    /// <summary>
    /// Selectable values for a Lookup column. Lives here so the generated editor's lookup dropdown
    /// is satisfied by a catalog-driven query, not by an entity-specific repository — adding a
    /// master is one catalog entry. Returned for the target master's own scope.
    /// </summary>
    public virtual async Task<IReadOnlyList<LookupItem>> LookupAsync(string masterKey, SessionInfo session)
    {
        var def = MasterCatalog.Get(masterKey);
        var second = def.SecondaryDisplayColumn is { } s ? $", {s} AS second" : ", NULL AS second";
        await using var conn = await _db.OpenAsync();
        // Inactive rows are returned too, flagged, so an existing reference to them can still be
        // displayed.
        var rows = await conn.QueryAsync<(long Id, string First, string? Second, long Active)>(
            $"SELECT id, {def.DisplayColumn}{second}, is_active FROM {def.Table} " +
            $"WHERE {def.ScopeColumn} = @scope ORDER BY {def.DisplayColumn} COLLATE NOCASE",
            new { scope = ScopeId(def, session) });
        // "First — Second" is used only when the secondary column has non-blank text.
        return rows.Select(r => new LookupItem(
            r.Id, string.IsNullOrWhiteSpace(r.Second) ? r.First : $"{r.First} — {r.Second}", r.Active == 1)).ToList();
    }

    /// <summary>
    /// Creates (Id == 0) or updates a master record: convert + validate every declared field
    /// against <paramref name="record"/>, enforce Unique columns per scope, write the main row +
    /// multichoice children + audit in one transaction (optimistic concurrency by RowVersion on
    /// edit), then return the reloaded record.
    /// </summary>
    public virtual async Task<MasterRecord> SaveAsync(MasterDefinition def, SessionInfo session, MasterRecord record)
    {
        Require(session, EditPermission);
        var scopeId = ScopeId(def, session);

        // 1) convert each declared field from its raw UI value into (column, value, error).
        var newDb = new Dictionary<string, object?>(StringComparer.Ordinal);
        var multi = new Dictionary<string, IReadOnlyList<string>>();
        var errors = new List<string>();
        foreach (var f in def.Fields)
        {
            var (ok, value, err) = Convert(f, record[f.Column]);
            if (!ok) { errors.Add(err!); continue; }
            if (f.Kind == FieldKind.MultiChoice) multi[f.Column] = (IReadOnlyList<string>)value!;
            else newDb[f.Column] = value;
        }
        if (errors.Count > 0) throw new BusinessRuleException(string.Join("\n", errors));

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var conn = uow.Connection;
        var tx = uow.Transaction;

        IDictionary<string, object?>? oldDb = null;
        if (record.Id != 0)
        {
            // Filtering by scope makes a row from another company or branch look deleted, rather
            // than letting it be loaded.
            oldDb = await conn.QuerySingleOrDefaultAsync($"SELECT * FROM {def.Table} WHERE id = @id AND {def.ScopeColumn} = @scope",
                new { id = record.Id, scope = scopeId }, tx);
            if (oldDb is null) throw new BusinessRuleException($"This {def.Title.ToLowerInvariant()} record no longer exists.");
            if (System.Convert.ToInt64(oldDb["row_version"]) != record.RowVersion)
                throw new BusinessRuleException("This record was changed by another user after you opened it. Please reload and try again.");
        }

        // auto code: prefix + next 5-digit number per scope, but only when the user left Code blank.
        if (def.AutoCodePrefix is { } prefix && newDb.ContainsKey("code") && newDb["code"] is null)
        {
            // The auto code takes the highest numeric tail among codes that start with the prefix
            // and then a digit. SUBSTR is 1-based, so @len skips the whole prefix. For example,
            // with prefix "CUS" and "CUS00041" present, the tail is 41 and the new code is
            // "CUS00042". GLOB is case-sensitive, and CAST reads only the leading digits of a tail
            // like "12AB".
            var max = await conn.ExecuteScalarAsync<long?>(
                $"SELECT MAX(CAST(SUBSTR(code, @len) AS INTEGER)) FROM {def.Table} WHERE {def.ScopeColumn} = @scope AND code GLOB @pattern",
                new { len = prefix.Length + 1, scope = scopeId, pattern = prefix + "[0-9]*" }, tx);
            // D5 pads to at least five digits, so the code after 99999 has six. This branch runs
            // only when the definition has a "code" field and it converted to null, meaning it was
            // optional and left blank.
            newDb["code"] = prefix + ((max ?? 0) + 1).ToString("D5", CultureInfo.InvariantCulture);
        }

        // 2) server-side uniqueness (UNIQUE(scope,column) in the schema is the safety net under races).
        foreach (var f in def.Fields.Where(f => f.Unique && newDb.GetValueOrDefault(f.Column) is not null))
        {
            // The duplicate check ignores case, and null values are skipped, so several rows may
            // leave a Unique column blank. On create, @id is 0 and excludes no row.
            var dup = await conn.ExecuteScalarAsync<long>(
                $"SELECT COUNT(*) FROM {def.Table} WHERE {def.ScopeColumn} = @scope AND {f.Column} = @v COLLATE NOCASE AND id <> @id",
                new { scope = scopeId, v = newDb[f.Column], id = record.Id }, tx);
            if (dup > 0) throw new BusinessRuleException($"{f.Label} '{newDb[f.Column]}' already exists.");
        }

        // 3) a Lookup value must reference an existing, ACTIVE record of the target master.
        foreach (var f in def.Fields.Where(f => f.Kind == FieldKind.Lookup && newDb.GetValueOrDefault(f.Column) is not null))
        {
            var target = MasterCatalog.Get(f.LookupMaster!);
            // The target master's own scope is used, which may differ from the master being saved.
            var targetScope = target.Scope == MasterScope.Company ? session.CompanyId : session.BranchId;
            var active = await conn.ExecuteScalarAsync<long?>(
                $"SELECT is_active FROM {target.Table} WHERE id = @id AND {target.ScopeColumn} = @scope",
                new { id = newDb[f.Column], scope = targetScope }, tx);
            // A value unchanged by THIS save (re-selecting a record that has since gone inactive)
            // keeps the historical reference valid; switching it off an inactive record does not.
            var unchanged = oldDb is not null && Equals(ToLong(oldDb[f.Column]), newDb[f.Column]);
            if (active is null)
                throw new BusinessRuleException($"{f.Label}: the selected record was not found.");
            if (active == 0 && !unchanged)
                throw new BusinessRuleException($"{f.Label}: the selected record is inactive.");
        }

        // OldDb is handed over as a copy, so the hook cannot alter the audited old values. NewDb
        // is the live map, so hook edits reach the INSERT/UPDATE and the audit. They do so without
        // passing the uniqueness or lookup checks above.
        def.OnSaving?.Invoke(new MasterSaveContext
        {
            OldDb = oldDb is null ? null : new Dictionary<string, object?>(oldDb),
            NewDb = newDb,
            UtcNow = _clock.UtcNow
        });

        // 4) main row.
        var now = DbFormat.Utc(_clock.UtcNow);
        var p = new DynamicParameters();
        foreach (var (col, val) in newDb) p.Add("@" + col, val);
        p.Add("@scope", scopeId);
        p.Add("@user", session.UserId);
        p.Add("@now", now);

        long recordId;
        try
        {
            if (record.Id == 0)
            {
                var cols = string.Join(", ", newDb.Keys);
                var vals = string.Join(", ", newDb.Keys.Select(k => "@" + k));
                // The scope column always comes from the session, never from the submitted values.
                recordId = await conn.ExecuteScalarAsync<long>(
                    $"INSERT INTO {def.Table} ({def.ScopeColumn}, {cols}, created_by, created_at_utc) VALUES (@scope, {vals}, @user, @now) RETURNING id",
                    p, tx);
            }
            else
            {
                recordId = record.Id;
                p.Add("@id", recordId);
                var sets = string.Join(", ", newDb.Keys.Select(k => $"{k} = @{k}"));
                // Scope is not repeated here because the row was already read under this scope in
                // the same transaction. row_version is bumped so other open editors fail their
                // version check.
                await conn.ExecuteAsync(
                    $"UPDATE {def.Table} SET {sets}, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                    p, tx);
            }

            // 5) multichoice children: replace the parent's whole member set (idempotent).
            foreach (var f in def.Fields.Where(f => f.Kind == FieldKind.MultiChoice))
            {
                var child = f.Child!;
                // The child set is deleted and re-inserted for every multichoice field, even on
                // create. The saved members are exactly the submitted list.
                await conn.ExecuteAsync($"DELETE FROM {child.Table} WHERE {child.ForeignKey} = @id", new { id = recordId }, tx);
                foreach (var member in multi[f.Column])
                    await conn.ExecuteAsync($"INSERT INTO {child.Table} ({child.ForeignKey}, {child.ValueColumn}) VALUES (@id, @v)",
                        new { id = recordId, v = member }, tx);
            }
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new BusinessRuleException(ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                ? "A record with the same code/name already exists."
                : "The record could not be saved because a linked record is missing or a value is not allowed.");
        }

        // 6) audit, then commit; return the reloaded record.
        var newAudit = new Dictionary<string, object?>(newDb);
        foreach (var (col, val) in multi) newAudit[col] = val;
        await _audit.WriteAsync(uow, session.UserId, def.Table, recordId,
            record.Id == 0 ? "INSERT" : "UPDATE",
            oldDb?.Where(kv => kv.Key is not ("created_at_utc" or "modified_at_utc")).ToDictionary(k => k.Key, k => k.Value),
            newAudit);

        await uow.CommitAsync();
        // The reload goes through ListAsync with inactive rows included, so a just-deactivated row
        // is still returned.
        return (await GetAsync(def, session, recordId))!;
    }

    public virtual async Task<MasterRecord?> GetAsync(MasterDefinition def, SessionInfo session, long id)
        => (await ListAsync(def, session, includeInactive: true)).FirstOrDefault(r => r.Id == id);

    /// <summary>Optimistically toggles is_active and writes the standard audit row.</summary>
    public virtual async Task SetActiveAsync(MasterDefinition def, SessionInfo session, long id, bool active, long rowVersion, string? reason = null)
    {
        Require(session, EditPermission);
        await using var uow = await UnitOfWork.BeginAsync(_db);
        // Zero rows affected also covers an id that is missing or outside the session's scope, not
        // only a stale row_version.
        var affected = await uow.Connection.ExecuteAsync(
            $"UPDATE {def.Table} SET is_active = @a, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 " +
            $"WHERE id = @id AND {def.ScopeColumn} = @scope AND row_version = @rv",
            new { a = active ? 1 : 0, user = session.UserId, now = DbFormat.Utc(_clock.UtcNow), id, scope = ScopeId(def, session), rv = rowVersion },
            uow.Transaction);
        if (affected == 0)
            throw new BusinessRuleException("This record was changed by another user. Please reload and try again.");
        // Activation audits carry no old/new values, only the action and the optional reason.
        await _audit.WriteAsync(uow, session.UserId, def.Table, id, active ? "ACTIVATE" : "DEACTIVATE", null, null, reason);
        await uow.CommitAsync();
    }

    private static void Require(SessionInfo s, string permission)
    {
        if (!s.Has(permission)) throw new BusinessRuleException("You do not have permission for this action.");
    }

    private static MasterRecord ToRecord(MasterDefinition def, IDictionary<string, object?> row)
    {
        var record = new MasterRecord
        {
            Id = System.Convert.ToInt64(row["id"]),
            IsActive = System.Convert.ToInt64(row["is_active"]) == 1,
            RowVersion = System.Convert.ToInt64(row["row_version"])
        };
        foreach (var f in Columns(def)) record[f.Column] = FromDb(f, row[f.Column]);
        return record;
    }

    private static long? ToLong(object? v) =>
        v is null or DBNull ? null : System.Convert.ToInt64(v, CultureInfo.InvariantCulture);

    /// <summary>Storage → editor value, with SQLite nulls turned into the control's "empty" value.</summary>
    private static object? FromDb(MasterField f, object? v)
    {
        // A null Bool reads as false so the checkbox has a value. Every other kind reads as null.
        if (v is null or DBNull) return f.Kind == FieldKind.Bool ? false : null;
        return f.Kind switch
        {
            FieldKind.Integer or FieldKind.Lookup => System.Convert.ToInt64(v, CultureInfo.InvariantCulture),
            FieldKind.Weight => new Weight(System.Convert.ToInt64(v, CultureInfo.InvariantCulture)).Kg,
            FieldKind.Money => new Money(System.Convert.ToInt64(v, CultureInfo.InvariantCulture)).Rupees,
            FieldKind.Percent => new BasisPoints(System.Convert.ToInt32(v, CultureInfo.InvariantCulture)).Percent,
            FieldKind.Bool => System.Convert.ToInt64(v, CultureInfo.InvariantCulture) == 1,
            FieldKind.Date => DateOnly.ParseExact((string)v!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => System.Convert.ToString(v, CultureInfo.InvariantCulture)
        };
    }

    // ---- conversion / validation ---------------------------------------------------------

    [GeneratedRegex(@"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$")] private static partial Regex GstinRx();
    [GeneratedRegex(@"^[A-Z]{5}\d{4}[A-Z]$")] private static partial Regex PanRx();
    [GeneratedRegex(@"^[A-Z]{4}0[A-Z0-9]{6}$")] private static partial Regex IfscRx();
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")] private static partial Regex EmailRx();
    /// <summary>
    /// Accepts 24-hour HH:mm with two-digit hours only, so "6:00" fails.
    /// </summary>
    [GeneratedRegex(@"^([01]\d|2[0-3]):[0-5]\d$")] private static partial Regex TimeRx();

    /// <summary>
    /// Converts one field's raw UI value into its canonical stored value, validating as it goes
    /// (required / length / format / range). Canonical forms: Code is uppercased with whitespace
    /// and dashes removed, Phone normalises to 10 digits, quantities store base units.
    /// </summary>
    public static (bool Ok, object? Value, string? Error) Convert(MasterField f, object? ui)
    {
        string Err(string msg) => $"{f.Label}: {msg}";

        if (f.Kind == FieldKind.MultiChoice)
        {
            // A null or non-string-enumerable value becomes an empty list. Duplicates are removed
            // before the option check, and that check runs before Required.
            var values = (ui as IEnumerable<string>) is var l ? (l ?? []).ToList() : [];
            values = values.Distinct().ToList();
            if (values.Any(v => f.Options!.All(o => o.Value != v))) return (false, null, Err("invalid option."));
            if (f.Required && values.Count == 0) return (false, null, Err("select at least one."));
            return (true, values, null);
        }

        // Only a boxed true stores 1. Null, false or a "true" string stores 0, and a Bool never
        // fails conversion.
        if (f.Kind == FieldKind.Bool) return (true, (ui is true) ? 1 : 0, null);

        // IFormattable values are written with invariant culture, so decimals reach the parsers
        // with a '.' separator. A DateOnly becomes the stored date text and is then re-parsed
        // below.
        string? text = ui switch
        {
            null => null,
            string s => s.Trim(),
            DateOnly d => DbFormat.Date(d),
            IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
            _ => ui.ToString()?.Trim()
        };

        if (string.IsNullOrEmpty(text))
            return f.Required ? (false, null, Err("is required.")) : (true, null, null);

        // The custom rule sees the trimmed text before any length or kind check. Its message is
        // returned as is, without the label prefix.
        if (f.Validate?.Invoke(text) is { } rule) return (false, null, rule);
        // For Code this limit applies to the input as typed, before spaces and dashes are
        // stripped. The stripped code is checked again below.
        if (text.Length > f.MaxLength && f.Kind is FieldKind.Text or FieldKind.Code or FieldKind.MultiLineText)
            return (false, null, Err($"maximum {f.MaxLength} characters."));

        switch (f.Kind)
        {
            case FieldKind.Text or FieldKind.MultiLineText: return (true, text, null);
            case FieldKind.Code:
            {
                // " ab-12 3" becomes "AB123".
                var code = new string(text.Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray()).ToUpperInvariant();
                if (code.Length > f.MaxLength) return (false, null, Err($"maximum {f.MaxLength} characters."));
                return (true, code, null);
            }
            case FieldKind.Phone:
            {
                var digits = new string(text.Where(char.IsDigit).ToArray());
                // "+91 98765 43210" gives "919876543210", which becomes "9876543210".
                // "09876543210" drops the leading 0. The 91 step runs first, so a 13-digit "0" +
                // "91" form still fails.
                if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)) digits = digits[2..];
                if (digits.Length == 11 && digits[0] == '0') digits = digits[1..];
                return digits.Length == 10
                    ? (true, digits, null)
                    : (false, null, Err("enter a 10-digit number."));
            }
            case FieldKind.Email:
                return EmailRx().IsMatch(text) ? (true, text, null) : (false, null, Err("not a valid email address."));
            case FieldKind.Gstin:
            {
                // Input is uppercased before matching, so lowercase entry is accepted and stored
                // uppercase.
                var v = text.ToUpperInvariant();
                return GstinRx().IsMatch(v) ? (true, v, null) : (false, null, Err("not a valid 15-character GSTIN."));
            }
            case FieldKind.Pan:
            {
                var v = text.ToUpperInvariant();
                return PanRx().IsMatch(v) ? (true, v, null) : (false, null, Err("not a valid PAN (e.g. ABCDE1234F)."));
            }
            case FieldKind.Ifsc:
            {
                var v = text.ToUpperInvariant();
                return IfscRx().IsMatch(v) ? (true, v, null) : (false, null, Err("not a valid IFSC (e.g. SBIN0001234)."));
            }
            case FieldKind.Time:
                return TimeRx().IsMatch(text) ? (true, text, null) : (false, null, Err("use HH:mm, e.g. 06:00."));
            case FieldKind.Date:
                return DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? (true, DbFormat.Date(date), null)
                    : (false, null, Err("not a valid date."));
            case FieldKind.Choice:
                return f.Options!.Any(o => o.Value == text) ? (true, text, null) : (false, null, Err("invalid option."));
            case FieldKind.Lookup:
                // Zero and negative ids are rejected as no selection.
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0
                    ? (true, id, null)
                    : (false, null, Err("invalid selection."));
            case FieldKind.Integer:
            {
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return (false, null, Err("enter a whole number."));
                var rangeErr = InRange(f, n);
                return rangeErr is null ? (true, n, null) : (false, null, Err(rangeErr));
            }
            case FieldKind.Weight:
            case FieldKind.Money:
            case FieldKind.Percent:
            {
                // Commas are dropped first, so "1,250.50" parses as 1250.50. Min/Max are compared
                // in the units the user typed (kg, rupees, percent), before conversion to stored
                // base units.
                if (!decimal.TryParse(text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                    return (false, null, Err("enter a number."));
                var rangeErr = InRange(f, d);
                if (rangeErr is not null) return (false, null, Err(rangeErr));
                // The stored values are the Grams, Paise and basis-point Value of the entered
                // amount.
                return f.Kind switch
                {
                    FieldKind.Weight => (true, Weight.FromKg(d).Grams, null),
                    FieldKind.Money => (true, Money.FromRupees(d).Paise, null),
                    _ => (true, BasisPoints.FromPercent(d).Value, null)
                };
            }
            // Kinds not listed above are stored as the trimmed text.
            default: return (true, text, null);
        }
    }

    private static string? InRange(MasterField f, decimal v)
    {
        if (f.Min is { } min && v < min) return $"must be at least {min}.";
        if (f.Max is { } max && v > max) return $"must be at most {max}.";
        return null;
    }
}
