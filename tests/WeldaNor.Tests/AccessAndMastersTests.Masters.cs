using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Masters;
using WeldaNor.Services.Purchase;

namespace WeldaNor.Tests;

/// <summary>Company, logo, units, financial years (C1–C3), masters (C4) and purchase defaults (C5).</summary>
public partial class AccessAndMastersTests
{
    /// <summary>
    /// Only the given columns are set, and a later pair with the same column overrides an earlier
    /// one. Id, RowVersion and IsActive keep their defaults.
    /// </summary>
    private static MasterRecord Record(params (string Column, object? Value)[] values)
    {
        var r = new MasterRecord();
        foreach (var (column, value) in values) r[column] = value;
        return r;
    }

    private static MasterRecord Edit(MasterRecord loaded, params (string Column, object? Value)[] values)
    {
        var r = new MasterRecord { Id = loaded.Id, RowVersion = loaded.RowVersion, IsActive = loaded.IsActive };
        foreach (var (column, value) in loaded.Values) r[column] = value;
        foreach (var (column, value) in values) r[column] = value;
        return r;
    }

    // ---- C1 company and logo ---------------------------------------------------------------

    [Fact]
    public async Task CompanyDetailsAndLogoAreSavedAndShown()
    {
        await using var h = await TestHost.StartAsync();
        var companies = h.Get<CompanyService>();
        CompanyInfo c = await companies.GetCompanyAsync(h.Session.CompanyId);
        Assert.Equal(("Sri Lakshmi Rice Mill", "33ABCDE1234F1Z5", (string?)null), (c.Name, c.Gstin, c.LogoPath));

        await companies.UpdateCompanyAsync(h.Session, c with
        {
            Name = " Sri Lakshmi Modern Rice Mill ", LegalName = "Sri Lakshmi Agro Pvt Ltd", Gstin = "36aabcs1234k1z5", Pan = "aabcs1234k",
            Phone = "+91 98765 43210", Email = "mill@example.com", City = "Miryalaguda", StateCode = "36",
        });
        CompanyInfo saved = await companies.GetCompanyAsync(h.Session.CompanyId);
        Assert.Equal(("Sri Lakshmi Modern Rice Mill", "36AABCS1234K1Z5", "AABCS1234K", "9876543210", "36", c.RowVersion + 1),
            (saved.Name, saved.Gstin, saved.Pan, saved.Phone, saved.StateCode, saved.RowVersion));

        // CompanyPage.ChooseLogo_Click: the file goes to the data folder, the company points at it.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The extension is given upper-case, yet the stored file name is lower-case and keyed by
        // company id: logo_{id}.png under DataRoot.
        string path = await h.Get<FileStoreService>().SaveLogoAsync(h.Session, h.Session.CompanyId, ".PNG", png);
        Assert.Equal(Path.Combine(h.Config.DataRoot, $"logo_{h.Session.CompanyId}.png"), path);
        await companies.SetLogoAsync(h.Session, path);
        Assert.Equal(path, await companies.GetLogoPathAsync(h.Session.CompanyId));
        Assert.Equal(png, await h.Get<FileStoreService>().ReadAsync(await companies.GetLogoPathAsync(h.Session.CompanyId)));
        Assert.Equal(path, (await companies.GetCompanyAsync(h.Session.CompanyId)).LogoPath);
        // SETUP comes from the host's first setup. Each later change adds its own action in order
        // of audit id.
        Assert.Equal(["SETUP", "UPDATE", "LOGO"], await ActionsAsync(h, "companies", h.Session.CompanyId));
    }

    [Fact]
    public async Task CompanyAndLogoChangesAreRefusedWithTheirMessages()
    {
        await using var h = await TestHost.StartAsync();
        var companies = h.Get<CompanyService>();
        var files = h.Get<FileStoreService>();
        // Role 2 is the built-in Operator, which has no permission to change company details.
        SessionInfo operatorSession = await NewUserSessionAsync(h, "ravi", 2);
        CompanyInfo c = await companies.GetCompanyAsync(h.Session.CompanyId);
        async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<BusinessRuleException>(call)).Message;

        Assert.Equal(NoPermission, await Refused(() => companies.UpdateCompanyAsync(operatorSession, c)));
        Assert.Equal(NoPermission, await Refused(() => companies.SetLogoAsync(operatorSession, null)));
        Assert.Equal(NoPermission, await Refused(() => files.SaveLogoAsync(operatorSession, c.Id, ".png", [1])));
        // Id + 1 stands for any company other than the session's own.
        Assert.Equal("You can only edit your own company.", await Refused(() => companies.UpdateCompanyAsync(h.Session, c with { Id = c.Id + 1 })));
        // A GSTIN of only 12 characters is refused. The check wants exactly 15.
        Assert.Equal("GSTIN: not a valid 15-character GSTIN.", await Refused(() => companies.UpdateCompanyAsync(h.Session, c with { Gstin = "36AABCS1234K" })));
        Assert.Equal("The logo must be a PNG, JPG or BMP image.", await Refused(() => files.SaveLogoAsync(h.Session, c.Id, ".gif", [1])));
        // An empty byte array gets the same message as a file over the size limit.
        Assert.Equal("The file is empty or larger than 8 MB.", await Refused(() => files.SaveLogoAsync(h.Session, c.Id, ".png", [])));

        // Setting the logo moves the row version on, so a form still holding the old one must reload.
        string path = await files.SaveLogoAsync(h.Session, c.Id, ".jpg", [1, 2, 3]);
        await companies.SetLogoAsync(h.Session, path);
        Assert.Equal("Company details were changed by someone else. Please reload and try again.",
            await Refused(() => companies.UpdateCompanyAsync(h.Session, c with { Name = "Other" })));

        // Files outside the data folder are never served; a logo whose file is gone reads as none.
        string outside = Path.Combine(h.Root, "outside.png");
        await File.WriteAllBytesAsync(outside, [1]);
        // The file exists, but ReadAsync gives null because it lies outside DataRoot.
        Assert.Null(await files.ReadAsync(outside));
        File.Delete(path);
        // The company row still holds the path. Only the missing file makes the logo read as none.
        Assert.Null(await companies.GetLogoPathAsync(c.Id));
    }

    // ---- C2 units --------------------------------------------------------------------------

    [Fact]
    public async Task AUnitIsAddedAndItsCreatorCanSignInThere()
    {
        await using var h = await TestHost.StartAsync();
        var companies = h.Get<CompanyService>();
        // Id 0 makes a new unit. " u-2 " is stored as "U2", and the name is trimmed.
        long u2 = await companies.SaveBranchAsync(h.Session, new BranchInfo(0, " u-2 ", " Unit Two ", "Ring Road", "36aabcs1234k1z5", true, 0));

        Assert.Equal([("U1", "Unit One"), ("U2", "Unit Two")], (await companies.ListBranchesAsync(h.Session.CompanyId)).Select(b => (b.Code, b.Name)));
        BranchInfo b = (await companies.ListBranchesAsync(h.Session.CompanyId)).Single(x => x.Id == u2);
        Assert.Equal(("36AABCS1234K1Z5", true, 0L), (b.Gstin, b.IsActive, b.RowVersion));
        Assert.Equal(["Unit One", "Unit Two"], (await h.Get<AuthService>().GetActiveBranchesAsync()).Select(x => x.Name));
        // The admin was never given U2 explicitly, so saving a unit must grant its creator access
        // to it.
        LoginResult there = await h.Get<AuthService>().LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, u2);
        Assert.Equal((LoginOutcome.Success, "Unit Two"), (there.Outcome, there.Session!.BranchName));
    }

    [Fact]
    public async Task UnitSavesAreRefusedWithTheirMessagesAndAnInactiveUnitCannotBeEntered()
    {
        await using var h = await TestHost.StartAsync();
        var companies = h.Get<CompanyService>();
        long u2 = await companies.SaveBranchAsync(h.Session, new BranchInfo(0, "U2", "Unit Two", null, null, true, 0));
        BranchInfo u1 = (await companies.ListBranchesAsync(h.Session.CompanyId)).Single(b => b.Id == h.BranchId);
        async Task<string> Refused(BranchInfo b) => (await Assert.ThrowsAsync<BusinessRuleException>(() => companies.SaveBranchAsync(h.Session, b))).Message;

        // "u1" and "u 1" both normalise to the existing U1. The second case renames unit u2, so
        // edits are checked too.
        Assert.Equal("Unit code 'U1' already exists.", await Refused(new BranchInfo(0, "u1", "Again", null, null, true, 0)));
        Assert.Equal("Unit code 'U1' already exists.", await Refused(new BranchInfo(u2, "u 1", "Unit Two", null, null, true, 0)));
        // h.Session is signed into U1.
        Assert.Equal("You cannot deactivate the unit you are logged into.", await Refused(u1 with { IsActive = false }));
        // A name of only spaces counts as missing.
        Assert.Equal("Unit name is required.", await Refused(new BranchInfo(0, "U3", " ", null, null, true, 0)));

        // RowVersion 0 is still current for u2, which has not been edited since it was created.
        await companies.SaveBranchAsync(h.Session, new BranchInfo(u2, "U2", "Unit Two", null, null, false, 0));
        // The UPDATE's old_json keeps the values from before the change, so is_active is still 1
        // there.
        await using (var c = await h.Get<SqliteConnectionFactory>().OpenAsync())
            Assert.Contains("\"is_active\":1", await c.ExecuteScalarAsync<string>(
                "SELECT old_json FROM audit_log WHERE table_name = 'branches' AND record_id = @u2 AND action = 'UPDATE'", new { u2 }));
        // The deactivation moved u2 past version 0, so this save is stale.
        Assert.Equal("This unit was changed by someone else. Please reload and try again.",
            await Refused(new BranchInfo(u2, "U2", "Unit 2", null, null, true, 0)));
        Assert.Equal(["Unit One"], (await h.Get<AuthService>().GetActiveBranchesAsync()).Select(x => x.Name));
        // Even the administrator is refused an inactive unit.
        Assert.Equal(LoginOutcome.NoBranchAccess, (await h.Get<AuthService>().LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, u2)).Outcome);
    }

    // ---- C3 next financial year ------------------------------------------------------------

    [Fact]
    public async Task TheNextFinancialYearOpensOnlyWithinThreeMonthsOfItsStartAndSignInMovesIntoIt()
    {
        await using var h = await TestHost.StartAsync();
        var companies = h.Get<CompanyService>();

        // The host's clock lies more than 3 months before 1 April 2027, so the next year cannot be
        // opened yet.
        var early = await Assert.ThrowsAsync<BusinessRuleException>(() => companies.AddNextFinancialYearAsync(h.Session));
        Assert.Equal("The next financial year (01-04-2027) can be created only within 3 months of its start.", early.Message);

        // After 31 March without the new year, sign-in falls back to the latest one.
        h.Clock.UtcNow = new DateTime(2027, 4, 2, 4, 0, 0, DateTimeKind.Utc);
        Assert.Equal("2026-27", (await h.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword)).FinancialYearCode);

        // Creating a year after its start date is still accepted.
        FinancialYearInfo next = await companies.AddNextFinancialYearAsync(h.Session);
        Assert.Equal(("2027-28", new DateOnly(2027, 4, 1), new DateOnly(2028, 3, 31), false), (next.Code, next.Start, next.End, next.IsClosed));
        // The years are listed newest first.
        Assert.Equal(["2027-28", "2026-27"], (await companies.ListFinancialYearsAsync(h.Session.CompanyId)).Select(f => f.Code));
        SessionInfo s = await h.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword);
        Assert.Equal((next.Id, "2027-28"), (s.FinancialYearId, s.FinancialYearCode));

        // The window counts from today: the year after (from 1 April 2028) is still too early.
        Assert.Contains("(01-04-2028)", (await Assert.ThrowsAsync<BusinessRuleException>(() => companies.AddNextFinancialYearAsync(h.Session))).Message);
    }

    // ---- C4 masters ------------------------------------------------------------------------

    [Fact]
    public async Task AGodownIsCreatedListedEditedAndDeactivated()
    {
        await using var h = await TestHost.StartAsync();
        var masters = h.Get<MasterService>();
        MasterDefinition godowns = MasterCatalog.Get(MasterCatalog.Godowns);

        // "g-1" becomes "G1", and "5,000.5" is read with its thousands separator.
        MasterRecord g = await masters.SaveAsync(godowns, h.Session, Record(("code", " g-1 "), ("name", "Main godown"), ("location", "North yard"), ("capacity_g", "5,000.5")));
        Assert.Equal(("G1", "Main godown", 5000.5m, true, 0L), (g["code"], g["name"], g["capacity_g"], g.IsActive, g.RowVersion));
        // The column holds the value times 1000: 5000.5 is stored as 5_000_500.
        Assert.Equal(5_000_500L, await ScalarAsync<long>(h, "SELECT capacity_g FROM godowns WHERE id = @Id", new { g.Id }));
        Assert.Equal(h.BranchId, await ScalarAsync<long>(h, "SELECT branch_id FROM godowns WHERE id = @Id", new { g.Id }));

        // A null capacity is allowed.
        MasterRecord b = await masters.SaveAsync(godowns, h.Session, Record(("code", "G2"), ("name", "Annex"), ("capacity_g", null)));
        Assert.Equal(["Annex", "Main godown"], (await masters.ListAsync(godowns, h.Session, false)).Select(r => r["name"]));

        // Saving bumps RowVersion from 0 to 1.
        MasterRecord edited = await masters.SaveAsync(godowns, h.Session, Edit(g, ("name", "Main godown (old)")));
        Assert.Equal(("Main godown (old)", 1L), (edited["name"], edited.RowVersion));
        Assert.Equal("Main godown (old)", (await masters.GetAsync(godowns, h.Session, g.Id))!["name"]);

        await masters.SetActiveAsync(godowns, h.Session, b.Id, false, b.RowVersion, "Closed");
        Assert.Equal([g.Id], (await masters.ListAsync(godowns, h.Session, false)).Select(r => r.Id));
        Assert.False((await masters.GetAsync(godowns, h.Session, b.Id))!.IsActive);
        // Lookup still returns inactive records, flagged IsActive false, so existing references
        // can still be shown.
        IReadOnlyList<LookupItem> lookup = await masters.LookupAsync(MasterCatalog.Godowns, h.Session);
        Assert.Equal([("Annex", false), ("Main godown (old)", true)], lookup.Select(l => (l.Display, l.IsActive)));
        // Deactivating writes DEACTIVATE, not UPDATE.
        Assert.Equal(["INSERT", "DEACTIVATE"], await ActionsAsync(h, "godowns", b.Id));
    }

    [Fact]
    public async Task APartyKeepsItsRolesInPartyRolesAndGetsAnAutomaticCode()
    {
        await using var h = await TestHost.StartAsync();
        var masters = h.Get<MasterService>();
        MasterDefinition parties = MasterCatalog.Get(MasterCatalog.Parties);

        MasterRecord p = await masters.SaveAsync(parties, h.Session,
            Record(("name", "Ramaiah"), ("roles", new[] { "SUPPLIER", "FARMER", "SUPPLIER" }), ("phone", "+91 98480 12345"), ("village", "Nidamanur"),
                ("broker_commission_bp", "1.5"), ("aadhaar_last4", "1234"), ("bank_ifsc", "sbin0001234")));
        // The code is generated as P plus five digits. Phone and IFSC are normalised like the
        // company's fields.
        Assert.Equal(("P00001", "9848012345", 1.5m, "SBIN0001234"), (p["code"], p["phone"], p["broker_commission_bp"], p["bank_ifsc"]));
        Assert.Equal(["FARMER", "SUPPLIER"], (IReadOnlyList<string>)p["roles"]!);
        // The column holds the value times 100: 1.5 is stored as 150.
        Assert.Equal(150L, await ScalarAsync<long>(h, "SELECT broker_commission_bp FROM parties WHERE id = @Id", new { p.Id }));

        MasterRecord q = await masters.SaveAsync(parties, h.Session, Record(("name", "Venkat Traders"), ("roles", new[] { "BROKER" })));
        Assert.Equal("P00002", q["code"]);

        // The roles are replaced on edit.
        await masters.SaveAsync(parties, h.Session, Edit(p, ("roles", new[] { "CUSTOMER" })));
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        Assert.Equal(["CUSTOMER"], await c.QueryAsync<string>("SELECT role FROM party_roles WHERE party_id = @Id", new { p.Id }));
        // Only CUSTOMER for p and BROKER for q remain, so p's old role rows were deleted, not kept
        // beside the new one.
        Assert.Equal(2, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM party_roles"));
        // The display is "name — village", or just the name when there is no village.
        Assert.Equal([("Ramaiah — Nidamanur", true), ("Venkat Traders", true)],
            (await masters.LookupAsync(MasterCatalog.Parties, h.Session)).Select(l => (l.Display, l.IsActive)));

        // All field errors are collected and joined with "\n" in a single exception, not thrown
        // one at a time.
        var bad = await Assert.ThrowsAsync<BusinessRuleException>(() => masters.SaveAsync(parties, h.Session,
            Record(("name", "X"), ("roles", Array.Empty<string>()), ("phone", "12345"), ("aadhaar_last4", "123456789012"))));
        Assert.Equal("Party type: select at least one.\nMobile: enter a 10-digit number.\nEnter only the last 4 digits of the Aadhaar number.", bad.Message);
        Assert.Equal("Party type: invalid option.", (await Assert.ThrowsAsync<BusinessRuleException>(() => masters.SaveAsync(parties, h.Session,
            Record(("name", "X"), ("roles", new[] { "LANDLORD" }))))).Message);
    }

    [Fact]
    public async Task MasterSavesRefuseDuplicatesStaleEditsAndMissingPermission()
    {
        await using var h = await TestHost.StartAsync();
        var masters = h.Get<MasterService>();
        MasterDefinition godowns = MasterCatalog.Get(MasterCatalog.Godowns);
        MasterRecord g = await masters.SaveAsync(godowns, h.Session, Record(("code", "G1"), ("name", "Main")));
        async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<BusinessRuleException>(call)).Message;

        // The service's own check, then the schema's UNIQUE under a definition that skips it.
        Assert.Equal("Code 'G1' already exists.", await Refused(() => masters.SaveAsync(godowns, h.Session, Record(("code", "g 1"), ("name", "Other")))));
        // A copy with every Unique flag cleared skips the service's check, so the database
        // constraint answers instead.
        MasterDefinition unchecked_ = godowns with { Fields = godowns.Fields.Select(f => f with { Unique = false }).ToList() };
        Assert.Equal("A record with the same code/name already exists.",
            await Refused(() => masters.SaveAsync(unchecked_, h.Session, Record(("code", "g-1"), ("name", "Other")))));
        // The failed insert left no row behind.
        Assert.Equal(1, await ScalarAsync<long>(h, "SELECT COUNT(*) FROM godowns"));

        // Another unit may use the same code.
        long u2 = await h.Get<CompanyService>().SaveBranchAsync(h.Session, new BranchInfo(0, "U2", "Unit Two", null, null, true, 0));
        SessionInfo atU2 = (await h.Get<AuthService>().LoginAsync(TestHost.AdminUser, TestHost.AdminPassword, u2)).Session!;
        await masters.SaveAsync(godowns, atU2, Record(("code", "G1"), ("name", "Unit two main")));

        // Optimistic row_version: the second editor holding the old version is refused.
        await masters.SaveAsync(godowns, h.Session, Edit(g, ("name", "First edit")));
        string stale = "This record was changed by another user after you opened it. Please reload and try again.";
        Assert.Equal(stale, await Refused(() => masters.SaveAsync(godowns, h.Session, Edit(g, ("name", "Second edit")))));
        // SetActiveAsync has its own stale message, different from SaveAsync's.
        Assert.Equal("This record was changed by another user. Please reload and try again.",
            await Refused(() => masters.SetActiveAsync(godowns, h.Session, g.Id, false, g.RowVersion)));
        Assert.Equal("First edit", (await masters.GetAsync(godowns, h.Session, g.Id))!["name"]);

        // The operator may look but not change.
        SessionInfo operatorSession = await NewUserSessionAsync(h, "ravi", 2);
        Assert.Single(await masters.ListAsync(godowns, operatorSession, false));
        Assert.Equal(NoPermission, await Refused(() => masters.SaveAsync(godowns, operatorSession, Record(("code", "G9"), ("name", "Mine")))));
        // Even a version that would be stale gets NoPermission, so permission is checked before
        // the version.
        Assert.Equal(NoPermission, await Refused(() => masters.SetActiveAsync(godowns, operatorSession, g.Id, false, g.RowVersion + 1)));
    }

    [Fact]
    public async Task AVehicleNumberIsStoredNormalisedAndItsOwnerMustBeActive()
    {
        await using var h = await TestHost.StartAsync();
        var masters = h.Get<MasterService>();
        MasterDefinition vehicles = MasterCatalog.Get(MasterCatalog.Vehicles);
        MasterDefinition parties = MasterCatalog.Get(MasterCatalog.Parties);
        MasterRecord owner = await masters.SaveAsync(parties, h.Session, Record(("name", "Ramaiah"), ("roles", new[] { "TRANSPORTER" })));

        // Spaces, dots and hyphens are dropped and letters upper-cased. Setting fixed_tare_g also
        // stamps fixed_tare_at_utc with the clock.
        MasterRecord v = await masters.SaveAsync(vehicles, h.Session,
            Record(("number", " ap.12-ab 1234 "), ("vehicle_type", "LORRY"), ("owner_party_id", owner.Id), ("fixed_tare_g", "8500")));
        Assert.Equal(("AP12AB1234", 8500m, owner.Id), (v["number"], v["fixed_tare_g"], v["owner_party_id"]));
        Assert.Equal(DbFormat.Utc(h.Clock.UtcNow), await ScalarAsync<string>(h, "SELECT fixed_tare_at_utc FROM vehicles WHERE id = @Id", new { v.Id }));
        // "Ap12 ab-1234" normalises to the same number as the vehicle already saved.
        Assert.Equal("Vehicle number 'AP12AB1234' already exists.", (await Assert.ThrowsAsync<BusinessRuleException>(() =>
            masters.SaveAsync(vehicles, h.Session, Record(("number", "Ap12 ab-1234"), ("vehicle_type", "TRACTOR"))))).Message);
        // Typed with other symbols it passes the service's check and meets the schema's UNIQUE.
        Assert.Equal("A record with the same code/name already exists.", (await Assert.ThrowsAsync<BusinessRuleException>(() =>
            masters.SaveAsync(vehicles, h.Session, Record(("number", "AP/12/AB/1234"), ("vehicle_type", "TRACTOR"))))).Message);
        Assert.Equal(["AP12AB1234"], (await masters.LookupAsync(MasterCatalog.Vehicles, h.Session)).Select(l => l.Display));

        // An inactive owner may stay on the vehicle but cannot be newly chosen.
        await masters.SetActiveAsync(parties, h.Session, owner.Id, false, owner.RowVersion);
        v = await masters.SaveAsync(vehicles, h.Session, Edit(v, ("fixed_tare_g", null)));
        Assert.Null(await ScalarAsync<string?>(h, "SELECT fixed_tare_at_utc FROM vehicles WHERE id = @Id", new { v.Id }));
        Assert.Equal("Owner: the selected record is inactive.", (await Assert.ThrowsAsync<BusinessRuleException>(() =>
            masters.SaveAsync(vehicles, h.Session, Record(("number", "TS09UB0001"), ("vehicle_type", "LORRY"), ("owner_party_id", owner.Id))))).Message);
    }

    [Fact]
    public async Task NoStarterItemIsSeededWhenTheCompanysOwnUnitsLackQuintal()
    {
        await using var h = await TestHost.StartAsync();
        await using var c = await h.Get<SqliteConnectionFactory>().OpenAsync();
        await c.ExecuteAsync("DELETE FROM items; DELETE FROM uoms WHERE code = 'QTL'");
        await h.Get<MasterDefaultsService>().EnsureAsync(h.Session.CompanyId);
        Assert.Equal(0, await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM items"));
    }

    // ---- C5 purchase defaults --------------------------------------------------------------

    [Fact]
    public async Task PurchaseDefaultsAreSavedPerCompanyAndRead()
    {
        await using var h = await TestHost.StartAsync();
        var purchase = h.Get<PurchaseService>();
        // These are the values read before any save.
        Assert.Equal(new PurchaseDefaults(17m, 1m, 0.6m, "PER_QTL", 0m, 0m, 0m, null), await purchase.GetDefaultsAsync(h.Session));

        MasterRecord g = await h.Get<MasterService>().SaveAsync(MasterCatalog.Get(MasterCatalog.Godowns), h.Session, Record(("code", "G1"), ("name", "Main")));
        var d = new PurchaseDefaults(16.5m, 1.2m, 0.5m, "PER_BAG", 1m, 3.5m, 2150m, g.Id);
        await purchase.SaveDefaultsAsync(h.Session, d);
        Assert.Equal(d, await purchase.GetDefaultsAsync(h.Session));
        // A second save overwrites the same settings row rather than adding one (one row, scope
        // COMPANY, the company's id).
        await purchase.SaveDefaultsAsync(h.Session, d with { RatePerQtl = 2200m });
        Assert.Equal(2200m, (await purchase.GetDefaultsAsync(h.Session)).RatePerQtl);
        Assert.Equal(("COMPANY", h.Session.CompanyId, 1L),
            await RowAsync<(string, long, long)>(h, "SELECT scope, scope_id, (SELECT COUNT(*) FROM settings) FROM settings WHERE key = 'purchase.defaults'"));

        async Task<string> Refused(PurchaseDefaults x, SessionInfo? s = null)
            => (await Assert.ThrowsAsync<BusinessRuleException>(() => purchase.SaveDefaultsAsync(s ?? h.Session, x))).Message;
        // A BagTareKg of 6 breaks the 0–5 kg bag weight range.
        Assert.Equal("Check the values: moisture 0–50 %, moisture deduction 0–10 kg, bag weight 0–5 kg, tharugu 0–50 kg.", await Refused(d with { BagTareKg = 6m }));
        // The basis is compared case-sensitively: "per_bag" is refused where "PER_BAG" is
        // accepted.
        Assert.Equal("Choose how tharugu is deducted.", await Refused(d with { TharuguBasis = "per_bag" }));
        Assert.Equal(NoPermission, await Refused(d, await NewUserSessionAsync(h, "ravi", 2)));
        // Refused saves leave the stored defaults unchanged.
        Assert.Equal(2200m, (await purchase.GetDefaultsAsync(h.Session)).RatePerQtl);
    }
}
