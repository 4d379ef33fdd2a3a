namespace WeldaNor.Services.Milling;

/// <summary>
/// Milling process codes: <see cref="Raw"/> or <see cref="Steam"/> paddy.
/// </summary>
public static class MillingProcess
{
    /// <summary>
    /// These codes are stored as strings, so renaming one breaks matching against existing rows.
    /// </summary>
    public const string Raw = "RAW";
    public const string Steam = "STEAM";
}
