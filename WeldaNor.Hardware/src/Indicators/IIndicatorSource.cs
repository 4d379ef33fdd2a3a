using System;

namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// A live weight input, whether a cabled indicator or the dev simulator.
///
/// <see cref="Status"/> is a state with a change event, not a bool, so the screen can show
/// disconnected / no data instead of nothing.
/// </summary>
public interface IIndicatorSource : IDisposable
{
    WeighbridgeConfig Config { get; }

    /// <summary>
    /// Status can change with elapsed time alone, not only when a reading arrives.
    /// </summary>
    IndicatorStatus Status { get; }

    IndicatorReading? Last { get; }

    string? LastError { get; }

    /// <summary>One call per valid reading, from a background thread. Marshal before touching UI.</summary>
    event Action<IndicatorReading> ReadingReceived;

    /// <summary>
    /// Raised on transitions only, from background threads.
    /// </summary>
    event Action<IndicatorStatus> StatusChanged;

    void Start();

    /// <summary>
    /// Stop also drops the last reading and the stability history.
    /// </summary>
    void Stop();

    /// <summary>
    /// Whether a capture is allowed right now and the weight to use. The capture form consults
    /// this at capture time — the cached grid reading alone is not enough, because the
    /// indicator can hang while the panel still shows its last stable number.
    /// </summary>
    CaptureCheck CheckCapture();
}
