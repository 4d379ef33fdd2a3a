/*
 * Declares one method returning this machine's MachineFingerprint, taking no input.
 */
namespace WeldaNor.Services.Licensing;

public interface IMachineFingerprintProvider
{
    MachineFingerprint GetFingerprint();
}
