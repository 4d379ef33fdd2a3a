using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using WeldaNor.Services.Core;

namespace WeldaNor.App.Ui;

/// <summary>Logos and weighment photos as WPF images.</summary>
public static class ImageLoader
{
    /// <summary>
    /// A stored file read through <see cref="FileStoreService"/>, so a client PC gets it from the
    /// server. Null when there is no path, or the file is missing or unreadable.
    /// </summary>
    public static async Task<BitmapSource?> LoadStoredAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var bytes = await App.Services.GetRequiredService<FileStoreService>().ReadAsync(path);
            return bytes is null ? null : FromBytes(bytes);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Image {Path} could not be loaded", path);
            return null;
        }
    }

    /// <summary>Decoded at once and frozen, so it can be used on any thread.</summary>
    public static BitmapSource FromBytes(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
