namespace WeldaNor.Services.Infrastructure;

/// <summary>
/// Where WeldaNor keeps its files. The program-data folder (default: the machine's common
/// application data folder + WeldaNor, or the folder given with --programdata) holds this PC's
/// config, licence and logs before a data folder is known. The data folder (AppConfig.DataRoot)
/// holds the database, images, logs and backups.
/// </summary>
public sealed class AppPaths
{
    public AppPaths() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WeldaNor")) { }

    public AppPaths(string programDataRoot) => ProgramDataRoot = Path.GetFullPath(programDataRoot);

    public string ProgramDataRoot { get; }
    public string BootstrapLogFolder => Path.Combine(ProgramDataRoot, "logs");
    public string ConfigFile => Path.Combine(ProgramDataRoot, "config.json");
    public string LicenseFile => Path.Combine(ProgramDataRoot, "license.key");

    public static string LogsFolder(string dataRoot) => Path.Combine(dataRoot, "Logs");
    public static string BackupsFolder(string dataRoot) => Path.Combine(dataRoot, "Backups");
    public static string ImagesFolder(string dataRoot) => Path.Combine(dataRoot, "Images");
    public static string DatabaseFile(string dataRoot) => Path.Combine(dataRoot, "WeldaNor.db");

    /// <summary>Creates the data folder and its sub-folders.</summary>
    public static void EnsureDataFolders(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(LogsFolder(dataRoot));
        Directory.CreateDirectory(BackupsFolder(dataRoot));
        Directory.CreateDirectory(ImagesFolder(dataRoot));
    }
}
