namespace WeldaNor.Services.Core;

/// <summary>
/// The scopes are listed from widest to narrowest, and Machine is the narrowest.
/// </summary>
public enum SettingScope
{
    /// <summary>Setting applies to all companies and branches.</summary>
    Global,

    /// <summary>Setting applies to a specific company.</summary>
    Company,

    /// <summary>Setting applies to a specific branch.</summary>
    Branch,

    /// <summary>Setting applies to a specific machine (e.g. weighbridge scale port).</summary>
    Machine,
}
