using Microsoft.Win32;

namespace MibeRen.AD.Agent.Config
{
    internal static class Config
    {
        /// <summary>
        /// This machine's unique id, the MachineGuid that Windows keeps in the registry. It keys
        /// the stored service password and is sent as the registration's EncryptionKey.
        /// </summary>
        public static string GetUniqueId()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                return cryptography?.GetValue("MachineGuid") as string ?? string.Empty;
            }
        }
    }
}
