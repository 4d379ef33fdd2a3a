using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Serilog;
using WeldaNor.Hardware.Cameras;
using WeldaNor.Services.Weighing;
using VlcPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace WeldaNor.App.Ui;

/// <summary>
/// Live view of a weighbridge's cameras, one tile each, and the photos taken at a capture.
/// LibVLC decodes each stream into memory and the frames are copied into a WriteableBitmap,
/// so no native video window is needed.
/// </summary>
public sealed class CameraWall : UserControl
{
    private readonly CameraHub _hub;
    private readonly UniformGrid _grid = new() { Rows = 1 };
    private readonly List<Tile> _tiles = [];

    public CameraWall(CameraHub hub)
    {
        _hub = hub;
        Content = _grid;
    }

    /// <summary>Replaces whatever was playing with these cameras.</summary>
    public void Start(IReadOnlyList<CameraConnection> cameras)
    {
        Stop();
        foreach (var c in cameras)
        {
            var tile = new Tile(c, _hub, Dispatcher);
            _tiles.Add(tile);
            _grid.Children.Add(tile.View);
        }
    }

    public void Stop()
    {
        foreach (var t in _tiles) t.Dispose();
        _tiles.Clear();
        _grid.Children.Clear();
    }

    /// <summary>One JPEG per camera; a camera that fails is left out (and logged).</summary>
    public async Task<IReadOnlyList<(int CameraNo, byte[] Jpeg)>> SnapshotAllAsync()
    {
        var shots = await Task.WhenAll(_tiles.Select(t => t.SnapshotAsync()));
        return shots.Where(s => s.Jpeg is not null).Select(s => (s.CameraNo, s.Jpeg!)).ToList();
    }

    /// <summary>One camera: its player, frame buffer and picture.</summary>
    private sealed class Tile : IDisposable
    {
        private const int Width = 640, Height = 360, Stride = Width * 4;

        private readonly CameraConnection _camera;
        private readonly VlcPlayer? _player;
        private readonly IntPtr _buffer = Marshal.AllocHGlobal(Stride * Height);
        private readonly byte[] _frame = new byte[Stride * Height];
        private readonly WriteableBitmap _bitmap = new(Width, Height, 96, 96, PixelFormats.Bgr32, null);
        private readonly TextBlock _status = new()
        {
            Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Held in fields so the collector cannot take them while LibVLC still calls them.
        private readonly VlcPlayer.LibVLCVideoLockCb _lock;
        private readonly VlcPlayer.LibVLCVideoDisplayCb _display;
        private int _drawing;
        private bool _hasFrame;

        public Grid View { get; }

        public Tile(CameraConnection camera, CameraHub hub, Dispatcher ui)
        {
            _camera = camera;
            View = new Grid { Background = Brushes.Black, Margin = new Thickness(2) };
            View.Children.Add(new Image { Source = _bitmap, Stretch = Stretch.Uniform });
            View.Children.Add(_status);
            _lock = (_, planes) => { Marshal.WriteIntPtr(planes, _buffer); return IntPtr.Zero; };
            _display = (_, _) =>
            {
                // A frame that arrives while the last one is still being drawn is dropped.
                if (Interlocked.Exchange(ref _drawing, 1) == 1) return;
                Marshal.Copy(_buffer, _frame, 0, _frame.Length);
                ui.BeginInvoke(() =>
                {
                    _bitmap.WritePixels(new Int32Rect(0, 0, Width, Height), _frame, Stride, 0);
                    _hasFrame = true;
                    _status.Visibility = Visibility.Collapsed;
                    Volatile.Write(ref _drawing, 0);
                });
            };
            if (hub.Vlc is null)
            {
                _status.Text = $"{camera.Name}: camera engine not available ({hub.Error})";
                return;
            }
            _status.Text = $"{camera.Name}: connecting…";
            _player = new VlcPlayer(hub.Vlc);
            _player.SetVideoFormat("RV32", Width, Height, Stride);
            _player.SetVideoCallbacks(_lock, null, _display);
            _player.EncounteredError += (_, _) => ui.BeginInvoke(() =>
                _status.Text = $"{camera.Name}: no picture. Check the camera's address, username and password.");
            using var media = new Media(hub.Vlc, camera.LiveUrl, FromType.FromLocation);
            _player.Play(media);
        }

        /// <summary>
        /// From the camera's snapshot URL; a camera without one gives the live picture. Null when
        /// neither can be had.
        /// </summary>
        public async Task<(int CameraNo, byte[]? Jpeg)> SnapshotAsync()
        {
            try
            {
                if (_camera.SnapshotUrl is not null)
                    return (_camera.CameraNo, await HttpSnapshotClient.GetJpegAsync(
                        _camera.SnapshotUrl, _camera.Username, _camera.Password, TimeSpan.FromSeconds(6)));
                if (!_hasFrame) throw new InvalidOperationException("No snapshot URL and no live picture yet.");
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(_bitmap));
                using var jpeg = new MemoryStream();
                encoder.Save(jpeg);
                return (_camera.CameraNo, jpeg.ToArray());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Camera {No} ({Name}) gave no photo", _camera.CameraNo, _camera.Name);
                return (_camera.CameraNo, null);
            }
        }

        /// <summary>Stop waits for LibVLC to let go of the buffer before it is freed.</summary>
        public void Dispose()
        {
            _player?.Stop();
            _player?.Dispose();
            Marshal.FreeHGlobal(_buffer);
        }
    }
}
