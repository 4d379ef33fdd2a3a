/*
 * Saves uploaded images and company logos as files under the configured data root, and reads
 * stored files back by path. Each save method checks a session permission, then runs the shared
 * size and name check before writing. Weighment images go into year and month subfolders; each
 * company's logo sits at the data root. ReadAsync returns bytes only when the resolved path lies
 * inside the data root.
 */
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Core;

/// <summary>Stores and reads document files (company logo, weighbridge images) inside the data folder.</summary>
public class FileStoreService
{
    private readonly AppConfig config;
    private readonly IClock clock;

    public FileStoreService(AppConfig config, IClock clock)
    {
        this.config = config;
        this.clock = clock;
    }

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes; Check rejects anything larger, and it also rejects an
    /// empty array.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024; // 8 MB is plenty for a weighment slip or logo

    public virtual async Task<string> SaveImageAsync(SessionInfo s, string fileName, byte[] data)
    {
        if (!s.Has("WEIGHMENT.CAPTURE")) throw new BusinessRuleException("You do not have permission for this action.");
        Check(fileName, data);
        var now = clock.UtcNow.ToLocalTime();
        var folder = Path.Combine(AppPaths.ImagesFolder(config.DataRoot), now.ToString("yyyy"), now.ToString("MM"));
        Directory.CreateDirectory(folder);
        // Only the last path component of the supplied name is kept, and an existing file with
        // that name is overwritten.
        var path = Path.Combine(folder, Path.GetFileName(fileName));
        await File.WriteAllBytesAsync(path, data);
        return path;
    }

    public virtual async Task<string> SaveLogoAsync(SessionInfo s, long companyId, string extension, byte[] data)
    {
        if (!s.Has("COMPANY.EDIT")) throw new BusinessRuleException("You do not have permission for this action.");
        if (extension.ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg" or ".bmp"))
            throw new BusinessRuleException("The logo must be a PNG, JPG or BMP image.");
        // The lowercased extension is used in the name, so ".PNG" for company 5 writes logo_5.png.
        var ext = extension.ToLowerInvariant();
        Check("logo" + ext, data);
        // One logo per company - overwrite the previous one.
        var path = Path.Combine(config.DataRoot, $"logo_{companyId}{ext}");
        await File.WriteAllBytesAsync(path, data);
        return path;
    }

    /// <summary>Raw bytes of a stored file, or null. Only paths inside the data folder are served.</summary>
    public virtual async Task<byte[]?> ReadAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var full = Path.GetFullPath(path);
        // Trimming and re-adding a single separator makes a sibling folder whose name only begins
        // with the root's name fail the case-insensitive prefix test.
        var root = Path.GetFullPath(config.DataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            return null;
        return await File.ReadAllBytesAsync(full);
    }

    private static void Check(string fileName, byte[] data)
    {
        if (data.Length == 0 || data.Length > MaxBytes)
            throw new BusinessRuleException("The file is empty or larger than 8 MB.");
        if (string.IsNullOrWhiteSpace(Path.GetFileName(fileName)) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new BusinessRuleException("Invalid file name.");
    }
}
