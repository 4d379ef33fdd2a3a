using System.Management;
using System.Runtime.Versioning;
using WeldaNor.Services.Licensing;

namespace WeldaNor.Hardware;

/// <summary>
/// This PC's fingerprint read through WMI: the motherboard serial, the CPU id, the serial of the
/// first (system) disk and the serials of the memory modules. Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiFingerprintProvider : IMachineFingerprintProvider
{
    public MachineFingerprint GetFingerprint() => new(
        Read("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
        Read("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
        Read("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0", "SerialNumber"),
        Read("SELECT SerialNumber FROM Win32_PhysicalMemory", "SerialNumber"));

    /// <summary>The property of every matching object, trimmed and joined with '|'; empty when WMI has none.</summary>
    private static string Read(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        using ManagementObjectCollection results = searcher.Get();
        return string.Join("|", results.Cast<ManagementBaseObject>()
            .Select(o => (o[property]?.ToString() ?? "").Trim())
            .Where(v => v.Length > 0));
    }
}
