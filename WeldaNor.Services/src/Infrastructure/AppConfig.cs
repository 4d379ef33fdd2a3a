using System.Text.Json;
using System.Text.Json.Serialization;
using WeldaNor.Domain;
using WeldaNor.Services.Remote;

namespace WeldaNor.Services.Infrastructure;

/// <summary>
/// This PC's settings, kept as JSON in <see cref="AppPaths.ConfigFile"/>: how it runs
/// (Standalone, Server or Client), where its data is, and how a client reaches the server.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public DeploymentMode DeploymentMode { get; set; }
    /// <summary>Data folder (Standalone and Server).</summary>
    public string DataRoot { get; set; } = "";
    /// <summary>The port the server listens on and a client calls.</summary>
    public int ServerPort { get; set; } = HttpRpcTransport.DefaultPort;
    /// <summary>Client: the server's address, e.g. http://192.168.1.10:47600.</summary>
    public string? ServerAddress { get; set; }
    /// <summary>Client: the server's pairing code.</summary>
    public string? PairingCode { get; set; }
    /// <summary>This PC's identity towards the server.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>The saved config, or null when this PC has not been set up.</summary>
    public static AppConfig? TryLoad(AppPaths paths)
        => File.Exists(paths.ConfigFile) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(paths.ConfigFile), Json) : null;

    public void Save(AppPaths paths)
    {
        Directory.CreateDirectory(paths.ProgramDataRoot);
        string temp = paths.ConfigFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, paths.ConfigFile, overwrite: true);
    }
}
