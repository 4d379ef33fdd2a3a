using Dapper;

namespace WeldaNor.Data.Migrations;

/// <summary>
/// Brings the database file up to the schema this build expects. The schema version is kept in
/// <c>PRAGMA user_version</c>: 0 on a new or empty file, 1 once every table exists.
/// </summary>
/// <remarks>
/// Each step runs only when the stored version is below its number, so running the migration
/// again on a current database changes nothing. Every pending step and the new version are written
/// in one transaction: a failure leaves the file as it was.
/// <para>
/// Conventions of the tables: numbers are INTEGER (money in paise <c>*_p</c>, weights in grams
/// <c>*_g</c>, percentages in basis points <c>*_bp</c>, flags 0/1), dates are TEXT
/// <c>yyyy-MM-dd</c> and times are UTC ISO-8601 TEXT (<c>*_utc</c>).
/// </para>
/// </remarks>
public sealed class MigrationRunner
{
    /// <summary>The schema version this build creates.</summary>
    public const int LatestVersion = 1;

    /// <summary>The migration steps in order: the version each one brings the file to, and its SQL.</summary>
    private static readonly (int Version, string Sql)[] Steps =
    [
        (1, Version1),
    ];

    /// <summary>
    /// The only state the runner holds. Each call opens what it needs from this factory, so one
    /// instance can be called more than once.
    /// </summary>
    private readonly SqliteConnectionFactory _db;

    /// <summary>
    /// App builds the runner from the container's SqliteConnectionFactory right after the container
    /// is built, so the file it migrates comes from the same registration the services resolve.
    /// </summary>
    public MigrationRunner(SqliteConnectionFactory db)
    {
        // Only stored here: the database is not touched until MigrateAsync or CurrentVersionAsync
        // is called.
        _db = db;
    }

    /// <summary>
    /// Creates every table (and the seed rows) on first boot or on an empty database file; does
    /// nothing on a database that is already current.
    /// </summary>
    public async Task MigrateAsync()
    {
        // The immediate transaction holds the write lock from the start, so two processes starting
        // together cannot both see version 0 and both create the tables.
        await using var uow = await UnitOfWork.BeginAsync(_db);
        // Every command below passes this connection and transaction, so all of them run under the
        // single write lock taken when the unit of work began.
        var conn = uow.Connection;
        var tx = uow.Transaction;

        // SQLite keeps user_version as a 32-bit integer in the file header and hands integers back
        // as 64-bit, hence long. A file that has never been migrated reads 0, so every step counts
        // as pending.
        var current = await conn.ExecuteScalarAsync<long>("PRAGMA user_version", transaction: tx);
        // A file at LatestVersion or above returns before CommitAsync, so nothing is written. A
        // file written by a newer build, for example version 2 read by this build with
        // LatestVersion 1, is left untouched rather than rejected.
        if (current >= LatestVersion) return;

        // Steps are taken in array order, so the array must be sorted by ascending version. The
        // skip test compares each step with current, and current rises after every applied step.
        // Example: a file at 0 with steps 1 and 2 runs step 1, sets current to 1, then runs step 2
        // and ends at 2.
        foreach (var (version, sql) in Steps)
        {
            // Steps at or below the stored version were applied by an earlier run. A file at 1
            // would skip step 1 and run only entries numbered 2 and up.
            if (current >= version) continue;
            // Runs the whole step script as one command. For Version1 that creates every table and
            // index and inserts the seed rows. Tables such as companies declare REFERENCES users
            // before users is created, which SQLite accepts in a table definition. The
            // role_permissions rows select codes from permissions, so they must follow the
            // permission and role inserts in the script. Role ids 1 to 3 are written out because
            // other code refers to them by id. If any statement fails, the exception leaves before
            // CommitAsync and no part of any step is kept.
            await conn.ExecuteAsync(sql, transaction: tx);
            // user_version lives in the file header, so it commits or rolls back with the tables.
            await conn.ExecuteAsync($"PRAGMA user_version = {version}", transaction: tx);
            // Keeps the local copy equal to the value just written, so the next iteration's skip
            // test and any later step see the new version.
            current = version;
        }

        // Only this commit makes the new tables, the seed rows and the raised user_version visible
        // to other connections. An exception anywhere above skips it.
        await uow.CommitAsync();
    }

    /// <summary>The schema version stored in the database file; 0 for a new or empty file.</summary>
    public async Task<int> CurrentVersionAsync()
    {
        // Uses its own connection and no transaction, so it can be called at any time, even before
        // MigrateAsync. await using closes the connection when the method returns.
        await using var conn = await _db.OpenAsync();
        // The cast to int loses nothing, because user_version is a 32-bit value. Comparing the
        // result with LatestVersion tells a caller whether MigrateAsync still has steps to apply.
        return (int)await conn.ExecuteScalarAsync<long>("PRAGMA user_version");
    }

    /// <summary>
    /// Version 1: the whole schema, plus the reference rows the code reads but never writes: the
    /// three built-in roles (1 Administrator, 2 Operator, 3 Service engineer), every permission
    /// code, and the roles' permissions.
    /// </summary>
    /// <remarks>
    /// Columns that an insert leaves out carry the default the code relies on (is_active 1,
    /// status 'POSTED' / 'OPEN', row_version 0, zero quantities). Columns that are inserted NULL
    /// and filled in afterwards (companies.created_by, the documents' batch_id) are nullable.
    /// References to stock_batches from lot lines that outlive their document
    /// (sales_line_lots, cmr_delivery_lots, milling_inputs, batch_lineage.parent_batch_id) carry no
    /// foreign key, because editing a milling batch deletes its output lots.
    /// </remarks>
    private const string Version1 = """
        -- ---- Organisation and users --------------------------------------------------------

        CREATE TABLE companies (
            id              INTEGER PRIMARY KEY,
            name            TEXT    NOT NULL,
            legal_name      TEXT,
            gstin           TEXT,
            pan             TEXT,
            address         TEXT,
            city            TEXT,
            state_code      TEXT,
            phone           TEXT,
            email           TEXT,
            logo_path       TEXT,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE branches (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            address         TEXT,
            gstin           TEXT,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, code COLLATE NOCASE)
        );

        CREATE TABLE financial_years (
            id             INTEGER PRIMARY KEY,
            company_id     INTEGER NOT NULL REFERENCES companies (id),
            code           TEXT    NOT NULL,
            start_date     TEXT    NOT NULL,
            end_date       TEXT    NOT NULL,
            is_closed      INTEGER NOT NULL DEFAULT 0,
            created_by     INTEGER REFERENCES users (id),
            created_at_utc TEXT    NOT NULL,
            UNIQUE (company_id, code),
            UNIQUE (company_id, start_date)
        );

        -- The username keeps binary collation: login matches it exactly.
        CREATE TABLE users (
            id                   INTEGER PRIMARY KEY,
            username             TEXT    NOT NULL UNIQUE,
            password_hash        TEXT    NOT NULL,
            full_name            TEXT    NOT NULL,
            phone                TEXT,
            is_active            INTEGER NOT NULL DEFAULT 1,
            must_change_password INTEGER NOT NULL DEFAULT 0,
            failed_attempts      INTEGER NOT NULL DEFAULT 0,
            locked_until_utc     TEXT,
            last_login_utc       TEXT,
            is_service           INTEGER NOT NULL DEFAULT 0,
            created_by           INTEGER REFERENCES users (id),
            created_at_utc       TEXT    NOT NULL,
            modified_by          INTEGER REFERENCES users (id),
            modified_at_utc      TEXT,
            row_version          INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE roles (
            id          INTEGER PRIMARY KEY,
            name        TEXT    NOT NULL UNIQUE,
            description TEXT,
            is_system   INTEGER NOT NULL DEFAULT 0
        );

        -- Codes compare without case, so role_permissions accepts any spelling of a known code.
        CREATE TABLE permissions (
            code         TEXT    NOT NULL COLLATE NOCASE PRIMARY KEY,
            module       TEXT    NOT NULL,
            description  TEXT    NOT NULL,
            service_only INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE role_permissions (
            role_id         INTEGER NOT NULL REFERENCES roles (id),
            permission_code TEXT    NOT NULL COLLATE NOCASE REFERENCES permissions (code),
            PRIMARY KEY (role_id, permission_code)
        );

        CREATE TABLE user_roles (
            user_id INTEGER NOT NULL REFERENCES users (id),
            role_id INTEGER NOT NULL REFERENCES roles (id),
            PRIMARY KEY (user_id, role_id)
        );

        CREATE TABLE user_branches (
            user_id   INTEGER NOT NULL REFERENCES users (id),
            branch_id INTEGER NOT NULL REFERENCES branches (id),
            PRIMARY KEY (user_id, branch_id)
        );

        -- scope is GLOBAL / COMPANY / BRANCH / MACHINE; scope_id points at a different table per scope.
        CREATE TABLE settings (
            scope           TEXT    NOT NULL,
            scope_id        INTEGER NOT NULL,
            key             TEXT    NOT NULL,
            value           TEXT,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT    NOT NULL,
            PRIMARY KEY (scope, scope_id, key)
        );

        CREATE TABLE number_series (
            branch_id INTEGER NOT NULL REFERENCES branches (id),
            fy_id     INTEGER NOT NULL REFERENCES financial_years (id),
            doc_type  TEXT    NOT NULL,
            prefix    TEXT    NOT NULL,
            next_no   INTEGER NOT NULL DEFAULT 1,
            pad       INTEGER NOT NULL DEFAULT 5,
            PRIMARY KEY (branch_id, fy_id, doc_type)
        );

        CREATE TABLE audit_log (
            id         INTEGER PRIMARY KEY,
            at_utc     TEXT    NOT NULL,
            user_id    INTEGER REFERENCES users (id),
            table_name TEXT    NOT NULL,
            record_id  INTEGER,
            action     TEXT    NOT NULL,
            old_json   TEXT,
            new_json   TEXT,
            reason     TEXT
        );

        CREATE TABLE activity_log (
            id      INTEGER PRIMARY KEY,
            at_utc  TEXT    NOT NULL,
            user_id INTEGER REFERENCES users (id),
            machine TEXT    NOT NULL,
            event   TEXT    NOT NULL,
            details TEXT
        );

        -- ---- Masters (MasterCatalog) ------------------------------------------------------
        -- UNIQUE(scope, column COLLATE NOCASE) backs every field marked Unique in the catalog.

        CREATE TABLE parties (
            id                   INTEGER PRIMARY KEY,
            company_id           INTEGER NOT NULL REFERENCES companies (id),
            code                 TEXT    NOT NULL,
            name                 TEXT    NOT NULL,
            phone                TEXT,
            village              TEXT,
            district             TEXT,
            address              TEXT,
            state_code           TEXT,
            gstin                TEXT,
            pan                  TEXT,
            email                TEXT,
            credit_days          INTEGER,
            aadhaar_last4        TEXT,
            broker_commission_bp INTEGER,
            bank_account_holder  TEXT,
            bank_account_no      TEXT,
            bank_ifsc            TEXT,
            bank_name            TEXT,
            bank_branch          TEXT,
            is_active            INTEGER NOT NULL DEFAULT 1,
            created_by           INTEGER REFERENCES users (id),
            created_at_utc       TEXT    NOT NULL,
            modified_by          INTEGER REFERENCES users (id),
            modified_at_utc      TEXT,
            row_version          INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, code COLLATE NOCASE)
        );

        -- role is SUPPLIER / FARMER / BROKER / CUSTOMER / TRANSPORTER / OTHER.
        CREATE TABLE party_roles (
            party_id INTEGER NOT NULL REFERENCES parties (id),
            role     TEXT    NOT NULL,
            PRIMARY KEY (party_id, role)
        );

        CREATE TABLE drivers (
            id               INTEGER PRIMARY KEY,
            company_id       INTEGER NOT NULL REFERENCES companies (id),
            name             TEXT    NOT NULL,
            phone            TEXT,
            licence_no       TEXT,
            licence_valid_to TEXT,
            is_active        INTEGER NOT NULL DEFAULT 1,
            created_by       INTEGER REFERENCES users (id),
            created_at_utc   TEXT    NOT NULL,
            modified_by      INTEGER REFERENCES users (id),
            modified_at_utc  TEXT,
            row_version      INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE vehicles (
            id                   INTEGER PRIMARY KEY,
            company_id           INTEGER NOT NULL REFERENCES companies (id),
            number               TEXT    NOT NULL,
            vehicle_type         TEXT    NOT NULL,
            owner_party_id       INTEGER REFERENCES parties (id),
            transporter_party_id INTEGER REFERENCES parties (id),
            driver_id            INTEGER REFERENCES drivers (id),
            capacity_g           INTEGER,
            fixed_tare_g         INTEGER,
            fixed_tare_at_utc    TEXT,
            is_active            INTEGER NOT NULL DEFAULT 1,
            created_by           INTEGER REFERENCES users (id),
            created_at_utc       TEXT    NOT NULL,
            modified_by          INTEGER REFERENCES users (id),
            modified_at_utc      TEXT,
            row_version          INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, number COLLATE NOCASE)
        );

        CREATE TABLE agencies (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            agency_type     TEXT    NOT NULL,
            contact_person  TEXT,
            phone           TEXT,
            address         TEXT,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, code COLLATE NOCASE)
        );

        CREATE TABLE uoms (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            grams_per_unit  INTEGER,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, code COLLATE NOCASE)
        );

        CREATE TABLE taxes (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            name            TEXT    NOT NULL,
            gst_rate_bp     INTEGER NOT NULL,
            cess_rate_bp    INTEGER,
            effective_from  TEXT,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, name COLLATE NOCASE)
        );

        CREATE TABLE items (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            category        TEXT    NOT NULL,
            base_uom_id     INTEGER NOT NULL REFERENCES uoms (id),
            hsn_code        TEXT,
            tax_id          INTEGER REFERENCES taxes (id),
            track_batches   INTEGER NOT NULL DEFAULT 0,
            min_stock_g     INTEGER,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, code COLLATE NOCASE)
        );

        -- A variety code may repeat (the catalog marks it not unique).
        CREATE TABLE varieties (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            kind            TEXT    NOT NULL,
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE grades (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            applies_to      TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE bag_types (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            name            TEXT    NOT NULL,
            tare_g          INTEGER NOT NULL,
            ownership       TEXT    NOT NULL,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, name COLLATE NOCASE)
        );

        CREATE TABLE packing_sizes (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            name            TEXT    NOT NULL,
            net_g           INTEGER NOT NULL,
            bag_type_id     INTEGER REFERENCES bag_types (id),
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (company_id, name COLLATE NOCASE)
        );

        CREATE TABLE godowns (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            location        TEXT,
            capacity_g      INTEGER,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (branch_id, code COLLATE NOCASE)
        );

        CREATE TABLE machines (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            code            TEXT    NOT NULL,
            name            TEXT    NOT NULL,
            machine_type    TEXT    NOT NULL,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (branch_id, code COLLATE NOCASE)
        );

        CREATE TABLE shifts (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            name            TEXT    NOT NULL,
            start_time      TEXT    NOT NULL,
            end_time        TEXT    NOT NULL,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (branch_id, name COLLATE NOCASE)
        );

        -- ---- Accounts ---------------------------------------------------------------------

        CREATE TABLE accounts (
            id              INTEGER PRIMARY KEY,
            company_id      INTEGER NOT NULL REFERENCES companies (id),
            name            TEXT    NOT NULL,
            kind            TEXT    NOT NULL,
            party_id        INTEGER REFERENCES parties (id),
            system_key      TEXT,
            opening_p       INTEGER NOT NULL DEFAULT 0,
            is_active       INTEGER NOT NULL DEFAULT 1,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );
        -- One account per party, and one system account per key in a company.
        CREATE UNIQUE INDEX ux_accounts_party ON accounts (party_id) WHERE party_id IS NOT NULL;
        CREATE UNIQUE INDEX ux_accounts_system_key ON accounts (company_id, system_key) WHERE system_key IS NOT NULL;

        CREATE TABLE vouchers (
            id               INTEGER PRIMARY KEY,
            branch_id        INTEGER NOT NULL REFERENCES branches (id),
            fy_id            INTEGER NOT NULL REFERENCES financial_years (id),
            voucher_no       TEXT    NOT NULL,
            voucher_date     TEXT    NOT NULL,
            voucher_type     TEXT    NOT NULL,
            status           TEXT    NOT NULL DEFAULT 'POSTED',
            cash_account_id  INTEGER REFERENCES accounts (id),
            party_account_id INTEGER REFERENCES accounts (id),
            amount_p         INTEGER NOT NULL,
            mode             TEXT,
            reference        TEXT,
            narration        TEXT,
            source_doc_type  TEXT,
            source_doc_id    INTEGER,
            cancel_reason    TEXT,
            created_by       INTEGER REFERENCES users (id),
            created_at_utc   TEXT    NOT NULL,
            modified_by      INTEGER REFERENCES users (id),
            modified_at_utc  TEXT,
            row_version      INTEGER NOT NULL DEFAULT 0
        );
        -- A source document (purchase bill, sales invoice) has at most one voucher.
        CREATE UNIQUE INDEX ux_vouchers_source ON vouchers (source_doc_type, source_doc_id) WHERE source_doc_type IS NOT NULL;
        CREATE INDEX ix_vouchers_branch_date ON vouchers (branch_id, voucher_date);

        CREATE TABLE voucher_lines (
            id         INTEGER PRIMARY KEY,
            voucher_id INTEGER NOT NULL REFERENCES vouchers (id),
            account_id INTEGER NOT NULL REFERENCES accounts (id),
            debit_p    INTEGER NOT NULL DEFAULT 0,
            credit_p   INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX ix_voucher_lines_voucher ON voucher_lines (voucher_id);
        CREATE INDEX ix_voucher_lines_account ON voucher_lines (account_id);

        -- ---- Gate, weighbridge and devices ------------------------------------------------

        CREATE TABLE weighbridges (
            id                 INTEGER PRIMARY KEY,
            branch_id          INTEGER NOT NULL REFERENCES branches (id),
            code               TEXT    NOT NULL,
            name               TEXT    NOT NULL,
            com_port           TEXT,
            baud_rate          INTEGER NOT NULL,
            data_bits          INTEGER NOT NULL,
            parity             TEXT    NOT NULL,
            stop_bits          TEXT    NOT NULL,
            protocol           TEXT    NOT NULL,
            stable_readings    INTEGER NOT NULL,
            stable_tolerance_g INTEGER NOT NULL,
            min_weight_g       INTEGER NOT NULL,
            capacity_g         INTEGER,
            simulate           INTEGER NOT NULL DEFAULT 0,
            is_active          INTEGER NOT NULL DEFAULT 1,
            created_by         INTEGER REFERENCES users (id),
            created_at_utc     TEXT    NOT NULL,
            modified_by        INTEGER REFERENCES users (id),
            modified_at_utc    TEXT,
            row_version        INTEGER NOT NULL DEFAULT 0,
            UNIQUE (branch_id, code COLLATE NOCASE)
        );

        CREATE TABLE cameras (
            id                 INTEGER PRIMARY KEY,
            branch_id          INTEGER NOT NULL REFERENCES branches (id),
            weighbridge_id     INTEGER NOT NULL REFERENCES weighbridges (id),
            camera_no          INTEGER NOT NULL,
            name               TEXT    NOT NULL,
            brand              TEXT    NOT NULL,
            host               TEXT,
            rtsp_port          INTEGER NOT NULL,
            http_port          INTEGER NOT NULL,
            channel            INTEGER NOT NULL,
            use_sub_stream     INTEGER NOT NULL DEFAULT 0,
            username           TEXT,
            password_protected TEXT,
            rtsp_url           TEXT,
            snapshot_url       TEXT,
            is_active          INTEGER NOT NULL DEFAULT 1,
            created_by         INTEGER REFERENCES users (id),
            created_at_utc     TEXT    NOT NULL,
            modified_by        INTEGER REFERENCES users (id),
            modified_at_utc    TEXT,
            row_version        INTEGER NOT NULL DEFAULT 0,
            UNIQUE (weighbridge_id, camera_no)
        );

        CREATE TABLE print_profiles (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            machine_name    TEXT    NOT NULL,
            doc_type        TEXT    NOT NULL,
            printer_name    TEXT,
            output          TEXT    NOT NULL,
            paper           TEXT    NOT NULL,
            landscape       INTEGER NOT NULL DEFAULT 0,
            copies          INTEGER NOT NULL DEFAULT 1,
            show_dialog     INTEGER NOT NULL DEFAULT 0,
            auto_print      INTEGER NOT NULL DEFAULT 0,
            include_photos  INTEGER NOT NULL DEFAULT 0,
            chars_per_line  INTEGER NOT NULL,
            cut_or_feed     INTEGER NOT NULL DEFAULT 0,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (branch_id, machine_name COLLATE NOCASE, doc_type)
        );

        -- status is OPEN / CLOSED / CANCELLED.
        CREATE TABLE gate_entries (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            gate_in_no      TEXT    NOT NULL,
            business_date   TEXT    NOT NULL,
            in_at_utc       TEXT    NOT NULL,
            vehicle_number  TEXT    NOT NULL,
            vehicle_id      INTEGER REFERENCES vehicles (id),
            purpose         TEXT    NOT NULL,
            party_id        INTEGER REFERENCES parties (id),
            agency_id       INTEGER REFERENCES agencies (id),
            item_id         INTEGER REFERENCES items (id),
            variety_id      INTEGER REFERENCES varieties (id),
            bags            INTEGER,
            driver_name     TEXT,
            driver_phone    TEXT,
            reference_no    TEXT,
            remarks         TEXT,
            status          TEXT    NOT NULL DEFAULT 'OPEN',
            gate_out_no     TEXT,
            out_at_utc      TEXT,
            out_remarks     TEXT,
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );
        -- A vehicle cannot be inside twice at once.
        CREATE UNIQUE INDEX ux_gate_entries_open_vehicle ON gate_entries (branch_id, vehicle_number) WHERE status = 'OPEN';
        CREATE INDEX ix_gate_entries_branch_date ON gate_entries (branch_id, business_date);

        -- status is FIRST_DONE / COMPLETED / CANCELLED; the first capture fills one side only.
        CREATE TABLE weighments (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            slip_no         TEXT    NOT NULL,
            gate_entry_id   INTEGER NOT NULL REFERENCES gate_entries (id),
            weighbridge_id  INTEGER NOT NULL REFERENCES weighbridges (id),
            business_date   TEXT    NOT NULL,
            first_side      TEXT    NOT NULL,
            gross_g         INTEGER,
            gross_at_utc    TEXT,
            gross_mode      TEXT,
            tare_g          INTEGER,
            tare_at_utc     TEXT,
            tare_mode       TEXT,
            net_g           INTEGER,
            status          TEXT    NOT NULL DEFAULT 'FIRST_DONE',
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );
        -- At most one weighment per gate entry that is not cancelled.
        CREATE UNIQUE INDEX ux_weighments_gate_entry ON weighments (gate_entry_id) WHERE status <> 'CANCELLED';

        CREATE TABLE weighment_readings (
            id              INTEGER PRIMARY KEY,
            weighment_id    INTEGER NOT NULL REFERENCES weighments (id),
            side            TEXT    NOT NULL,
            mode            TEXT    NOT NULL,
            weight_g        INTEGER NOT NULL,
            stable          INTEGER NOT NULL DEFAULT 1,
            raw_text        TEXT,
            reason          TEXT,
            user_id         INTEGER NOT NULL REFERENCES users (id),
            captured_at_utc TEXT    NOT NULL
        );

        CREATE TABLE weighment_images (
            id              INTEGER PRIMARY KEY,
            weighment_id    INTEGER NOT NULL REFERENCES weighments (id),
            side            TEXT    NOT NULL,
            camera_no       INTEGER NOT NULL,
            file_path       TEXT    NOT NULL,
            captured_at_utc TEXT    NOT NULL
        );
        CREATE INDEX ix_weighment_images_weighment ON weighment_images (weighment_id);

        -- ---- Stock, purchase and milling --------------------------------------------------

        -- A lot. origin_doc_type is PURCHASE / CMR_RECEIPT / OPENING / MILLING.
        CREATE TABLE stock_batches (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            batch_no        TEXT    NOT NULL,
            item_id         INTEGER NOT NULL REFERENCES items (id),
            variety_id      INTEGER REFERENCES varieties (id),
            origin_doc_type TEXT    NOT NULL,
            origin_doc_id   INTEGER NOT NULL,
            created_at_utc  TEXT    NOT NULL
        );

        -- Each movement fills only its in side or its out side; the other stays 0.
        CREATE TABLE stock_movements (
            id             INTEGER PRIMARY KEY,
            branch_id      INTEGER NOT NULL REFERENCES branches (id),
            fy_id          INTEGER NOT NULL REFERENCES financial_years (id),
            move_date      TEXT    NOT NULL,
            godown_id      INTEGER NOT NULL REFERENCES godowns (id),
            item_id        INTEGER NOT NULL REFERENCES items (id),
            variety_id     INTEGER REFERENCES varieties (id),
            batch_id       INTEGER REFERENCES stock_batches (id),
            qty_in_g       INTEGER NOT NULL DEFAULT 0,
            qty_out_g      INTEGER NOT NULL DEFAULT 0,
            bags_in        INTEGER NOT NULL DEFAULT 0,
            bags_out       INTEGER NOT NULL DEFAULT 0,
            value_p        INTEGER NOT NULL DEFAULT 0,
            doc_type       TEXT    NOT NULL,
            doc_id         INTEGER NOT NULL,
            doc_no         TEXT    NOT NULL,
            remarks        TEXT,
            created_by     INTEGER REFERENCES users (id),
            created_at_utc TEXT    NOT NULL
        );
        CREATE INDEX ix_stock_movements_stock ON stock_movements (branch_id, item_id, godown_id, batch_id);
        CREATE INDEX ix_stock_movements_batch ON stock_movements (batch_id);
        CREATE INDEX ix_stock_movements_doc ON stock_movements (doc_type, doc_id);

        -- batch_id is inserted NULL and filled in once the lot exists.
        CREATE TABLE purchase_bills (
            id                   INTEGER PRIMARY KEY,
            branch_id            INTEGER NOT NULL REFERENCES branches (id),
            fy_id                INTEGER NOT NULL REFERENCES financial_years (id),
            bill_no              TEXT    NOT NULL,
            bill_date            TEXT    NOT NULL,
            status               TEXT    NOT NULL DEFAULT 'POSTED',
            supplier_id          INTEGER NOT NULL REFERENCES parties (id),
            broker_id            INTEGER REFERENCES parties (id),
            gate_entry_id        INTEGER REFERENCES gate_entries (id),
            weighment_id         INTEGER REFERENCES weighments (id),
            vehicle_number       TEXT,
            godown_id            INTEGER NOT NULL REFERENCES godowns (id),
            item_id              INTEGER NOT NULL REFERENCES items (id),
            variety_id           INTEGER REFERENCES varieties (id),
            batch_id             INTEGER REFERENCES stock_batches (id),
            bags                 INTEGER NOT NULL,
            gross_g              INTEGER NOT NULL,
            bag_tare_g           INTEGER NOT NULL,
            bag_deduction_g      INTEGER NOT NULL,
            moisture_bp          INTEGER,
            std_moisture_bp      INTEGER NOT NULL,
            moisture_factor_g    INTEGER NOT NULL,
            moisture_deduction_g INTEGER NOT NULL,
            tharugu_basis        TEXT    NOT NULL,
            tharugu_g            INTEGER NOT NULL,
            tharugu_deduction_g  INTEGER NOT NULL,
            other_deduction_g    INTEGER NOT NULL,
            net_g                INTEGER NOT NULL,
            rate_p               INTEGER NOT NULL,
            amount_p             INTEGER NOT NULL,
            hamali_per_bag_p     INTEGER NOT NULL,
            hamali_p             INTEGER NOT NULL,
            other_charges_p      INTEGER NOT NULL,
            other_charges_note   TEXT,
            round_off_p          INTEGER NOT NULL,
            payable_p            INTEGER NOT NULL,
            remarks              TEXT,
            cancel_reason        TEXT,
            created_by           INTEGER REFERENCES users (id),
            created_at_utc       TEXT    NOT NULL,
            modified_by          INTEGER REFERENCES users (id),
            modified_at_utc      TEXT,
            row_version          INTEGER NOT NULL DEFAULT 0
        );
        -- A weighment is billed by at most one POSTED bill.
        CREATE UNIQUE INDEX ux_purchase_bills_weighment ON purchase_bills (weighment_id) WHERE status = 'POSTED';
        CREATE INDEX ix_purchase_bills_branch_date ON purchase_bills (branch_id, bill_date);

        CREATE TABLE opening_stock (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            entry_no        TEXT    NOT NULL,
            entry_date      TEXT    NOT NULL,
            status          TEXT    NOT NULL DEFAULT 'POSTED',
            godown_id       INTEGER NOT NULL REFERENCES godowns (id),
            item_id         INTEGER NOT NULL REFERENCES items (id),
            variety_id      INTEGER REFERENCES varieties (id),
            batch_id        INTEGER REFERENCES stock_batches (id),
            bags            INTEGER NOT NULL,
            qty_g           INTEGER NOT NULL,
            rate_p          INTEGER NOT NULL,
            remarks         TEXT,
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );

        -- process is RAW / STEAM.
        CREATE TABLE milling_batches (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            batch_no        TEXT    NOT NULL,
            batch_date      TEXT    NOT NULL,
            process         TEXT    NOT NULL,
            machine_id      INTEGER REFERENCES machines (id),
            input_g         INTEGER NOT NULL,
            output_g        INTEGER NOT NULL,
            status          TEXT    NOT NULL DEFAULT 'POSTED',
            remarks         TEXT,
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE milling_inputs (
            id               INTEGER PRIMARY KEY,
            milling_batch_id INTEGER NOT NULL REFERENCES milling_batches (id),
            batch_id         INTEGER NOT NULL,
            godown_id        INTEGER NOT NULL REFERENCES godowns (id),
            item_id          INTEGER NOT NULL REFERENCES items (id),
            variety_id       INTEGER REFERENCES varieties (id),
            qty_g            INTEGER NOT NULL,
            bags             INTEGER NOT NULL,
            UNIQUE (milling_batch_id, batch_id, godown_id)
        );

        -- output_batch_id is the fresh lot the output went into.
        CREATE TABLE milling_outputs (
            id               INTEGER PRIMARY KEY,
            milling_batch_id INTEGER NOT NULL REFERENCES milling_batches (id),
            item_id          INTEGER NOT NULL REFERENCES items (id),
            variety_id       INTEGER REFERENCES varieties (id),
            godown_id        INTEGER NOT NULL REFERENCES godowns (id),
            qty_g            INTEGER NOT NULL,
            bags             INTEGER NOT NULL,
            output_batch_id  INTEGER REFERENCES stock_batches (id)
        );

        CREATE TABLE batch_lineage (
            child_batch_id  INTEGER NOT NULL REFERENCES stock_batches (id),
            parent_batch_id INTEGER NOT NULL,
            parent_qty_g    INTEGER NOT NULL,
            PRIMARY KEY (child_batch_id, parent_batch_id)
        );

        -- ---- Sales ------------------------------------------------------------------------

        CREATE TABLE sales_invoices (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            invoice_no      TEXT    NOT NULL,
            invoice_date    TEXT    NOT NULL,
            status          TEXT    NOT NULL DEFAULT 'POSTED',
            customer_id     INTEGER NOT NULL REFERENCES parties (id),
            customer_gstin  TEXT,
            place_of_supply TEXT,
            inter_state     INTEGER NOT NULL DEFAULT 0,
            gate_entry_id   INTEGER REFERENCES gate_entries (id),
            weighment_id    INTEGER REFERENCES weighments (id),
            vehicle_number  TEXT,
            taxable_p       INTEGER NOT NULL,
            cgst_p          INTEGER NOT NULL,
            sgst_p          INTEGER NOT NULL,
            igst_p          INTEGER NOT NULL,
            round_off_p     INTEGER NOT NULL,
            total_p         INTEGER NOT NULL,
            remarks         TEXT,
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );
        -- A dispatch weighment is invoiced by at most one POSTED invoice.
        CREATE UNIQUE INDEX ux_sales_invoices_weighment ON sales_invoices (weighment_id) WHERE status = 'POSTED';
        CREATE INDEX ix_sales_invoices_branch_date ON sales_invoices (branch_id, invoice_date);

        CREATE TABLE sales_invoice_lines (
            id          INTEGER PRIMARY KEY,
            invoice_id  INTEGER NOT NULL REFERENCES sales_invoices (id),
            line_no     INTEGER NOT NULL,
            item_id     INTEGER NOT NULL REFERENCES items (id),
            variety_id  INTEGER REFERENCES varieties (id),
            godown_id   INTEGER NOT NULL REFERENCES godowns (id),
            hsn_code    TEXT,
            bags        INTEGER NOT NULL,
            qty_g       INTEGER NOT NULL,
            rate_p      INTEGER NOT NULL,
            taxable_p   INTEGER NOT NULL,
            gst_rate_bp INTEGER NOT NULL,
            cgst_p      INTEGER NOT NULL,
            sgst_p      INTEGER NOT NULL,
            igst_p      INTEGER NOT NULL,
            UNIQUE (invoice_id, line_no)
        );

        -- Kept when the invoice is cancelled, so batch_id has no foreign key (see the remarks).
        CREATE TABLE sales_line_lots (
            line_id  INTEGER NOT NULL REFERENCES sales_invoice_lines (id),
            batch_id INTEGER NOT NULL,
            qty_g    INTEGER NOT NULL,
            PRIMARY KEY (line_id, batch_id)
        );

        -- ---- CMR (government custom milling) ----------------------------------------------

        -- rice_type is RAW / BOILED; status is OPEN / CLOSED.
        CREATE TABLE cmr_seasons (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            agency_id       INTEGER NOT NULL REFERENCES agencies (id),
            name            TEXT    NOT NULL,
            rice_type       TEXT    NOT NULL,
            outturn_bp      INTEGER NOT NULL,
            allotted_g      INTEGER,
            due_date        TEXT,
            status          TEXT    NOT NULL DEFAULT 'OPEN',
            remarks         TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0,
            UNIQUE (branch_id, agency_id, name COLLATE NOCASE)
        );

        CREATE TABLE cmr_receipts (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            receipt_no      TEXT    NOT NULL,
            receipt_date    TEXT    NOT NULL,
            season_id       INTEGER NOT NULL REFERENCES cmr_seasons (id),
            gate_entry_id   INTEGER REFERENCES gate_entries (id),
            weighment_id    INTEGER REFERENCES weighments (id),
            vehicle_number  TEXT,
            truck_sheet_no  TEXT,
            centre          TEXT,
            godown_id       INTEGER NOT NULL REFERENCES godowns (id),
            item_id         INTEGER NOT NULL REFERENCES items (id),
            variety_id      INTEGER REFERENCES varieties (id),
            bags            INTEGER NOT NULL,
            qty_g           INTEGER NOT NULL,
            batch_id        INTEGER REFERENCES stock_batches (id),
            status          TEXT    NOT NULL DEFAULT 'POSTED',
            remarks         TEXT,
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );
        -- A CMR weighment is received by at most one POSTED receipt.
        CREATE UNIQUE INDEX ux_cmr_receipts_weighment ON cmr_receipts (weighment_id) WHERE status = 'POSTED';
        CREATE INDEX ix_cmr_receipts_season ON cmr_receipts (season_id);

        CREATE TABLE cmr_deliveries (
            id              INTEGER PRIMARY KEY,
            branch_id       INTEGER NOT NULL REFERENCES branches (id),
            fy_id           INTEGER NOT NULL REFERENCES financial_years (id),
            delivery_no     TEXT    NOT NULL,
            delivery_date   TEXT    NOT NULL,
            season_id       INTEGER NOT NULL REFERENCES cmr_seasons (id),
            ack_no          TEXT,
            depot           TEXT,
            vehicle_number  TEXT,
            godown_id       INTEGER NOT NULL REFERENCES godowns (id),
            item_id         INTEGER NOT NULL REFERENCES items (id),
            variety_id      INTEGER REFERENCES varieties (id),
            bags            INTEGER NOT NULL,
            qty_g           INTEGER NOT NULL,
            status          TEXT    NOT NULL DEFAULT 'POSTED',
            remarks         TEXT,
            cancel_reason   TEXT,
            created_by      INTEGER REFERENCES users (id),
            created_at_utc  TEXT    NOT NULL,
            modified_by     INTEGER REFERENCES users (id),
            modified_at_utc TEXT,
            row_version     INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX ix_cmr_deliveries_season ON cmr_deliveries (season_id);

        -- Kept when the delivery is cancelled, so batch_id has no foreign key (see the remarks).
        CREATE TABLE cmr_delivery_lots (
            delivery_id INTEGER NOT NULL REFERENCES cmr_deliveries (id),
            batch_id    INTEGER NOT NULL,
            qty_g       INTEGER NOT NULL,
            PRIMARY KEY (delivery_id, batch_id)
        );

        -- ---- Seed rows --------------------------------------------------------------------

        -- Built-in roles. The code refers to 1 (Administrator) and 3 (service engineer) by id, and
        -- new users start with role 2.
        INSERT INTO roles (id, name, description, is_system) VALUES
            (1, 'Administrator', 'Full access to every screen and setting', 1),
            (2, 'Operator', 'Gate entry, weighment capture and read-only views', 1),
            (3, 'Service engineer', 'Service login for hardware setup', 1);

        -- Every permission code the services and screens check. Service-only codes never appear in
        -- the role editor, so only the Administrator and the service engineer hold them.
        INSERT INTO permissions (code, module, description, service_only) VALUES
            ('ACCOUNTS.VIEW', 'ACCOUNTS', 'View accounts, ledgers and vouchers', 0),
            ('ACCOUNTS.ENTRY', 'ACCOUNTS', 'Enter cash and bank payments and receipts', 0),
            ('ACCOUNTS.CANCEL', 'ACCOUNTS', 'Cancel cash and bank vouchers', 0),
            ('ACCOUNTS.SETUP', 'ACCOUNTS', 'Create accounts and set opening balances', 0),
            ('BACKUP.RUN', 'BACKUP', 'Back up the database', 0),
            ('CAMERA.SETUP', 'CAMERA', 'Set up weighbridge cameras', 1),
            ('CMR.VIEW', 'CMR', 'View CMR seasons, receipts and deliveries', 0),
            ('CMR.ENTRY', 'CMR', 'Enter CMR receipts and deliveries', 0),
            ('CMR.CANCEL', 'CMR', 'Cancel CMR receipts and deliveries', 0),
            ('CMR.SETUP', 'CMR', 'Create and edit CMR seasons', 0),
            ('COMPANY.EDIT', 'COMPANY', 'Edit company details, units and financial years', 0),
            ('GATE.ENTRY', 'GATE', 'Record vehicles in and out at the gate', 0),
            ('MASTERS.VIEW', 'MASTERS', 'View master data', 0),
            ('MASTERS.EDIT', 'MASTERS', 'Create and edit master data', 0),
            ('MILLING.VIEW', 'MILLING', 'View milling batches', 0),
            ('MILLING.CREATE', 'MILLING', 'Create and edit milling batches', 0),
            ('MILLING.CANCEL', 'MILLING', 'Cancel milling batches', 0),
            ('PRINTER.SETUP', 'PRINTER', 'Set up printers and slip printing', 0),
            ('PURCHASE.VIEW', 'PURCHASE', 'View purchase bills', 0),
            ('PURCHASE.CREATE', 'PURCHASE', 'Create and edit purchase bills', 0),
            ('PURCHASE.CANCEL', 'PURCHASE', 'Cancel purchase bills', 0),
            ('PURCHASE.SETUP', 'PURCHASE', 'Change the purchase defaults', 0),
            ('ROLES.MANAGE', 'ROLES', 'Create roles and set their permissions', 0),
            ('SALES.VIEW', 'SALES', 'View sales invoices', 0),
            ('SALES.CREATE', 'SALES', 'Create and edit sales invoices', 0),
            ('SALES.CANCEL', 'SALES', 'Cancel sales invoices', 0),
            ('SERVER.SETUP', 'SERVER', 'Set up the server and client PCs', 0),
            ('STOCK.VIEW', 'STOCK', 'View stock balances and the stock ledger', 0),
            ('STOCK.OPENING', 'STOCK', 'Enter and cancel opening stock', 0),
            ('USERS.MANAGE', 'USERS', 'Create users and reset passwords', 0),
            ('WEIGHBRIDGE.SETUP', 'WEIGHBRIDGE', 'Set up weighbridges and indicators', 1),
            ('WEIGHMENT.CAPTURE', 'WEIGHMENT', 'Capture weights at the weighbridge', 0),
            ('WEIGHMENT.MANUAL', 'WEIGHMENT', 'Enter a weight by hand', 0),
            ('WEIGHMENT.CORRECT', 'WEIGHMENT', 'Correct a captured weight', 0),
            ('WEIGHMENT.CANCEL', 'WEIGHMENT', 'Cancel weighments and gate entries', 0);

        -- The Administrator and the service engineer hold every permission; the Operator a
        -- working subset that the Administrator can change.
        INSERT INTO role_permissions (role_id, permission_code) SELECT 1, code FROM permissions;
        INSERT INTO role_permissions (role_id, permission_code) SELECT 3, code FROM permissions;
        INSERT INTO role_permissions (role_id, permission_code) VALUES
            (2, 'GATE.ENTRY'),
            (2, 'WEIGHMENT.CAPTURE'),
            (2, 'MASTERS.VIEW'),
            (2, 'PURCHASE.VIEW'),
            (2, 'SALES.VIEW'),
            (2, 'STOCK.VIEW'),
            (2, 'MILLING.VIEW'),
            (2, 'CMR.VIEW');
        """;
}
