/*
 * Writes installer messages to the Windows Event Log through a source and log named once by
 * InitLog, and falls back to console output on other systems. InitLog also registers Event Viewer
 * custom views for this source and for two updater providers. Log reads the static names InitLog
 * stored, so on Windows InitLog should run before the first Log call.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace torvodex.Helpers
{
    public class EventLogger
    {
        /// <summary>
        /// Set only by InitLog on Windows and shared by every Log call.
        /// </summary>
        private static string _logSourceName;
        private static string _logName;

        // Inicialización opcional
        public static void InitLog(string logSourceName, string logName)
        {
            if (!OperatingSystem.IsWindows())
            {
                // Linux: nada que registrar en Event Viewer.
                Console.WriteLine("[WARNING] Event Log not supported on this OS.");
                return;
            }

            _logSourceName = logSourceName;
            _logName = logName;

            // Registration is skipped when the source already exists; exceptions from SourceExists
            // or CreateEventSource are not caught here and reach the caller.
            if (!EventLog.SourceExists(logSourceName))
            {
                EventLog.CreateEventSource(logSourceName, logName);
                Console.WriteLine("Event source created: " + logSourceName + ".");
            }

            // Vistas personalizadas (idempotente)
            EventViewerCustomView.EnsureCustomView(
                viewName: "Obrivia Core Installer",
                description: "Eventos del instalador Obrivia core",
                channel: _logName,
                providerName: _logSourceName,
                preferMachineWide: true
            );

            // The updater views filter the same channel by their own provider names, not by the
            // installer's source.
            EventViewerCustomView.EnsureCustomView(
                viewName: "Obrivia Core Updater Frontend",
                description: "Eventos del actualizador Obrivia Core Frontend",
                channel: _logName,
                providerName: "ObriviaUpdate.Frontend",
                preferMachineWide: true
            );

            EventViewerCustomView.EnsureCustomView(
                viewName: "Obrivia Core Updater Backend",
                description: "Eventos del actualizador Obrivia Core Backend",
                channel: _logName,
                providerName: "ObriviaUpdate.Backend",
                preferMachineWide: true
            );
        }

        /// <summary>
        /// Escribe una entrada en el registro de eventos en Windows.
        /// En Linux no se escribe en el Event Log del sistema, pero se imprime por consola
        /// para mantener compatibilidad cross-platform.
        /// </summary>
        public static void Log(
            string message,
            ConfigManager.ObriviaEventLog eventType,
            string title = null,
            [CallerMemberName] string source = "")
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    if (string.IsNullOrEmpty(title))
                        message = $"ObriviaInstaller.{source}: {message}";
                    else
                        message = $"ObriviaInstaller.{source}.{title}: {message}";

                    Console.WriteLine($"[{eventType.ToString().ToUpper()}] {message}");
                    return;
                }

                // Windows: Event Viewer
                EventLogEntryType type;
                // Parsing by name succeeds for every value, because each ObriviaEventLog name is
                // also an EventLogEntryType name.
                Enum.TryParse(eventType.ToString(), out type);

                if (string.IsNullOrEmpty(title))
                    message = $"ObriviaInstaller.{source}.{type.ToString().ToUpper()}: {message}";
                else
                    message = $"ObriviaInstaller.{source}.{title}: {message}";

                // A new EventLog is opened and disposed for every entry; any failure lands in the
                // catch below and only reaches the console.
                using (var eventLog = new EventLog(_logName))
                {
                    eventLog.Source = _logSourceName;
                    eventLog.WriteEntry(message, type);
                }
            }
            catch (Exception ex)
            {
                // No interrumpe la ejecución por un fallo en el logging
                Console.WriteLine("[ERROR] Failed to write to Event Log: " + ex.Message);
            }
        }
    }
}
