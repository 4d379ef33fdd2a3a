using LibVLCSharp.Shared;
using Serilog;

namespace WeldaNor.App.Ui;

/// <summary>
/// Shared LibVLC instance used by the weighing screens. One instance per process — every player reuses it
/// rather than spinning up a libvlc runtime per camera.
/// <para/>
/// <see cref="Error"/> is set only when LibVLC could not be initialised (e.g. the native package is
/// missing). The weighing flow keeps working without video, so this must never throw out of startup.
/// </summary>
public sealed class CameraHub : IDisposable {
    public LibVLC? Vlc { get; }
    public string? Error { get; }

    public CameraHub() {
        try {
            // Any failure here, including native loading, leaves Vlc null and Error set.
            Core.Initialize();
            // --no-audio: a weighbridge has no business playing CCTV audio over the speakers.
            Vlc = new LibVLC("--no-audio", "--quiet");
        } catch (Exception ex) {
            Error = ex.Message;
            Log.Error(ex, "LibVLC could not start — cameras disabled for this session");
        }
    }

    /// <summary>
    /// Does nothing when LibVLC never started.
    /// </summary>
    public void Dispose() => Vlc?.Dispose();
}
