namespace WeldaNor.Services.Weighing;

/// <summary>Weight capture mode. Auto = gross auto + net auto-subtract; Manual = both typed blind;
/// PreTare = tare pass first, then sale gross minus the remembered tare.</summary>
public enum CaptureMode
{
    Auto,
    Manual,
    /// <summary>
    /// PreTare reverses the usual order by weighing the tare first and the gross later.
    /// </summary>
    PreTare,
}
