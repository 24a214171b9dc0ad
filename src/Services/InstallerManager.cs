/*
 * Runs the install sequence behind the wizard. SQL Server is installed first when asked. The .NET
 * Hosting bundle follows if IIS lacks it, then the Obrivia packages, and finally the timeline is
 * marked finished. The three installers' StepChanged events are forwarded through this class's
 * single StepChanged event, so a listener subscribes once and hears the steps of all of them.
 */
using torvodex.Helpers;
using torvodex.Models;

namespace torvodex.Services
{
    // Reúne los instaladores de IIS, SQL Server y Obrivia y avisa a la ventana de cada paso.
    public class InstallerManager
    {
        private readonly IISInstaller _iisInstaller = new IISInstaller();
        private readonly SQLServerInstaller _sqlInstaller = new SQLServerInstaller();
        private readonly ObriviaInstaller _obriviaInstaller = new ObriviaInstaller();

        /// <summary>
        /// Raised on whatever thread the installer step runs on; MainWindow moves it to the UI
        /// thread with Dispatcher.Invoke.
        /// </summary>
        public event Action<InstallStepTimeline>? StepChanged;

        public InstallerManager()
        {
            _iisInstaller.StepChanged += step => StepChanged?.Invoke(step);
            _sqlInstaller.StepChanged += step => StepChanged?.Invoke(step);
            _obriviaInstaller.StepChanged += step => StepChanged?.Invoke(step);
        }

        public bool InstallIIS() => _iisInstaller.InstallIIS();

        public async Task InstallAsync(bool frontend, bool backend, bool sql, string instanceName, string saPassword)
        {
            if (sql)
                _sqlInstaller.InstallSqlServer(instanceName, saPassword);

            // Short-circuits: hosting is installed only when the check fails, and a failed install
            // throws before any package is touched.
            if (!_iisInstaller.IsIISNetHostingInstalled() && !_iisInstaller.InstallIISNetHosting())
                throw new Exception("No se pudo instalar el .NET Hosting. Consulta el visor de eventos.");

            await _obriviaInstaller.StartInstallationAsync(frontend, backend).ConfigureAwait(false);
            // Reached only after the package install completes, so an exception from any earlier
            // step leaves the timeline where it was.
            ConfigManager.Config.CurrentStepTimeline = InstallStepTimeline.Finish;
        }
    }
}
