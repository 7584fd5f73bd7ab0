/*
 * Turns launch-at-login on or off through a ValtaLio value under the current user's Run registry
 * key. When enabled, that value holds the quoted path of the running executable.
 */
using Microsoft.Win32;
using System;

namespace SelectorImpresoras.Services
{
    public static class StartupService
    {
        private const string AppName = "ValtaLio";
        private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsEnabled()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, false);

            // A missing key, a missing value or a blank value all count as disabled.
            return !string.IsNullOrWhiteSpace(key?.GetValue(AppName)?.ToString());
        }

        public static void Enable()
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return;

            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            if (key is null) return;

            // The quotes keep a path that contains spaces together as one command.
            key.SetValue(AppName, $"\"{exe}\"");
        }

        public static void Disable()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            if (key is null) return;

            // Passing false makes removing an absent value a no-op instead of an exception.
            key.DeleteValue(AppName, false);
        }
    }
}
