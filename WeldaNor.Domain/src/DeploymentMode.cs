namespace WeldaNor.Domain;

/// <summary>How this installation is registered. Set once at first run; the data-directory
/// setting is only offered in <see cref="Client" /> mode.</summary>
public enum DeploymentMode
{
    /// <summary>One PC, data files on that PC. The default — simple-format users pick this.</summary>
    Standalone,

    /// <summary>Data files live on a shared Windows folder (a Samba mount); every seat reaches
    /// that same folder over its network.</summary>
    Server,

    /// <summary>This seat points at a data folder chosen during setup.</summary>
    Client,
}
