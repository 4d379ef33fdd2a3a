using Dapper;
using Microsoft.Data.Sqlite;
using WeldaNor.Data;
using WeldaNor.Services.Infrastructure;

namespace WeldaNor.Services.Core;

/// <summary>Outcome of a backup attempt (safe to log/show).</summary>
public sealed record BackupResult(bool Success, string? FilePath, string Message);

/// <summary>
/// SQLite Online Backup of the live database to a standalone file in the
/// configured folder, then verifies it. Uses Microsoft.Data.
/// Sqlite's native BackupDatabase (NOT a file copy) so it is consistent
/// under concurrent use and in WAL. Keeps the last 30 (oldest removed);
/// I/O and database failures are reported as a result.
/// </summary>
public class BackupService
{
    private readonly SqliteConnectionFactory _db;
    private readonly IClock _clock;
    public const int DefaultKeep = 30;

    public BackupService(SqliteConnectionFactory db, IClock clock)
    { _db = db; _clock = clock; }

    public virtual async Task<BackupResult> BackupAsync(string backupFolder,
                                                        string reason,
                                                        int keep = DefaultKeep)
    {
        // Only I/O, access and SQLite failures become a failed result; any other exception reaches
        // the caller.
        try
        {
            Directory.CreateDirectory(backupFolder);
            // A fixed-width local yyyyMMdd_HHmmss stamp makes ordinal name order match time order
            // for Rotate.
            var file = Path.Combine(backupFolder,
                $"WeldaNor_{_clock.UtcNow.ToLocalTime():yyyyMMdd_HHmmss}_{Sanitise(reason)}.db");

            // Native online backup from the live (shared-memory) database.
            await using (var source = await _db.OpenAsync())
            {
                // Pooling is off so disposing closes the file handle instead of keeping it in a
                // pool.
                await using var dest = new SqliteConnection(
                    new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
                await dest.OpenAsync();
                source.BackupDatabase(dest);   // synchronous native copy, done after await
            }

            // Verify: open read-only, integrity_check, then close
            await using (var v = new SqliteConnection(
                new SqliteConnectionStringBuilder
                { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            {
                await v.OpenAsync();
                using var cmd = v.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check";
                var res = (string?)await cmd.ExecuteScalarAsync();
                // Only a first row of "ok" (case ignored) passes; any other row fails and leaves
                // the file in place.
                if (!string.Equals(res, "ok", StringComparison.OrdinalIgnoreCase))
                    return new BackupResult(false, file, "Backup was written but failed verification: " + res);
            }

            // Rotation runs only after verification passes, so a bad copy never removes older
            // ones.
            Rotate(backupFolder, keep);
            return new BackupResult(true, file, "Backup saved: " + Path.GetFileName(file));
        }
        catch (Exception ex) when (ex is IOException ||
                                   ex is UnauthorizedAccessException ||
                                   ex is SqliteException)
        { return new BackupResult(false, null, "Backup failed: " + ex.Message); }
    }

    // Keep the newest `keep` (filenames sort chronologically); delete the rest
    private static void Rotate(string folder, int keep)
    {
        var files = new DirectoryInfo(folder).GetFiles("WeldaNor_*.db")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal);
        // A keep of zero or less deletes every matching file, the new backup included.
        foreach (var old in files.Skip(keep))
            old.Delete();
    }

    /// <summary>
    /// Keeps letters and digits, at most 20, so "pre-import run" becomes "preimportrun"; a reason
    /// with none becomes "manual".
    /// </summary>
    private static string Sanitise(string s) =>
        new string(s.Where(char.IsLetterOrDigit).Take(20).ToArray()) is {Length:>0} t ? t : "manual";
}
