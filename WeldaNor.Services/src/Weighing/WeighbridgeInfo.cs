namespace WeldaNor.Services.Weighing;

/// <summary>A weighbridge's configuration: serial port settings and scale limits.</summary>
public sealed record WeighbridgeInfo(long Id, string Code, string Name, string? ComPort, int BaudRate,
    int DataBits, string Parity, string StopBits, string Protocol, int StableReadings,
    decimal StableToleranceKg, decimal MinWeightKg, decimal? CapacityKg, bool Simulate, bool IsActive, long RowVersion);
