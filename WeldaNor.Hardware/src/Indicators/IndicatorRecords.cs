namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// Raw reading taken from the weighbridge indicator.
/// </summary>
public sealed record IndicatorReading(decimal Kg, bool Stable, string Raw, DateTime ReceivedUtc);

/// <summary>
/// Weighbridge configuration.
/// </summary>
public sealed record WeighbridgeConfig(
    long Id,
    string Code,
    string Name,
    string ComPort,
    int BaudRate,
    int DataBits,
    string Parity,
    string StopBits,
    IndicatorProtocol Protocol,
    int StableReadings,
    decimal StableToleranceKg,
    bool Simulate);

/// <summary>
/// Outcome of a capture attempt.
/// </summary>
public sealed record CaptureCheck(bool Ok, IndicatorReading? Reading, string? Error);
