/*
 * Runs the migrations on a fresh SQLite file: the version starts at 0, one run raises it, creates
 * every table and grants the administrator role every permission, and a second run changes
 * nothing.
 */
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using Dapper;

namespace WeldaNor.Tests;

public class SchemaTests
{
    [Fact]
    public async Task MigrationCreatesEveryTableOnAnEmptyFileAndIsANoOpTheSecondTime()
    {
        string file = Path.Combine(Path.GetTempPath(), "weldanor-test-" + Guid.NewGuid().ToString("N") + ".db");
        var db = new SqliteConnectionFactory(file);
        var runner = new MigrationRunner(db);
        Assert.Equal(0, await runner.CurrentVersionAsync());

        await runner.MigrateAsync();
        int version = await runner.CurrentVersionAsync();
        Assert.True(version > 0);
        await using (var conn = await db.OpenAsync())
        {
            // Excludes SQLite's internal tables such as sqlite_sequence, counting only the
            // program's own.
            Assert.Equal(53, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"));
            // The administrator role holds every permission the code checks.
            Assert.Equal(await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM permissions"),
                await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM role_permissions WHERE role_id = 1"));
        }

        await runner.MigrateAsync();
        Assert.Equal(version, await runner.CurrentVersionAsync());
        // Pooled connections may hold the file open and block the delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(file);
    }
}
