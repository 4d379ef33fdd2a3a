using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace WeldaNor.Hardware.Indicators;

/// <summary>
/// Opens the configured COM port, feeds raw bytes through <see cref="IndicatorParser"/> and
/// publishes the parsed values.
///
/// While the source runs and the port is not open, opening is retried on a timer, so wiring
/// the indicator after start is picked up and a failed open shows up as status.
/// </summary>
public sealed class SerialIndicatorSource : IndicatorSourceBase
{
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

    private readonly IndicatorParser _parser;
    private readonly object _portGate = new();
    private SerialPort? _port;
    private Timer? _retry;
    private bool _running;

    public SerialIndicatorSource(WeighbridgeConfig config, Func<DateTime>? utcNow = null)
        : base(config, utcNow)
    {
        _parser = new IndicatorParser(config.Protocol);
    }

    protected override bool IsOpen
    {
        get
        {
            lock (_portGate) return _port?.IsOpen == true;
        }
    }

    public override void Start()
    {
        lock (_portGate)
        {
            // Start is idempotent. A second call returns before creating a second retry timer.
            if (_running) return;
            _running = true;
        }
        TryOpen();
        // The first tick comes 5 s after Start. Each tick also refreshes status, so Connected
        // turns into NoData while the indicator is silent and sends nothing.
        _retry = new Timer(_ =>
        {
            if (!IsOpen) TryOpen();
            RaiseStatusIfChanged();
        }, null, RetryEvery, RetryEvery);
    }

    private void TryOpen()
    {
        lock (_portGate)
        {
            // The _running check stops a timer tick that races Stop from reopening the port.
            if (!_running || _port?.IsOpen == true) return;
            // A port object left over from a dropped connection or a failed open is disposed
            // before a new one is built.
            ClosePortLocked();

            if (string.IsNullOrWhiteSpace(Config.ComPort))
            {
                LastError = "No COM port is configured.";
                return;
            }

            try
            {
                var port = new SerialPort(
                    Config.ComPort,
                    Config.BaudRate,
                    Enum.Parse<Parity>(Config.Parity),
                    Config.DataBits,
                    Enum.Parse<StopBits>(Config.StopBits))
                {
                    // Timeouts are generous because this runs inside SerialPort's event thread,
                    // never on the UI thread.
                    ReadTimeout = 2000,
                    WriteTimeout = 2000,
                    // Latin-1 keeps every byte 0x00-0xFF representable so the parser sees raw
                    // protocol bytes instead of UTF-8-collapsed replacement characters.
                    Encoding = Encoding.Latin1,
                };
                // The handler is attached before Open, so no data arrives without a subscriber.
                // The port is kept before Open, so one that fails to open is disposed on the
                // next try or at Stop.
                port.DataReceived += OnDataReceived;
                _port = port;
                port.Open();
                LastError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // SerialPort reports a port held by another process as
                // UnauthorizedAccessException.
                LastError = ex is UnauthorizedAccessException
                    ? $"{Config.ComPort} is in use by another program."
                    : ex.Message;
            }
        }
        // Raised outside _portGate so status handlers do not run while the port lock is held.
        RaiseStatusIfChanged();
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        string chunk;
        try
        {
            // A chunk may hold part of a frame or several frames. The parser assembles them.
            chunk = ((SerialPort)sender).ReadExisting();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // Only the error is recorded. The port stays as it is and status is not changed here.
            LastError = ex.Message;
            return;
        }

        IReadOnlyList<ParsedValue> values;
        // The lock keeps concurrent callbacks from interleaving in the parser's buffer.
        lock (_parser) values = _parser.Feed(chunk);
        foreach (var value in values) OnValue(value);
    }

    public override void Stop()
    {
        // The timer is disposed first. A tick already running is still stopped by the _running
        // check in TryOpen.
        _retry?.Dispose();
        _retry = null;
        lock (_portGate)
        {
            _running = false;
            ClosePortLocked();
        }
        // Clearing the reading means a restart cannot show an old weight as stable.
        ResetReadings();
    }

    private void ClosePortLocked()
    {
        if (_port == null) return;
        try
        {
            // Unsubscribe first so no callback runs while the port is closing.
            _port.DataReceived -= OnDataReceived;
            if (_port.IsOpen)
            {
                _port.DiscardInBuffer();
                _port.Close();
            }
        }
        catch (IOException)
        {
            // already gone (cable pulled)
        }
        // Dispose runs even when Close threw IOException.
        _port.Dispose();
        _port = null;
    }

    /// <summary>
    /// Sorting by length first puts COM2 before COM10.
    /// </summary>
    public static string[] AvailablePorts() =>
        SerialPort.GetPortNames().OrderBy(p => p.Length).ThenBy(p => p).ToArray();
}
