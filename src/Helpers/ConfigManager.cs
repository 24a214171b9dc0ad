/*
 * Holds the installer's configuration as one static InstallerConfig, filled by deserializing JSON
 * from an embedded resource or from a file, and defines the enums shared by logging and the SQL
 * Server installer. Config stays null until one of the load methods runs, and each load replaces
 * it wholesale.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using torvodex.Models;

namespace torvodex.Helpers
{
    public static class ConfigManager
    {
        /// <summary>
        /// Values equal the matching EventLogEntryType members and the names match too, which
        /// EventLogger relies on when it converts by name.
        /// </summary>
        public enum ObriviaEventLog
        {
            Error = EventLogEntryType.Error,
            Warning = EventLogEntryType.Warning,
            Information = EventLogEntryType.Information,
            SuccessAudit = EventLogEntryType.SuccessAudit,
            FailureAudit = EventLogEntryType.FailureAudit
        }

        public enum SqlType
        {
            Express = 0,
            Developer = 1
        }

        public static InstallerConfig Config { get; private set; }

        /// <summary>
        /// A missing resource throws FileNotFoundException; malformed JSON lets the serializer's
        /// JsonException propagate.
        /// </summary>
        public static void LoadFromEmbeddedResource(string resourceName = "torvodex.Config.config.json")
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Archivo de configuración embebido no encontrado");

                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    Config = System.Text.Json.JsonSerializer.Deserialize<InstallerConfig>(json);
                }
            }
        }

        public static void Load(string path = "./Config/config.json")
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Archivo de configuración no encontrado", path);

            var json = File.ReadAllText(path);
            Config = System.Text.Json.JsonSerializer.Deserialize<InstallerConfig>(json);
        }

        /// <summary>
        /// Explicit arguments win over configured values; without a nugetUrl, Config must already
        /// be loaded.
        /// </summary>
        public static void InitializeOfficialSources(string nugetUrl = null, string packagesRoot = null)
        {
            var nuget = nugetUrl ?? Config.NugetUrl;
            var root = packagesRoot ?? InstallerConfig.PackagesRoot;
            InstallerConfig.FreezeOfficialSources(nuget, root);
        }
    }
}
