namespace WeldaNor.Hardware.Indicators;

/// <summary>Wire protocol spoken by the indicator.</summary>
public enum IndicatorProtocol
{
    Auto,

    Stx,

    WPlus,

    Ohaus,

    Kavya,

    EtxDash,

    Plain,
}

/// <summary>Coarse connection state shown in the indicator panel.</summary>
public enum IndicatorStatus
{
    /// <summary>
    /// First member, so it is the enum default and the initial reported status.
    /// </summary>
    Disconnected,
    NoData,
    Connected,
}
