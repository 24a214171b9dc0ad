/*
 * Installs SQL Server unattended on Windows. InstallSqlServer publishes the InstallSQL step,
 * downloads the bootstrapper for the configured edition, has it download the full setup into the
 * temp folder, extracts that setup, runs SETUP.exe silently, checks the instance's service through
 * PowerShell, stores the instance and password in the shared ConfigManager.Config, and then
 * installs SSMS. ConfigManager.Config.sqlType picks the bootstrapper, installer package and
 * extraction folder at each step, so it must be set before InstallSqlServer runs and stay
 * unchanged throughout. Every external program goes through RunProcess, which throws on failure,
 * so a failed step stops the sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using torvodex.Helpers;
using Microsoft.Win32;
using static torvodex.Helpers.ConfigManager;

namespace torvodex.Models
{
    public class SQLServerInstaller
    {
        /// <summary>
        /// Raised once per InstallSqlServer call, right after Config.CurrentStepTimeline is set to
        /// the same value; handlers run synchronously on the installing thread.
        /// </summary>
        public event Action<InstallStepTimeline>? StepChanged;

        /// <summary>
        /// Developer edition bootstrapper; DownloadSqlBootstrapper saves it to SqlBootstrapperPath.
        /// </summary>
        private static readonly string SqlBootstrapperUrl =
            "https://go.microsoft.com/fwlink/p/?linkid=2215158&clcid=0x40A&culture=es-es&country=es";

        /// <summary>
        /// Express edition bootstrapper, saved to SqlExpressBootstrapperPath.
        /// </summary>
        private static readonly string SqlExpressBootstrapperUrl =
            "https://download.microsoft.com/download/5/1/4/5145fe04-4d30-4b85-b0d1-39533663a2f1/SQL2022-SSEI-Expr.exe";

        private static readonly string SsmsUrl = "https://aka.ms/ssmsfullsetup";

        /// <summary>
        /// Downloads, the media fetched by the bootstrappers and both extraction folders all live
        /// under the user's temp path, with fixed names reused on every run.
        /// </summary>
        private static readonly string TempFolder = Path.GetTempPath();

        private static readonly string SqlBootstrapperPath =
            Path.Combine(TempFolder, "SQLServer.exe");

        private static readonly string SqlExpressBootstrapperPath =
            Path.Combine(TempFolder, "SQLServerExpress.exe");

        /// <summary>
        /// InstallSqlServer expects SETUP.exe directly inside this folder after extraction.
        /// </summary>
        private static readonly string SqlExtractPath =
            Path.Combine(TempFolder, "SQL");

        private static readonly string SqlExpressExtractPath =
            Path.Combine(TempFolder, "SQLExpress");

        private static readonly string SsmsInstallerPath =
            Path.Combine(TempFolder, "SSMS-Full.exe");

        public SqlType getSqlSuggestion()
        {
            ulong totalRamMB = SystemInfo.GetTotalRamInMB();
            int processorCount = SystemInfo.GetProcessorCount();

            SqlType type;
            // Either condition alone chooses Express: 16384 MB with 4 processors gives Express,
            // 16384 MB with 8 gives Developer, and 8000 MB with 12 gives Express.
            if (totalRamMB <= 8096 || processorCount <= 6)
            {
                type = SqlType.Express;
            }
            else
            {
                type = SqlType.Developer;
            }

            return type;
        }

        public bool IsSQLServerInstalled()
        {
            try
            {
                EventLogger.Log("Start checking if SQL Server is installed", ObriviaEventLog.Information);
                string keyPath = @"SOFTWARE\Microsoft\Microsoft SQL Server";
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
                EventLogger.Log("Finish checking if SQL Server is installed", ObriviaEventLog.Information);
                // Only the presence of the registry key is checked, not any particular instance; a
                // registry failure is logged and reported as false rather than thrown.
                return key != null;
            }
            catch (Exception e)
            {
                EventLogger.Log("Error checking if SQL Server is installed: " + e.Message, ObriviaEventLog.Error);
                return false;
            }
        }

        public void DownloadSqlBootstrapper()
        {
            EventLogger.Log("Start download SQL Server Bootstrapper", ObriviaEventLog.Information);
            using (var webClient = new WebClient())
            {
                
                // Download exceptions are not caught here and stop the installation.
                if (ConfigManager.Config.sqlType == SqlType.Developer)
                {
                    webClient.DownloadFile(SqlBootstrapperUrl, SqlBootstrapperPath);
                }
                else
                {
                    webClient.DownloadFile(SqlExpressBootstrapperUrl, SqlExpressBootstrapperPath);
                }
            }
            EventLogger.Log("Finish download SQL Server Bootstrapper", ObriviaEventLog.Information);
        }

        public void DownloadMediaSqlInstaller()
        {
            EventLogger.Log("Start download SQL Server setup", ObriviaEventLog.Information);
            if (ConfigManager.Config.sqlType == SqlType.Developer)
            {
                // /Action=Download makes the bootstrapper fetch the full setup package into the
                // temp folder; the trailing separator is trimmed because a backslash before the
                // closing quote would escape that quote on the command line.
                RunProcess(SqlBootstrapperPath, "/Q /Action=Download /MediaPath=\"" + Path.TrimEndingDirectorySeparator(TempFolder) + "\"");
            }
            else
            {
                RunProcess(SqlExpressBootstrapperPath, "/Q /Action=Download /MediaPath=\"" + Path.TrimEndingDirectorySeparator(TempFolder) + "\"");
            }
            EventLogger.Log("Finish download SQL Server setup", ObriviaEventLog.Information);
        }

        /// <summary>
        /// Obtiene el archivo del instalador del SQL Server Express encontrado en la carpeta temporal.
        /// </summary>
        private string GetSqlExpressInstallerPath()
        {
            // Picks the newest matching package by creation time, so an older download left in
            // temp is ignored; with no match it returns null and RunProcess then throws.
            var files = Directory.GetFiles(TempFolder, "SQLEXPR_x64*.exe");
            return files
                .OrderByDescending(f => File.GetCreationTime(f))
                .FirstOrDefault();
        }

        /// <summary>
        /// Obtiene el archivo del instalador del SQL Server Developer encontrado en la carpeta temporal.
        /// </summary>
        private string GetSqlInstallerPath()
        {
            var files = Directory.GetFiles(TempFolder, "SQLServer2022-DEV-x64*.exe");
            return files
                .OrderByDescending(f => File.GetCreationTime(f))
                .FirstOrDefault();
        }

        public void ExtractSetupFiles()
        {
            EventLogger.Log("Start extracting SQL Server setup", ObriviaEventLog.Information);
            if (ConfigManager.Config.sqlType == SqlType.Developer)
            {
                // /X: unpacks the package into the extraction folder; this needs the package from
                // DownloadMediaSqlInstaller to exist first.
                RunProcess(GetSqlInstallerPath(), "/Q /X:\"" + SqlExtractPath + "\"");
            }
            else
            {
                RunProcess(GetSqlExpressInstallerPath(), "/Q /X:\"" + SqlExpressExtractPath + "\"");
            }
            EventLogger.Log("Finish extracting SQL Server setup", ObriviaEventLog.Information);
        }

        public void InstallSqlServer(string instanceName, string saPassword)
        {
            ConfigManager.Config.CurrentStepTimeline = InstallStepTimeline.InstallSQL;
            StepChanged?.Invoke(InstallStepTimeline.InstallSQL);

            DownloadSqlBootstrapper();
            DownloadMediaSqlInstaller();
            ExtractSetupFiles();
            
            EventLogger.Log("Start installing SQL Server and instance: " + instanceName, ObriviaEventLog.Information);
            string setupPath;
            if (ConfigManager.Config.sqlType == SqlType.Developer)
            {
                setupPath = Path.Combine(SqlExtractPath, "SETUP.exe");
            }
            else
            {
                setupPath = Path.Combine(SqlExpressExtractPath, "SETUP.exe");
            }
            // Installs only the database engine as the named instance in SQL authentication mode
            // with the given sa password, runs the service as Network Service, gives the local
            // Administrators group sysadmin rights, and shows no UI.
            string arguments = string.Join(" ",
                "/ACTION=Install",
                "/FEATURES=SQLENGINE",
                "/INSTANCENAME=" + instanceName,
                "/SQLSVCACCOUNT=\"NT AUTHORITY\\NETWORK SERVICE\"",
                "/SECURITYMODE=SQL",
                "/SAPWD=\"" + saPassword + "\"",
                "/IACCEPTSQLSERVERLICENSETERMS",
                "/Q",
                "/INDICATEPROGRESS",
                "/SQLSYSADMINACCOUNTS=\"Builtin\\Administrators\""
            );

            RunProcess(setupPath, arguments);

            // A zero exit code from setup does not prove the service started, so the service state
            // is checked separately; on failure the exception skips the Config update and SSMS.
            if(!IsSqlServerRunning(instanceName))
            {
                EventLogger.Log("Error installing SQL Server, can't find service running", ObriviaEventLog.Error);
                throw new Exception("Error al instalar SQL Server: el servicio de la instancia " + instanceName + " no está en ejecución.");
            } else
            {
                EventLogger.Log("Finish installing SQL Server and instance: " + instanceName, ObriviaEventLog.Information);
            }

            // Stored only after the service check passes, so Config never records an instance
            // whose service was not running.
            ConfigManager.Config.SQLInstance = instanceName;
            ConfigManager.Config.SQLPassword = saPassword;

            DownloadAndInstallSsms();
        }

        public bool IsSqlServerRunning(string instanceName)
        {
            // Only letters, digits and underscore pass before the name is placed in a PowerShell
            // command; a name such as SQL-01 returns false without running PowerShell.
            if (string.IsNullOrEmpty(instanceName) || !Regex.IsMatch(instanceName, "^[A-Za-z0-9_]+$"))
            {
                return false;
            }

            // The backtick stops PowerShell from expanding $ as a variable, so the service queried
            // for instance SQLEXPRESS is MSSQL$SQLEXPRESS.
            string serviceName = "MSSQL`$" + instanceName;
            // El comando PowerShell que se quiere ejecutar
            string command = $"Get-Service -Name \"{serviceName}\" -ErrorAction SilentlyContinue";

            // Ejecutar el comando PowerShell
            var output = RunProcess("powershell", $"-Command \"{command}\"");

            // A plain text search for Running; a missing service produces no output because errors
            // are silenced, giving false.
            return output.Contains("Running");
        }

        public void DownloadAndInstallSsms()
        {
            EventLogger.Log("Start download SSMS", ObriviaEventLog.Information);
            using (var webClient = new WebClient())
            {
                webClient.DownloadFile(SsmsUrl, SsmsInstallerPath);
            }
            EventLogger.Log("Finish download SSMS", ObriviaEventLog.Information);

            EventLogger.Log("Start installing SSMS", ObriviaEventLog.Information);
            // Runs as the last step of InstallSqlServer, so a failure here throws after Config
            // already holds the instance and password.
            RunProcess(SsmsInstallerPath, "/Install /Quiet /Norestart");
        }

        private string RunProcess(string filePath, string arguments)
        {
            try
            {
                EventLogger.Log("Start executing ps: " + filePath, ObriviaEventLog.Information);
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = filePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                // Iniciar el proceso
                process.Start();

                // Leer la salida estándar y de error
                var errorTask = process.StandardError.ReadToEndAsync();
                // Standard error is drained asynchronously while standard output is read here, so
                // neither pipe can fill and block the child; this line waits until the child
                // closes its output.
                string output = process.StandardOutput.ReadToEnd();
                string error = errorTask.Result;

                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        EventLogger.Log(e.Data, ObriviaEventLog.Information);
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        EventLogger.Log(e.Data, ObriviaEventLog.Error);
                    }
                };

                // Esperar a que el proceso termine
                process.WaitForExit();

                // Comprobar si hubo errores
                if (process.ExitCode != 0 || !string.IsNullOrEmpty(error))
                {
                    // Any text on standard error counts as failure even with exit code 0, and a
                    // nonzero exit code fails even when standard error is empty.
                    EventLogger.Log("Error executing process: " + filePath + " Error: " + error, ObriviaEventLog.Error);
                    throw new Exception("Error al ejecutar el proceso: " + error);
                }
                EventLogger.Log("Finish executing ps: " + filePath, ObriviaEventLog.Information);

                // Devolver la salida si no hubo errores
                return output;
            }
            catch (Exception e)
            {
                // Logs and rethrows the original exception with its stack trace, so a failure from
                // the check above is logged here as well.
                EventLogger.Log("Error executing process: " + filePath + " Error: " + e.Message, ObriviaEventLog.Error);
                throw;
            }
        }
    }
}
