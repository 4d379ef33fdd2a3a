/*
 * Gathers diagnostic facts for an about screen: GetAsync asks a new MigrationRunner for the
 * current schema version and combines it with the configured mode and data root, the machine name
 * and the assembly version.
 */
using WeldaNor.Data;
using WeldaNor.Data.Migrations;
using WeldaNor.Domain;
using WeldaNor.Services.Infrastructure;
using System.Reflection;

namespace WeldaNor.Services.Core;

/// <summary>Read-only view of the installation and host for diagnostics / about screens.</summary>
public sealed record SystemInfo(int SchemaVersion, DeploymentMode Mode, string MachineName, string DataRoot, string AppVersion);

public class SystemInfoService
{
    private readonly SqliteConnectionFactory _db;
    private readonly AppConfig _config;

    public SystemInfoService(SqliteConnectionFactory db, AppConfig config)
    {
        _db = db; _config = config;
    }

    public virtual async Task<SystemInfo> GetAsync()
    {
        var runner = new MigrationRunner(_db);
        var version = await runner.CurrentVersionAsync();
        // ToString(3) keeps major.minor.build, e.g. 1.4.2; a missing assembly version becomes an
        // empty string.
        var appVersion = typeof(SystemInfoService).Assembly.GetName().Version?.ToString(3) ?? "";
        return new SystemInfo(version, _config.DeploymentMode, Environment.MachineName, _config.DataRoot, appVersion);
    }
}
