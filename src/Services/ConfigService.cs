/*
 * Reads and writes the settings as indented JSON in config.json, inside a ValtaLio folder under
 * the user's local application data. Load never throws: it returns an empty configuration when the
 * file is absent, unreadable or invalid. Save lets its errors reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using SelectorImpresoras.Models;

namespace SelectorImpresoras.Services
{
    public static class ConfigService
    {
        private static readonly string FolderPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValtaLio");

        private static readonly string ConfigPath =
            Path.Combine(FolderPath, "config.json");

        public static AppConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return new AppConfig();
                }

                string json = File.ReadAllText(ConfigPath);

                // A file holding the JSON literal null deserializes to null, so it also falls back
                // to an empty configuration.
                return JsonSerializer.Deserialize<AppConfig>(json)
                       ?? new AppConfig();
            }
            catch
            {
                // Any read or parse error ends here, so a damaged file is replaced with defaults
                // on the next Save.
                return new AppConfig();
            }
        }

        public static void Save(AppConfig config)
        {
            // Creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(FolderPath);

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            string json = JsonSerializer.Serialize(
                config,
                options);

            // Replaces any existing file completely.
            File.WriteAllText(ConfigPath, json);
        }
    }
}
