namespace WeldaNor.Domain;

/// <summary>How this installation runs. Set at first run; the data folder is chosen in
/// <see cref="Standalone" /> and <see cref="Server" /> mode, the server's address in <see cref="Client" /> mode.</summary>
public enum DeploymentMode
{
    /// <summary>One PC, data files on that PC. The default — simple-format users pick this.</summary>
    Standalone,

    /// <summary>Data files on this PC; other PCs connect to it through the WeldaNorServer
    /// service.</summary>
    Server,

    /// <summary>This PC uses the data on a server PC, reached by its address and pairing code.</summary>
    Client,
}
