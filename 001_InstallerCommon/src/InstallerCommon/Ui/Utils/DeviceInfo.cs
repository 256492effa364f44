using Microsoft.Win32;
using System;
using Xeam.VisualInstaller.Utilities;

namespace InstallerCommon.Ui.Utils
{
    /// <summary>
    /// Reads the system manufacturer and model that Windows keeps from the BIOS in the registry.
    /// Both are sent empty when they cannot be read.
    /// </summary>
    public static class DeviceInfo
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        public static string GetManufacturer(Logger logger)
        {
            return ReadBiosValue("SystemManufacturer", logger);
        }

        public static string GetModel(Logger logger)
        {
            return ReadBiosValue("SystemProductName", logger);
        }

        private static string ReadBiosValue(string valueName, Logger logger)
        {
            try
            {
                // Null when the key or the value is missing.
                return Registry.GetValue(BiosKey, valueName, null) as string ?? string.Empty;
            }
            catch (Exception e)
            {
                logger.Log($"Could not read {valueName}: " + e.Message, LogType.Error);
                return string.Empty;
            }
        }
    }
}
