namespace WeldaNor.Services.Licensing;

/// <summary>
/// The identifying facts about a machine.
/// </summary>
public sealed record MachineFingerprint(string Board, string Cpu, string Disk, string Ram)
{
    /// <summary>How many fields two fingerprints have in common.</summary>
    public int MatchCount(MachineFingerprint other)
    {
        // Each field is compared exactly and case-sensitively, giving 0 to 4. Only Disk differing
        // gives 3.
        var n = 0;
        if (Board == other.Board) n++;
        if (Cpu   == other.Cpu)   n++;
        if (Disk  == other.Disk)  n++;
        if (Ram   == other.Ram)   n++;
        return n;
    }
}
