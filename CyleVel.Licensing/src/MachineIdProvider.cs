using Microsoft.Win32;

namespace CyleVel.Licensing;

public static class MachineIdProvider
{
    /// <summary>
    /// The MachineGuid that Windows sets up at installation, read from the 64-bit registry view.
    /// </summary>
    public static string GetMachineId()
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

        return key?.GetValue("MachineGuid") as string
            ?? throw new InvalidOperationException("No se encontró el identificador del equipo (MachineGuid).");
    }
}
