using System;
using System.Threading;

namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// Emits a weight that ramps up to a target, holds (stable), then steps to a new target.
/// It flows through the same stability/status pipeline as real hardware, so capture and
/// live mode are testable and demo-able without an indicator on the desk.
/// </summary>
public sealed class SimulatedIndicatorSource : IndicatorSourceBase
{
    private Timer? _timer;
    private decimal _target;
    private DateTime _targetSetUtc;
    private volatile bool _open;
    private readonly Random _random = new();

    public SimulatedIndicatorSource(WeighbridgeConfig config, Func<DateTime>? utcNow = null)
        : base(config, utcNow)
    {
    }

    protected override bool IsOpen => _open;

    public override void Start()
    {
        // Start is idempotent while running.
        if (_open) return;
        _open = true;
        NewTarget();
        // The first tick is immediate, then one reading every 300 ms.
        _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(300));
    }

    private void NewTarget()
    {
        // 2,000 kg .. 29,990 kg in 10 kg increments.
        _target = _random.Next(200, 3000) * 10m;
        _targetSetUtc = DateTime.UtcNow;
    }

    private void Tick()
    {
        // This uses the real clock, not the injected one, so target timing follows wall time even
        // under a test clock.
        var held = (DateTime.UtcNow - _targetSetUtc).TotalMilliseconds;
        if (held > 20000)
        {
            NewTarget();
            held = 0;
        }

        // First 1.5 seconds of a target is the ramp: it moves, so it must stay "not stable".
        decimal kg = held < 1500
            ? Math.Round(_target * (decimal)(held / 1500) / 10) * 10
            : _target;

        OnValue(new ParsedValue(kg, null, $"SIM {kg:0}"));
    }

    public override void Stop()
    {
        _open = false;
        _timer?.Dispose();
        _timer = null;
        ResetReadings();
    }
}
