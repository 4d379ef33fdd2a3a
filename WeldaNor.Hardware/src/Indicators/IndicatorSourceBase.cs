using System;

namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// Owns the reading pipeline that is identical for a cabled port and the dev simulator:
/// stability detection, the last reading, status transitions, and the capture precondition.
/// Derived classes only deliver raw text into <see cref="OnValue"/>.
/// </summary>
public abstract class IndicatorSourceBase : IIndicatorSource
{
    /// <summary>No valid reading for this long → NoData (connected but indicator silent).</summary>
    public static readonly TimeSpan NoDataAfter = TimeSpan.FromSeconds(3);

    /// <summary>A capture that uses a weight older than this is refused (indicator hung).</summary>
    public static readonly TimeSpan MaxCaptureAge = TimeSpan.FromSeconds(2);

    private readonly Func<DateTime> _now;
    private readonly StabilityDetector _stability;
    private readonly object _gate = new();
    private readonly object _statusGate = new();
    private IndicatorReading? _last;
    private IndicatorStatus _lastReportedStatus;

    protected IndicatorSourceBase(WeighbridgeConfig config, Func<DateTime>? utcNow = null)
    {
        _now = utcNow ?? (() => DateTime.UtcNow);
        // Clamped so a StableReadings of zero or less still gives a window of one reading.
        _stability = new StabilityDetector(Math.Max(1, config.StableReadings), config.StableToleranceKg);
        Config = config;
    }

    public WeighbridgeConfig Config { get; }

    public string? LastError { get; protected set; }

    public event Action<IndicatorReading>? ReadingReceived;
    public event Action<IndicatorStatus>? StatusChanged;

    public IndicatorReading? Last
    {
        get
        {
            lock (_gate) return _last;
        }
    }

    public IndicatorStatus Status
    {
        get
        {
            if (!IsOpen) return IndicatorStatus.Disconnected;
            var last = Last;
            // Status depends on the clock as well as readings. With the last reading at
            // 10:00:00.0, at 10:00:03.5 it reads NoData even though nothing new arrived.
            return last != null && _now() - last.ReceivedUtc <= NoDataAfter
                ? IndicatorStatus.Connected
                : IndicatorStatus.NoData;
        }
    }

    /// <summary>True while the underlying connection (port or simulator) is live.</summary>
    protected abstract bool IsOpen { get; }

    /// <summary>Feed one parsed value from the transport. Call from the transport's read callback.</summary>
    protected void OnValue(ParsedValue v)
    {
        IndicatorReading reading;
        lock (_gate)
        {
            var stable = _stability.Add(v.Kg, v.StableFlag);
            reading = new IndicatorReading(v.Kg, stable, v.Raw, _now());
            _last = reading;
        }
        // Events fire after the lock is released, so a slow handler never blocks other threads
        // reading Last.
        ReadingReceived?.Invoke(reading);
        RaiseStatusIfChanged();
    }

    /// <summary>Drop the cached reading and the stability history.</summary>
    protected void ResetReadings()
    {
        lock (_gate)
        {
            _last = null;
            _stability.Reset();
        }
        RaiseStatusIfChanged();
    }

    public void RaiseStatusIfChanged()
    {
        // A data callback and a retry tick may call this at once; the lock keeps a transition
        // from being raised twice or out of order.
        lock (_statusGate)
        {
            var status = Status;
            // Only transitions are raised. The field starts at Disconnected, so an initial
            // Disconnected is never announced.
            if (status == _lastReportedStatus) return;
            _lastReportedStatus = status;
            StatusChanged?.Invoke(status);
        }
    }

    public CaptureCheck CheckCapture()
    {
        var status = Status;
        if (status == IndicatorStatus.Disconnected)
            return new CaptureCheck(false, null,
                $"Weighbridge '{Config.Name}' is not connected" +
                (LastError == null ? "." : $": {LastError}"));

        var last = Last;
        if (status == IndicatorStatus.NoData || last == null)
            return new CaptureCheck(false, null,
                "No data from the indicator. Check that it is switched on and the cable is connected.");

        // This 2 s limit is tighter than NoDataAfter (3 s). A reading 2.5 s old still shows
        // Connected but cannot be captured.
        if (_now() - last.ReceivedUtc > MaxCaptureAge)
            return new CaptureCheck(false, null, "The indicator reading is not current. Wait for live weight.");

        if (!last.Stable)
            return new CaptureCheck(false, null, "Weight is not stable yet. Wait until the vehicle stops moving.");

        // The reading returned is the one that passed every check, not a later one.
        return new CaptureCheck(true, last, null);
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    public abstract void Start();
    public abstract void Stop();
}
