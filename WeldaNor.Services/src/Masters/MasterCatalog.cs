/*
 * Describes each master table as data: the table-name constants, the shared choice lists, and the
 * ordered list All of MasterDefinition entries that set each master's fields, scope, display, sort
 * and save hooks. Lookup fields point at other masters by the same name constants, so each table
 * name ties together a definition's key, its lookups and any call to Get. The private Code and
 * Name factories give the repeated code and name fields the same defaults, and callers adjust them
 * through parameters or a `with` expression. Vehicles alone has an OnSaving hook; it rewrites the
 * row before it is stored. Get scans All in list order for the first definition whose key matches.
 */
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Masters;

/// <summary>
/// The catalog of master tables. Adding a new master is adding one
/// <see cref="MasterDefinition"/> here.
///
/// Each master is either company-scoped or branch-scoped.
/// </summary>
public static class MasterCatalog
{
    // ---- table names ------------------------------------------------------
    public const string Parties = "parties";
    /// <summary>
    /// Each constant is passed as both the first and the fourth constructor argument of its
    /// definition in All, and the lookup fields use it as their LookupMaster, so changing a value
    /// changes what Get and every lookup on that master match.
    /// </summary>
    public const string Vehicles = "vehicles";
    /// <summary>
    /// The regular-driver lookup on Vehicles names Drivers through this constant, even though the
    /// Drivers definition comes after Vehicles in All.
    /// </summary>
    public const string Drivers = "drivers";
    public const string Agencies = "agencies";
    public const string Items = "items";
    public const string Varieties = "varieties";
    public const string Grades = "grades";
    /// <summary>
    /// The Bag type lookup on PackingSizes refers to this master.
    /// </summary>
    public const string BagTypes = "bag_types";
    public const string PackingSizes = "packing_sizes";
    /// <summary>
    /// Items name this master in their required Unit lookup, and MasterDefaultsService fills the
    /// table with KG, QTL, MT, BAG and NOS before it seeds any items.
    /// </summary>
    public const string Uoms = "uoms";
    public const string Taxes = "taxes";
    /// <summary>
    /// Godowns, Machines and Shifts are the only masters built with MasterScope.Branch; every other
    /// definition in All uses MasterScope.Company.
    /// </summary>
    public const string Godowns = "godowns";
    public const string Machines = "machines";
    public const string Shifts = "shifts";

    /// <summary>Party "roles" kept as data.</summary>
    public static readonly IReadOnlyList<ChoiceOption> PartyRoles =
    [
        new ChoiceOption("SUPPLIER", "Supplier"),
        new ChoiceOption("FARMER", "Farmer"),
        new ChoiceOption("BROKER", "Broker / Commission agent"),
        new ChoiceOption("CUSTOMER", "Customer / Buyer"),
        new ChoiceOption("TRANSPORTER", "Transporter"),
        new ChoiceOption("OTHER", "Other"),
    ];

    /// <summary>
    /// The Items category field uses these codes. MasterDefaultsService writes the same strings
    /// (PADDY, RAW_RICE, GUNNY and the others) straight into items.category, so if a code is
    /// renamed here, those seeded rows keep a value that no option lists.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> ItemCategories =
    [
        new ChoiceOption("PADDY", "Paddy"),
        new ChoiceOption("RAW_RICE", "Raw rice"),
        new ChoiceOption("STEAM_RICE", "Steam / parboiled rice"),
        new ChoiceOption("BROKEN_RICE", "Broken rice"),
        new ChoiceOption("RICE_BRAN", "Rice bran"),
        new ChoiceOption("RICE_HUSK", "Rice husk"),
        new ChoiceOption("PADDY_HUSK", "Paddy husk"),
        new ChoiceOption("FRK", "FRK (fortified rice kernel)"),
        new ChoiceOption("GUNNY", "Gunny bags"),
        new ChoiceOption("PACKING", "Packing material"),
        new ChoiceOption("CONSUMABLE", "Consumable"),
        new ChoiceOption("REJECT", "Reject / waste"),
        new ChoiceOption("OTHER", "Other"),
    ];

    /// <summary>
    /// Get returns the first entry with a matching key, so a second definition with the same key
    /// would never be found. The third argument groups masters, and entries in the same group sit
    /// next to each other.
    /// </summary>
    public static readonly IReadOnlyList<MasterDefinition> All =
    [
        // ---- Parties & transport ------------------------------------------------
        new(Parties, "Parties", "Parties & transport", Parties, MasterScope.Company, new[]
        {
            Code(required: false) with { Help = "Leave blank to auto-generate" },
            Name("Party name"),
            new MasterField("roles", "Party type", FieldKind.MultiChoice)
            {
                Required = true,
                Options = PartyRoles,
                Child = new ChildTable("party_roles", "party_id", "role"),
            },
            new MasterField("phone", "Mobile", FieldKind.Phone),
            new MasterField("village", "Village / town", FieldKind.Text),
            new MasterField("district", "District", FieldKind.Text) { ShowInList = false },
            new MasterField("address", "Address", FieldKind.MultiLineText) { ShowInList = false, MaxLength = 400 },
            new MasterField("state_code", "State code", FieldKind.Code) { ShowInList = false, MaxLength = 2, Help = "GST state code, e.g. 36 for Telangana" },
            new MasterField("gstin", "GSTIN", FieldKind.Gstin) { ShowInList = false },
            new MasterField("pan", "PAN", FieldKind.Pan) { ShowInList = false },
            new MasterField("email", "Email", FieldKind.Email) { ShowInList = false },
            new MasterField("credit_days", "Credit days", FieldKind.Integer) { ShowInList = false, Min = 0, Max = 365 },
            new MasterField("aadhaar_last4", "Aadhaar (last 4 digits)", FieldKind.Text) { ShowInList = false, MaxLength = 4, Validate = LastFourDigits, Help = "Only the last 4 digits are stored" },
            new MasterField("broker_commission_bp", "Broker commission %", FieldKind.Percent) { ShowInList = false, Min = 0, Max = 100 },
            new MasterField("bank_account_holder", "Bank account holder", FieldKind.Text) { ShowInList = false },
            new MasterField("bank_account_no", "Bank account no.", FieldKind.Text) { ShowInList = false, MaxLength = 20 },
            new MasterField("bank_ifsc", "IFSC", FieldKind.Ifsc) { ShowInList = false },
            new MasterField("bank_name", "Bank name", FieldKind.Text) { ShowInList = false },
            new MasterField("bank_branch", "Bank branch", FieldKind.Text) { ShowInList = false },
        })
        {
            // The code field on Parties is optional and its help says a blank code is generated.
            // This prefix belongs to that generation, in the same way that Items use "I", which
            // matches the I00001 to I00009 codes the starter items are seeded with.
            AutoCodePrefix = "P",
            SecondaryDisplayColumn = "village",
        },
        new(Vehicles, "Vehicles", "Parties & transport", Vehicles, MasterScope.Company,
            new[]
            {
                new MasterField("number", "Vehicle number", FieldKind.Code) { Required = true, Unique = true, MaxLength = 15, Help = "Spaces, hyphens and other symbols are removed: AP12AB1234" },
                new MasterField("vehicle_type", "Type", FieldKind.Choice)
                {
                    Required = true,
                    Options =
                    [
                        new ChoiceOption("LORRY", "Lorry"),
                        new ChoiceOption("TRACTOR", "Tractor"),
                        new ChoiceOption("MINI_TRUCK", "Mini truck"),
                        new ChoiceOption("TEMPO", "Tempo / auto"),
                        new ChoiceOption("OTHER", "Other"),
                    ],
                },
                new MasterField("owner_party_id", "Owner", FieldKind.Lookup) { LookupMaster = Parties },
                new MasterField("transporter_party_id", "Transporter", FieldKind.Lookup) { LookupMaster = Parties, ShowInList = false },
                new MasterField("driver_id", "Regular driver", FieldKind.Lookup) { LookupMaster = Drivers, ShowInList = false },
                new MasterField("capacity_g", "Capacity (kg)", FieldKind.Weight) { ShowInList = false, Min = 0 },
                new MasterField("fixed_tare_g", "Fixed tare (kg)", FieldKind.Weight) { Min = 0, Help = "Used for pre-tare weighment; captured from the weighbridge in the weighment screen" },
            })
        {
            // Vehicles have no name field, so the vehicle number is both the text shown for a row
            // and its sort order.
            DisplayColumn = "number",
            SortColumn = "number",
            OnSaving = ctx =>
            {
                // The number is kept in the gate's form (letters and digits only), so gate-in finds the vehicle.
                if (ctx.NewDb.GetValueOrDefault("number") is string number) ctx.NewDb["number"] = Weighing.GateWeighmentService.NormaliseVehicle(number);
                // Stamp the capture time of the empty weight whenever it changes.
                // A missing `OldDb`, or a missing column in it, means "no previous value".
                var oldValue = ctx.OldDb != null && ctx.OldDb.TryGetValue("fixed_tare_g", out var old) ? old : null;
                // TryGetValue leaves newValue null when NewDb has no fixed_tare_g entry, so an
                // absent column compares the same way as an explicit null.
                ctx.NewDb.TryGetValue("fixed_tare_g", out var newValue);
                // Both values are compared as strings, so the same number held as different boxed
                // types counts as unchanged. For example, an old value of 7500000 as a long and a
                // new value of "7500000" as a string both become "7500000". Convert.ToString turns
                // null into an empty string, so null against null also counts as unchanged. Null
                // against 0 compares "" with "0" and counts as a change.
                if (!Equals(Convert.ToString(oldValue), Convert.ToString(newValue)))
                {
                    // Clearing the tare also clears its capture time. Any other change, such as
                    // 7500000 becoming 7600000, stamps the save's ctx.UtcNow, formatted by
                    // DbFormat.Utc.
                    ctx.NewDb["fixed_tare_at_utc"] = newValue == null ? null : DbFormat.Utc(ctx.UtcNow);
                }
            },
        },
        new(Drivers, "Drivers", "Parties & transport", Drivers, MasterScope.Company, new[]
        {
            Name("Driver name"),
            new MasterField("phone", "Mobile", FieldKind.Phone),
            new MasterField("licence_no", "Licence no.", FieldKind.Code) { MaxLength = 20 },
            new MasterField("licence_valid_to", "Licence valid to", FieldKind.Date),
        }),
        new(Agencies, "Govt agencies (CMR)", "Parties & transport", Agencies, MasterScope.Company, new[]
        {
            Code(),
            Name("Agency name"),
            new MasterField("agency_type", "Agency type", FieldKind.Choice)
            {
                Required = true,
                Options =
                [
                    new ChoiceOption("FCI", "Food Corporation of India"),
                    new ChoiceOption("STATE_CIVIL_SUPPLIES", "State civil supplies corporation"),
                    new ChoiceOption("OTHER", "Other"),
                ],
            },
            new MasterField("contact_person", "Contact person", FieldKind.Text),
            new MasterField("phone", "Phone", FieldKind.Phone),
            new MasterField("address", "Address", FieldKind.MultiLineText) { ShowInList = false, MaxLength = 400 },
        }),

        // ---- Items --------------------------------------------------------------
        new(Items, "Items / products", "Products", Items, MasterScope.Company, new[]
        {
            Code(required: false) with { Help = "Leave blank to auto-generate" },
            Name("Item name"),
            new MasterField("category", "Category", FieldKind.Choice) { Required = true, Options = ItemCategories },
            new MasterField("base_uom_id", "Unit", FieldKind.Lookup) { Required = true, LookupMaster = Uoms },
            new MasterField("hsn_code", "HSN code", FieldKind.Code) { MaxLength = 8 },
            new MasterField("tax_id", "GST", FieldKind.Lookup) { LookupMaster = Taxes },
            new MasterField("track_batches", "Track batches / lots", FieldKind.Bool) { ShowInList = false },
            new MasterField("min_stock_g", "Minimum stock (kg)", FieldKind.Weight) { ShowInList = false, Min = 0 },
        })
        {
            // Item codes that are left blank are generated with this prefix, in the same way as
            // the "P" on Parties.
            AutoCodePrefix = "I",
        },
        new(Varieties, "Paddy / rice varieties", "Products", Varieties, MasterScope.Company, new[]
        {
            new MasterField("kind", "Kind", FieldKind.Choice)
            {
                // Kind is required here, and the Code field below is built with unique: false, so
                // a code on its own does not identify a single variety in this definition.
                Required = true,
                Options =
                [
                    new ChoiceOption("PADDY", "Paddy variety"),
                    new ChoiceOption("RICE", "Rice variety"),
                ],
            },
            Code(unique: false, required: true),
            Name("Variety name"),
        }),
        new(Grades, "Grades", "Products", Grades, MasterScope.Company, new[]
        {
            new MasterField("applies_to", "Applies to", FieldKind.Choice)
            {
                // The grade's Name keeps the default unique: false, so the same grade name can be
                // entered under several applies_to values.
                Required = true,
                Options =
                [
                    new ChoiceOption("PADDY", "Paddy"),
                    new ChoiceOption("RICE", "Rice"),
                    new ChoiceOption("BROKEN_RICE", "Broken rice"),
                    new ChoiceOption("RICE_BRAN", "Rice bran"),
                    new ChoiceOption("RICE_HUSK", "Rice husk"),
                    new ChoiceOption("PADDY_HUSK", "Paddy husk"),
                    new ChoiceOption("OTHER", "Other"),
                ],
            },
            Name("Grade"),
        }),
        new(BagTypes, "Bag types", "Products", BagTypes, MasterScope.Company, new[]
        {
            Name("Bag type", unique: true),
            new MasterField("tare_g", "Empty bag weight (kg)", FieldKind.Weight) { Required = true, Min = 0, Max = 5 },
            new MasterField("ownership", "Belongs to", FieldKind.Choice)
            {
                Required = true,
                Options =
                [
                    new ChoiceOption("OWN", "Mill (own bags)"),
                    new ChoiceOption("PARTY", "Party"),
                    new ChoiceOption("GOVT", "Government (CMR gunnies)"),
                ],
            },
        }),
        new(PackingSizes, "Packing sizes", "Products", PackingSizes, MasterScope.Company, new[]
        {
            Name("Packing name", unique: true),
            new MasterField("net_g", "Net weight per bag (kg)", FieldKind.Weight) { Required = true, Min = 0.001m },
            new MasterField("bag_type_id", "Bag type", FieldKind.Lookup) { LookupMaster = BagTypes },
        }),
        new(Uoms, "Units of measure", "Tax & units", Uoms, MasterScope.Company, new[]
        {
            Code(),
            Name("Unit name"),
            new MasterField("grams_per_unit", "Weight per unit (kg)", FieldKind.Weight) { Min = 0.001m, Help = "Blank for count units such as bags or numbers" },
        })
        {
            // Units are listed in order of their code rather than their name.
            SortColumn = "code",
        },
        new(Taxes, "GST rates", "Tax & units", Taxes, MasterScope.Company,
            new[]
            {
                Name("Name", unique: true),
                new MasterField("gst_rate_bp", "GST %", FieldKind.Percent) { Required = true, Min = 0, Max = 100 },
                new MasterField("cess_rate_bp", "Cess %", FieldKind.Percent) { Min = 0, Max = 100 },
                new MasterField("effective_from", "Effective from", FieldKind.Date),
            })
        {
            // The rate is sorted on its stored basis-point value. The seeded rows hold 0, 500,
            // 1200 and 1800 for Nil, 5%, 12% and 18%, so each Percent field stores a percentage
            // multiplied by 100.
            Help = "Confirm applicable GST rates with your CA",
            SortColumn = "gst_rate_bp",
        },
        new(Godowns, "Godowns", "Mill", Godowns, MasterScope.Branch, new[]
        {
            Code(),
            Name("Godown name"),
            new MasterField("location", "Location", FieldKind.Text),
            new MasterField("capacity_g", "Capacity (kg)", FieldKind.Weight) { Min = 0 },
        }),
        new(Machines, "Machines", "Mill", Machines, MasterScope.Branch, new[]
        {
            Code(),
            Name("Machine name"),
            new MasterField("machine_type", "Type", FieldKind.Choice)
            {
                Required = true,
                Options =
                [
                    new ChoiceOption("MILLING", "Milling"),
                    new ChoiceOption("PARBOILING", "Parboiling"),
                    new ChoiceOption("DRYER", "Dryer"),
                    new ChoiceOption("SORTEX", "Sortex / colour sorter"),
                    new ChoiceOption("FRK_BLENDER", "FRK blender"),
                    new ChoiceOption("PACKING", "Packing"),
                    new ChoiceOption("OTHER", "Other"),
                ],
            },
        }),
        new(Shifts, "Shifts", "Mill", Shifts, MasterScope.Branch, new[]
        {
            Name("Shift name", unique: true),
            new MasterField("start_time", "Start (HH:mm)", FieldKind.Time) { Required = true },
            new MasterField("end_time", "End (HH:mm)", FieldKind.Time) { Required = true },
        })
        {
            // Shifts are listed by start time, so with the HH:mm format the labels ask for, a
            // 06:00 shift comes before a 14:00 one.
            SortColumn = "start_time",
        },
    ];

    /// <summary>
    /// By default the code field is unique and required, with at most 20 characters. Varieties
    /// switch uniqueness off, while Parties and Items make it optional and add Help through a
    /// `with` expression, which copies the returned field with that one property changed.
    /// </summary>
    private static MasterField Code(bool unique = true, bool required = true) =>
        new("code", "Code", FieldKind.Code) { Required = required, Unique = unique, MaxLength = 20 };

    /// <summary>
    /// By default the name field is required, with at most 120 characters, and not unique.
    /// BagTypes, PackingSizes, Taxes and Shifts pass unique: true, so their names must be distinct.
    /// </summary>
    private static MasterField Name(string label = "Name", bool unique = false) =>
        new("name", label, FieldKind.Text) { Required = true, MaxLength = 120, Unique = unique };

    /// <summary>
    /// Used as a Validate callback, it returns null when a value is acceptable and returns the
    /// error message to show when it is not.
    /// </summary>
    private static string? LastFourDigits(object? v)
    {
        // A null value, a value that is not a string, or an empty string all pass. This lets the
        // optional Aadhaar field be saved blank.
        if (v is not string s || s.Length == 0) return null;
        // Only exactly four digits pass. "1234" is accepted, while "123", "12a4" and a full
        // twelve-digit number all return the message. char.IsDigit also accepts Unicode decimal
        // digits from other scripts.
        return s.Length == 4 && s.All(char.IsDigit)
            ? null
            : "Enter only the last 4 digits of the Aadhaar number.";
    }

    /// <summary>Finds a definition by its table key; throws on an unknown key (a programming error).</summary>
    public static MasterDefinition Get(string key) =>
        All.FirstOrDefault(d => d.Key == key) ?? throw new KeyNotFoundException($"Unknown master '{key}'.");
}
