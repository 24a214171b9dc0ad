/*
 * Starts the WPF app. A self-update run ends right away. Otherwise it loads the embedded JSON
 * config, starts logging and warm-up, and records IIS and SQL Server detection in the shared
 * config before showing the main window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ModernWpf;
using torvodex.Helpers;
using torvodex.Models;
using torvodex.Services;


namespace torvodex
{
    public partial class App : Application
    {
        private readonly IISInstaller _iisInstaller = new IISInstaller();
        private readonly SQLServerInstaller _sqlInstaller = new SQLServerInstaller();

        protected override async void OnStartup(StartupEventArgs e)
        {
            // This check runs before base.OnStartup and before the config loads, so a self-update
            // run never loads settings or opens a window.
            if (SelfUpdate.TryHandleSelfUpdate(Environment.GetCommandLineArgs()))
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);
            ConfigManager.LoadFromEmbeddedResource("torvodex.Config.config.json");
            // The log source and log names come from the config, so this call must follow the load
            // above.
            EventLogger.InitLog(ConfigManager.Config.LogSourceName, ConfigManager.Config.LogName);
            NugetWarmup.StartOnLaunch();
            ConfigManager.InitializeOfficialSources();
            // These results are stored in ConfigManager.Config before MainWindow is constructed.
            ConfigManager.Config.isIISinstalled = _iisInstaller.IsIISInstalled();
            ConfigManager.Config.isSQLinstalled = _sqlInstaller.IsSQLServerInstalled();
            ConfigManager.Config.sqlType = _sqlInstaller.getSqlSuggestion();
            ConfigManager.Config.CurrentStep = InstallStep.Options;
            Views.MainWindow mainWindow = new Views.MainWindow();
            mainWindow.Show();
        }
    }

}
