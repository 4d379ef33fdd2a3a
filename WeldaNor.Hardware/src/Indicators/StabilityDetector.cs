namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// Decides when a weight reading is truly stable.
/// </summary>
public sealed class StabilityDetector
{
    private int _requiredReadings;
    private decimal _toleranceKg;

    private readonly Queue<decimal> _window;

    /// <summary>
    /// Config constructor: stable if within readings and tolerance, and indicator says so (if flag present).
    /// </summary>
    public StabilityDetector(int requiredReadings, decimal toleranceKg)
    {
        _requiredReadings = requiredReadings;
        _toleranceKg = toleranceKg;
        _window = new Queue<decimal>();
    }

    /// <summary>
    /// Feed in a Kg reading with optional indicator stability flag.
    /// </summary>
    public bool Add(decimal kg, bool? indicatorFlag)
    {
        // The window keeps only the latest requiredReadings values.
        _window.Enqueue(kg);
        while (_window.Count > _requiredReadings)
            _window.Dequeue();
        // Never stable until the window is full. Spread is max minus min, e.g. 1000, 1003, 1004
        // gives 4, within a 5 kg tolerance.
        bool withinTolerance = _window.Count >= _requiredReadings
               && _window.Max() - _window.Min() <= _toleranceKg;
        // A null flag counts as agreeing; only an explicit false vetoes.
        return indicatorFlag != false && withinTolerance;
    }
    /// <summary>
    /// Reset: drop history so next reading starts fresh.
    /// </summary>
    public void Reset()
    {
        _window.Clear();
    }
}
