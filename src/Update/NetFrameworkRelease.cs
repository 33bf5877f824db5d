using System;
using Microsoft.Win32;

namespace BrataDex.Update
{
    // The installed .NET Framework 4.x release number, read from the registry.
    internal static class NetFrameworkRelease
    {
        private const string KeyPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        // 0 when the key or value is absent or cannot be read.
        public static int Read()
        {
            try
            {
                // The view is chosen by the OS bitness so a 32-bit process still reads the 64-bit
                // registry on a 64-bit system.
                RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                using (view)
                {
                    using (RegistryKey key = view.OpenSubKey(KeyPath))
                    {
                        object value = key == null ? null : key.GetValue("Release");
                        // A Release value stored as any type other than a DWORD counts as absent
                        // and yields 0.
                        return value is int ? (int)value : 0;
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
