/*
 * Tests reading a weighbridge indicator at three levels. The first test opens a simulated
 * indicator through IndicatorManager and polls CheckCapture until a stable reading appears.
 * IndicatorParser is fed raw serial text for each protocol and for partial or oversized input.
 * StabilityDetector and the capture rules are tested directly. A local FedSource subclass pushes
 * parsed values into IndicatorSourceBase under a test-controlled clock, so staleness can be
 * checked without real hardware or timing.
 */
using WeldaNor.Hardware.Indicators;

namespace WeldaNor.Tests;

/// <summary>Reading a weighbridge indicator: the simulator through IndicatorManager, the frame parser and the capture rules.</summary>
public class IndicatorTests
{
    /// <summary>
    /// Builds a config from positional arguments with only simulation, window size and tolerance
    /// varying; the leading 1 is the number the first test later passes to manager.Close.
    /// </summary>
    private static WeighbridgeConfig Config(bool simulate = true, int readings = 3, decimal tolerance = 0m)
        => new(1, "WB1", "Main", "COM9", 9600, 8, "None", "One", IndicatorProtocol.Auto, readings, tolerance, simulate);

    [Fact]
    public async Task SimulatedIndicatorOpenedThroughTheManagerGivesAStableReadingThatCanBeCaptured()
    {
        using var manager = new IndicatorManager();
        IIndicatorSource source = manager.Open(Config());
        // A second Open with an equal config must return the same source instance rather than a
        // new one.
        Assert.Same(source, manager.Open(Config()));

        CaptureCheck check = source.CheckCapture();
        // The simulator needs time to settle, so this polls up to 50 times at 100 ms, about five
        // seconds in all, before giving up.
        for (int i = 0; i < 50 && !check.Ok; i++)
        {
            await Task.Delay(100);
            check = source.CheckCapture();
        }

        Assert.True(check.Ok, check.Error);
        Assert.True(check.Reading!.Stable);
        Assert.InRange(check.Reading.Kg, 2000m, 29990m);
        Assert.Equal(IndicatorStatus.Connected, source.Status);
        manager.Close(1);
        Assert.Equal(IndicatorStatus.Disconnected, source.Status);
    }

    [Theory]
    [InlineData(IndicatorProtocol.Stx, "\x02 12340 \x02", 12340, null)]
    [InlineData(IndicatorProtocol.Kavya, "\x02Kg 9926085\x03\x02", 9926085, null)]
    [InlineData(IndicatorProtocol.WPlus, "W+002400000U\r\n", 2400000, false)]
    [InlineData(IndicatorProtocol.WPlus, "W-000015\r\n", -15, true)]
    [InlineData(IndicatorProtocol.Ohaus, "ST,GS,+  1250.5 kg\r\n", 1250.5, true)]
    [InlineData(IndicatorProtocol.EtxDash, "junk 12 -34\x03", -34, null)]
    [InlineData(IndicatorProtocol.Plain, "  8450\n", 8450, null)]
    [InlineData(IndicatorProtocol.Auto, "US,GS,+   900\r\n", 900, false)]
    public void ParserDecodesEachFrameFormat(IndicatorProtocol protocol, string data, double kg, bool? stable)
    {
        var parser = new IndicatorParser(protocol);
        ParsedValue value = Assert.Single(parser.Feed(data));
        Assert.Equal((decimal)kg, value.Kg);
        Assert.Equal(stable, value.StableFlag);
    }

    [Fact]
    public void ParserKeepsAPartialFrameUntilItsTerminatorArrives()
    {
        var parser = new IndicatorParser(IndicatorProtocol.Plain);
        Assert.Empty(parser.Feed("12"));
        Assert.Equal(1234m, Assert.Single(parser.Feed("34\r\n")).Kg);
        // One character more than MaxBuffer with no terminator yields no value, and the parser
        // reports the overflow instead.
        Assert.Empty(parser.Feed(new string('9', IndicatorParser.MaxBuffer + 1)));
        Assert.True(parser.Overflowed);
    }

    [Fact]
    public void StableOnlyWhenTheWindowIsFullWithinToleranceAndTheIndicatorDoesNotSayMoving()
    {
        // Window of 3 readings, tolerance 5 kg.
        var detector = new StabilityDetector(3, 5m);
        Assert.False(detector.Add(1000m, null));
        Assert.False(detector.Add(1003m, null));
        // The window is now full and the spread is 1004 − 1000 = 4, which is within 5, so the
        // reading counts as stable.
        Assert.True(detector.Add(1004m, null));
        // The same weights, but the indicator's own flag of false overrides the spread test.
        Assert.False(detector.Add(1004m, false));
        // The window now holds 1003, 1004 and 1010; a spread of 7 exceeds 5.
        Assert.False(detector.Add(1010m, null));
        detector.Reset();
        // After Reset the window holds a single reading, so even a true flag from the indicator is
        // not enough.
        Assert.False(detector.Add(1010m, true));
    }

    [Fact]
    public void CaptureIsRefusedForAStaleOrUnstableReading()
    {
        DateTime now = new(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        // The clock is a closure over the local variable now, so moving now moves the source's
        // time; the two-reading window means two equal feeds make it stable.
        var source = new FedSource(Config(simulate: false, readings: 2), () => now);
        Assert.False(source.CheckCapture().Ok);           // not started: disconnected
        source.Start();
        Assert.Contains("No data", source.CheckCapture().Error);

        source.Feed(new ParsedValue(5000m, null, "5000"));
        Assert.Contains("not stable", source.CheckCapture().Error);
        source.Feed(new ParsedValue(5000m, null, "5000"));
        Assert.True(source.CheckCapture().Ok);

        // After 2.5 s the last reading is too old to capture, yet the status stays Connected; one
        // more second turns it into NoData.
        now = now.AddSeconds(2.5);
        Assert.Equal(IndicatorStatus.Connected, source.Status);
        Assert.Contains("not current", source.CheckCapture().Error);
        now = now.AddSeconds(1);
        Assert.Equal(IndicatorStatus.NoData, source.Status);
    }

    /// <summary>An indicator fed by the test, to reach IndicatorSourceBase's rules directly.</summary>
    private sealed class FedSource(WeighbridgeConfig config, Func<DateTime> now) : IndicatorSourceBase(config, now)
    {
        private bool _open;
        protected override bool IsOpen => _open;
        public override void Start() => _open = true;
        public override void Stop() => _open = false;
        /// <summary>
        /// Exposes the protected OnValue so the test can inject readings.
        /// </summary>
        public void Feed(ParsedValue v) => OnValue(v);
    }
}
