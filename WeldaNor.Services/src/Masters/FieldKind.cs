namespace WeldaNor.Services.Masters;

/// <summary>Kinds of field that make up a master form.</summary>
public enum FieldKind
{
    Text,
    MultiLineText,
    Code,
    Phone,
    Email,
    Gstin,
    Pan,
    Ifsc,
    Integer,
    Weight,
    Money,
    Percent,
    Bool,
    Date,
    Time,
    /// <summary>
    /// Choice holds a single selection, while MultiChoice holds several.
    /// </summary>
    Choice,
    Lookup,
    MultiChoice
}
