using System;
using System.Collections.Generic;

namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// Owns at most one open <see cref="IIndicatorSource"/> per weighbridge.
///
/// The weighbridge a screen shows is the one it was opened for, and a changed configuration
/// releases the previous source before a new one is started.
/// </summary>
public sealed class IndicatorManager : IDisposable
{
    private readonly Dictionary<long, IIndicatorSource> _sources = new();
    private readonly object _gate = new();

    /// <summary>
    /// Get the source for this weighbridge, creating and starting it on first use. If the
    /// cached source was built from a different config (port or protocol changed in admin),
    /// it is recreated.
    /// </summary>
    public IIndicatorSource Open(WeighbridgeConfig config)
    {
        lock (_gate)
        {
            if (_sources.TryGetValue(config.Id, out var existing))
            {
                // Configs that compare equal share one running source. Otherwise the old source is
                // disposed first, freeing its COM port for the new one.
                if (existing.Config == config) return existing;
                existing.Dispose();
                _sources.Remove(config.Id);
            }

            IIndicatorSource source = config.Simulate
                ? new SimulatedIndicatorSource(config)
                : new SerialIndicatorSource(config);
            // Start runs before caching. An open failure on a serial source shows up as status,
            // not an exception.
            source.Start();
            _sources[config.Id] = source;
            return source;
        }
    }

    public void Close(long weighbridgeId)
    {
        lock (_gate)
        {
            // Dispose stops the source and closes its port.
            if (_sources.Remove(weighbridgeId, out var source)) source.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var source in _sources.Values) source.Dispose();
            _sources.Clear();
        }
    }
}
