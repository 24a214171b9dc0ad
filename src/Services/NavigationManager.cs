/*
 * Drives a multi-step installer wizard inside the main window. Moving forward or back picks the
 * next panel from the current step held in the shared config and from the component toggles, then
 * animates between the two panels and recolours the step indicators. GoNext validates the current
 * step's inputs before it moves; GoBack retraces the route forward navigation could have taken,
 * because the NuGet and SQL pages are skipped according to the same toggles. Validation covers
 * required fields, a password policy for the SQL admin account, and a check that the chosen IIS
 * virtual path and destination folder would not overwrite existing content. ChangeStep is the only
 * place in this class that writes CurrentStep, so the indicators and buttons stay in step only
 * when transitions go through it.
 */
using ModernWpf.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using torvodex.Helpers;
using torvodex.Models;
using torvodex.Views;
using Microsoft.Web.Administration;
namespace torvodex.Services
{
    /// <summary>
    /// Keeps no step state of its own: the current step lives in ConfigManager.Config.CurrentStep,
    /// and the component choices are read from the window's toggles each time they are needed.
    /// </summary>
    public class NavigationManager
    {
        private readonly MainWindow _window;
        /// <summary>
        /// Used only by ChangeStep to slide the outgoing panel out and the incoming one in.
        /// </summary>
        private Animation _animation;
        private readonly InstallerManager _installerManager;

        /// <summary>
        /// True when either SQL toggle is on. The null-conditional reads treat a missing toggle as
        /// off.
        /// </summary>
        private bool IsSQLSelected =>
            _window.chkSQL?.IsOn == true ||
            _window.chkSQLExpress?.IsOn == true;

        /// <summary>
        /// These properties read the toggles live, so back navigation follows the current toggle
        /// state and not the state at the time of the forward move.
        /// </summary>
        private bool IsFrontendSelected => _window.chkFront?.IsOn == true;
        private bool IsBackendSelected => _window.chkBack?.IsOn == true;
        private bool IsSpecificVersionSelected => _window.chkSpecificVersion?.IsOn == true;

        public NavigationManager(MainWindow window, Animation animation, InstallerManager installerManager)
        {
            _window = window;
            _animation = animation;
            _installerManager = installerManager;
        }

        /// <summary>
        /// Dispatches on the current step. Where a validation runs, the move happens only if it
        /// returns true, and a failed validation leaves the wizard on the same page. Steps not
        /// listed here do not move the wizard.
        /// </summary>
        public async void GoNext()
        {
            switch (ConfigManager.Config.CurrentStep)
            {
                case InstallStep.Components:
                    await HandleComponentsStep();
                    break;
                case InstallStep.NugetConfig:
                    if (await CheckValidationNugetConfig())
                    {
                        HandleNugetConfigStep();
                    }
                    break;
                case InstallStep.SQLConfig:
                    if (await CheckValidationSQLConfig())
                    {
                        // SQLSettings is passed as the panel to animate out, because
                        // PrepareIISConfiguration works out the destination by itself.
                        PrepareIISConfiguration(_window.SQLSettings);
                    }
                    break;
                case InstallStep.IISConfigFront:
                    if (await CheckValidationIISConfigFront())
                    {
                        // PrepareIISConfiguration sees the name IISConfigFrontend on this panel
                        // and takes its backend branch, so this moves from the frontend IIS page
                        // to the backend one.
                        PrepareIISConfiguration(_window.IISConfigFrontend);
                    }
                    break;
            }
        }

        /// <summary>
        /// Each step goes back to the page that forward navigation would have shown before it,
        /// given the toggles as they are now.
        /// </summary>
        public void GoBack()
        {
            switch (ConfigManager.Config.CurrentStep)
            {
                case InstallStep.IISConfigFront:
                    HandleBackFromIISConfigFront();
                    break;
                case InstallStep.IISConfigBack:
                    HandleBackFromIISConfigBack();
                    break;
                case InstallStep.IISConfig:
                    HandleBackFromIISConfig();
                    break;
                case InstallStep.SQLConfig:
                    HandleBackFromSQLConfig();
                    break;
                case InstallStep.Components:
                    HandleBackFromComponents();
                    break;
                case InstallStep.NugetConfig:
                    //Desactivamos el combo de versiones
                    _window.VersionCombo.ItemsSource = null;
                    // With no selection and the combo hidden, HandleNugetConfigStep refuses to
                    // continue until versions are searched again, so a stale version cannot carry
                    // over.
                    _window.VersionCombo.SelectedIndex = -1;
                    _window.VersionCombo.Visibility = Visibility.Hidden;
                    _window.versionsPanel.Visibility = Visibility.Hidden;
                    ChangeStep(_window.NugetSettings, _window.ComponentSelectionPage, InstallStep.Components, forward: false);
                    break;
            }
        }

        /// <summary>
        /// Order matters here: it first requires at least one application, then optionally installs
        /// IIS, then routes to the NuGet page if a specific version is wanted, else to SQL, else
        /// straight to IIS configuration.
        /// </summary>
        private async Task HandleComponentsStep()
        {
            if (!IsFrontendSelected && !IsBackendSelected)
            {
                // Returns without changing step, so the user stays on the component page.
                await _window.ShowNotificationAsync("Al menos una de las aplicaciones tiene que estar marcada", MainWindow.ErrorColor, 3000);
                return;
            }

            // IIS check
            if (_window.chkIIS.IsOn)
            {
                // Task.Run keeps the UI thread responsive while InstallIIS runs. A false result is
                // turned into an exception so that one catch path hides the loading overlay and
                // reports both kinds of failure.
                _window.ShowLoading("Desplegando IIS...");
                try
                {
                    await Task.Run(() =>
                    {
                        if (!_installerManager.InstallIIS())
                            throw new Exception("dism no pudo habilitar IIS. Consulta el visor de eventos.");
                    });
                }
                catch (Exception ex)
                {
                    _window.HideLoading();
                    await _window.ShowNotificationAsync("Error al instalar IIS: " + ex.Message, MainWindow.ErrorColor, 3000);
                    return;
                }
                // Once the install succeeds the toggle is switched off and disabled, so pressing
                // Next again does not repeat the install.
                _window.chkIIS.IsEnabled = false;
                _window.chkIISLabel.Content = "IIS (Already Installed)";
                _window.chkIIS.IsOn = false;
                _window.HideLoading();
            }

            // Specific version
            if (IsSpecificVersionSelected)
            {
                // Defaults are filled only into empty fields, so values the user typed survive
                // going back and forth. For example, a configured id of "X.{Core}" becomes
                // "X.Frontend".
                if (string.IsNullOrWhiteSpace(_window.packageId.Text))
                    _window.packageId.Text = ConfigManager.Config.PackageId.Replace("{Core}", "Frontend");
                if (string.IsNullOrWhiteSpace(_window.urlRepository.Text))
                    _window.urlRepository.Text = ConfigManager.Config.NugetUrl;

                // Returns at once: the SQL page is reached later from the NuGet step, not from
                // here.
                ChangeStep(_window.ComponentSelectionPage, _window.NugetSettings, InstallStep.NugetConfig);
                return;
            }

            // SQL
            if (IsSQLSelected)
            {
                ChangeStep(_window.ComponentSelectionPage, _window.SQLSettings, InstallStep.SQLConfig);
                return;
            }

            // Neither NuGet nor SQL is needed, so the component page goes straight to IIS
            // configuration.
            PrepareIISConfiguration(_window.ComponentSelectionPage);
        }

        /// <summary>
        /// Runs only after CheckValidationNugetConfig has passed. It also requires that versions
        /// were searched (the combo is visible) and that one is selected.
        /// </summary>
        private async void HandleNugetConfigStep()
        {
            if (_window.VersionCombo.Visibility != Visibility.Visible || _window.VersionCombo.SelectedItem == null)
            {
                await _window.ShowNotificationAsync("Debes buscar versiones y seleccionar una antes de continuar.", MainWindow.ErrorColor, 3000);
                return;
            }

            // The text fields are trimmed here, while the earlier emptiness check used the raw
            // text.
            string packageId = _window.packageId.Text.Trim();
            string version = _window.VersionCombo.SelectedItem.ToString();
            string url = _window.urlRepository.Text.Trim();

            // If the window's version check fails, the method returns and the wizard stays on the
            // NuGet page.
            if (!await _window.ValidateSelectedVersionForTargets(packageId, version, url))
                return;

            //Check next step
            if (IsSQLSelected) //SELECTED
            {
                ChangeStep(_window.NugetSettings, _window.SQLSettings, InstallStep.SQLConfig);
            }
            else
            {
                PrepareIISConfiguration(_window.NugetSettings);
            }
        }

        /// <summary>
        /// Chooses the IIS page. Advanced mode has separate frontend and backend pages, always
        /// frontend first; basic mode uses one shared page. The check on fromPanel.Name stops the
        /// frontend page from routing back to itself when Next is pressed on it.
        /// </summary>
        private void PrepareIISConfiguration(StackPanel fromPanel)
        {
            //Advanced Installation Support
            if (ConfigManager.Config.IsAdvanced)
            {
                if (IsFrontendSelected && fromPanel.Name != "IISConfigFrontend")
                { //FRONTEND
                    ChangeStep(fromPanel, _window.IISConfigFrontend, InstallStep.IISConfigFront);
                    // The site list is reloaded on every entry, so sites created in the meantime
                    // appear.
                    _window.IISComboBoxFront.ItemsSource = IISInstaller.GetIISWebSites();


                    // With only the frontend selected, this page is the last one. ChangeStep has
                    // just shown Continue (IISConfigFront is not in its final-step list), so this
                    // override must come after that call.
                    if (!IsBackendSelected) //ONLY FRONTEND
                    {
                        _window.ContinueText.Visibility = Visibility.Hidden;
                        _window.InstallText.Visibility = Visibility.Visible;
                    }

                }
                else   //BACKEND
                {
                    // The backend project name is editable when the backend is installed alone.
                    // When the frontend is also selected it is locked.
                    _window.ProjectNameBackend.IsReadOnly = false;
                    _window.ProjectNameBackend.IsEnabled = true;
                    if (IsFrontendSelected) //FRONTEND AND BACKEND
                    {
                        _window.ProjectNameBackend.IsReadOnly = true;
                        _window.ProjectNameBackend.IsEnabled = false;

                    }
                    ChangeStep(fromPanel, _window.IISConfigBackend, InstallStep.IISConfigBack);
                    _window.IISComboBoxBack.ItemsSource = IISInstaller.GetIISWebSites();
                }
            }
            else //BASIC INSTALLATION
            {
                // One page covers both applications. CheckValidationIISConfig later derives the
                // targets from the toggles.
                ChangeStep(fromPanel, _window.IISConfig, InstallStep.IISConfig);
                _window.IISComboBox.ItemsSource = IISInstaller.GetIISWebSites();
            }
        }

        /// <summary>
        /// Mirrors the forward priority: SQL page if SQL is on, else the NuGet page if a specific
        /// version is on, else the component page.
        /// </summary>
        private void HandleBackFromIISConfigFront()
        {
            if (IsSQLSelected)
            {
                ChangeStep(_window.IISConfigFrontend, _window.SQLSettings, InstallStep.SQLConfig, forward: false);
            }
            else if (IsSpecificVersionSelected)
            {
                ChangeStep(_window.IISConfigFrontend, _window.NugetSettings, InstallStep.NugetConfig, forward: false);
            }
            else
            {
                ChangeStep(_window.IISConfigFrontend, _window.ComponentSelectionPage, InstallStep.Components, forward: false);
            }
        }

        /// <summary>
        /// With the frontend selected, the backend page was reached from the frontend page, so
        /// going back returns there.
        /// </summary>
        private void HandleBackFromIISConfigBack()
        {
            if (IsFrontendSelected)
            {
                ChangeStep(_window.IISConfigBackend, _window.IISConfigFrontend, InstallStep.IISConfigFront, forward: false);
            }
            else
            {
                // Restores the locked state of the backend project name, which
                // PrepareIISConfiguration unlocks again on the next entry when the backend is
                // alone.
                _window.ProjectNameBackend.IsReadOnly = true;
                _window.ProjectNameBackend.IsEnabled = false;
                if (IsSQLSelected)
                {
                    ChangeStep(_window.IISConfigBackend, _window.SQLSettings, InstallStep.SQLConfig, forward: false);
                }
                else if (IsSpecificVersionSelected)
                {
                    ChangeStep(_window.IISConfigBackend, _window.NugetSettings, InstallStep.NugetConfig, forward: false);
                }
                else
                {
                    ChangeStep(_window.IISConfigBackend, _window.ComponentSelectionPage, InstallStep.Components, forward: false);
                }
            }
        }

        /// <summary>
        /// Same fallback chain as the frontend page, for the single basic IIS page.
        /// </summary>
        private void HandleBackFromIISConfig()
        {
            if (IsSQLSelected)
            {
                ChangeStep(_window.IISConfig, _window.SQLSettings, InstallStep.SQLConfig, forward: false);
            }
            else if (IsSpecificVersionSelected)
            {
                ChangeStep(_window.IISConfig, _window.NugetSettings, InstallStep.NugetConfig, forward: false);
            }
            else
            {
                ChangeStep(_window.IISConfig, _window.ComponentSelectionPage, InstallStep.Components, forward: false);
            }
        }

        /// <summary>
        /// The SQL page is reached either from the NuGet page or from the component page, depending
        /// on the specific-version toggle.
        /// </summary>
        private void HandleBackFromSQLConfig()
        {
            if (IsSpecificVersionSelected)
            {
                ChangeStep(_window.SQLSettings, _window.NugetSettings, InstallStep.NugetConfig, forward: false);
            }
            else
            {
                ChangeStep(_window.SQLSettings, _window.ComponentSelectionPage, InstallStep.Components, forward: false);
            }
        }

        /// <summary>
        /// Leaving the component page returns to the options page. The toggles are reset to both on
        /// and disabled, and the footer and the version toggle's border are hidden.
        /// </summary>
        private void HandleBackFromComponents()
        {
            ChangeStep(_window.ComponentSelectionPage, _window.SelectionPage, InstallStep.Options, forward: false);
            _window.Footer.Visibility = Visibility.Hidden;
            _window.chkBack.IsEnabled = false;
            _window.chkFront.IsEnabled = false;
            _window.chkBack.IsOn = true;
            _window.chkFront.IsOn = true;
            _window.borderChkVersions.Visibility = Visibility.Hidden;
            _window.AppVersionText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The single transition routine: it animates, records the new step, recolours the
        /// indicators and sets the button label. Callers that need a different label, such as the
        /// frontend-only case, must change it after this call.
        /// </summary>
        private void ChangeStep(StackPanel from, StackPanel to, InstallStep nextStep, bool forward = true)
        {
            _animation.StepAnimation(from, to, _window.MainContainer, forward);

            ConfigManager.Config.CurrentStep = nextStep;
            UpdateStepIndicators(nextStep);

            // IISConfig and IISConfigBack are always final pages, so they show Install; every
            // other step shows Continue.
            _window.ContinueText.Visibility = nextStep is InstallStep.IISConfig or InstallStep.IISConfigBack ? Visibility.Hidden : Visibility.Visible;
            _window.InstallText.Visibility = nextStep is InstallStep.IISConfig or InstallStep.IISConfigBack ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Lights the indicator for the given step in the accent colour and greys the rest.
        /// IISConfig and IISConfigFront share stepIIS. A step with no indicator, such as Options,
        /// leaves every indicator grey.
        /// </summary>
        private void UpdateStepIndicators(InstallStep step)
        {
            _window.stepComponents.Fill = new System.Windows.Media.SolidColorBrush(step == InstallStep.Components ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2eb2ab") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#454545"));
            _window.stepNuget.Fill = new System.Windows.Media.SolidColorBrush(step == InstallStep.NugetConfig ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2eb2ab") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#454545"));
            _window.stepSQL.Fill = new System.Windows.Media.SolidColorBrush(step == InstallStep.SQLConfig ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2eb2ab") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#454545"));
            _window.stepIIS.Fill = new System.Windows.Media.SolidColorBrush((step == InstallStep.IISConfig || step == InstallStep.IISConfigFront) ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2eb2ab") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#454545"));
            _window.stepIISBack.Fill = new System.Windows.Media.SolidColorBrush(step == InstallStep.IISConfigBack ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2eb2ab") : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#454545"));
        }

        #region Validations

        /// <summary>
        /// Only checks that both fields are present. IsNullOrWhiteSpace also rejects text made only
        /// of spaces. Version selection is checked afterwards in HandleNugetConfigStep.
        /// </summary>
        public async Task<bool> CheckValidationNugetConfig()
        {
            string packageId = _window.packageId.Text;
            string url = _window.urlRepository.Text;

            if (string.IsNullOrWhiteSpace(packageId))
            {
                await _window.ShowNotificationAsync("El nombre del paquete NuGet no puede estar vacío", MainWindow.ErrorColor, 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                await _window.ShowNotificationAsync("La url/path del repositorio no puede estar vacío", MainWindow.ErrorColor, 3000);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that the instance name is not empty, then applies the password policy and shows
        /// its first failing rule as the message.
        /// </summary>
        public async Task<bool> CheckValidationSQLConfig()
        {
            string instanceName = _window.txtInstanceName.Text;
            string password = _window.txtPassword.Password;

            if (string.IsNullOrWhiteSpace(instanceName))
            {
                await _window.ShowNotificationAsync("El nombre de la instancia no puede estar vacía", MainWindow.ErrorColor, 3000);
                return false;
            }

            if (!IsValidSaPassword(password, out var errorMessage))
            {
                await _window.ShowNotificationAsync(errorMessage, MainWindow.ErrorColor, 3000);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rules are checked in order and the first failure returns, so only one message is ever
        /// reported. For example, "Sample1!" passes length, case, digit and symbol, but is rejected
        /// because "sample1!" contains "sa".
        /// </summary>
        public static bool IsValidSaPassword(string password, out string errorMessage)
        {
            errorMessage = "";

            // A null or whitespace-only password is reported as too short.
            if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            {
                errorMessage = "La contraseña debe tener al menos 8 caracteres.";
                return false;
            }

            // char.IsUpper, IsLower and IsDigit accept Unicode letters and digits, not just ASCII.
            if (!password.Any(char.IsUpper))
            {
                errorMessage = "Debe incluir al menos una mayúscula.";
                return false;
            }

            if (!password.Any(char.IsLower))
            {
                errorMessage = "Debe incluir al menos una minúscula.";
                return false;
            }

            if (!password.Any(char.IsDigit))
            {
                errorMessage = "Debe incluir un número.";
                return false;
            }

            // símbolo especial fiable
            if (!password.Any(ch => "!@#$%^&*()_+-=[]{}|;:',.<>?/`~".Contains(ch)))
            {
                errorMessage = "Debe incluir un símbolo especial.";
                return false;
            }

            // no contener "sa"
            if (password.ToLower().Contains("sa"))
            {
                errorMessage = "No debe contener 'sa'.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The frontend page validates only the FRONT target, so its virtual path is checked
        /// without the "/backend" suffix.
        /// </summary>
        public Task<bool> CheckValidationIISConfigFront()
        {
            return CheckIISConfig(
                projectName: _window.ProjectNameFrontend.Text,
                siteName: _window.IISComboBoxFront.Text,
                virtualPath: _window.VirtualPathTextBoxFront.Text,
                physicalPath: _window.PhysicalDirectoryTextBoxFront.Text,
                installTarget: InstallTarget.FRONT
            );
        }

        /// <summary>
        /// No target is passed, so CheckIISConfig takes the targets from the Frontend and Backend
        /// toggles.
        /// </summary>
        public Task<bool> CheckValidationIISConfig()
        {
            return CheckIISConfig(
                projectName: _window.ProjectName.Text,
                siteName: _window.IISComboBox.Text,
                virtualPath: _window.VirtualPathTextBox.Text,
                physicalPath: _window.PhysicalDirectoryTextBox.Text
            );
        }

        /// <summary>
        /// The backend page validates only the BACK target, so the virtual path checked gets
        /// "/backend" appended.
        /// </summary>
        public Task<bool> CheckValidationIISConfigBack()
        {
            return CheckIISConfig(
                projectName: _window.ProjectNameBackend.Text,
                siteName: _window.IISComboBoxBack.Text,
                virtualPath: _window.VirtualPathTextBoxBack.Text,
                physicalPath: _window.PhysicalDirectoryTextBoxBack.Text,
                installTarget: InstallTarget.BACK
            );
        }

        /// <summary>
        /// Checks the required fields in order, then every IIS virtual path collision for all
        /// targets before any folder check. It stops at the first failure, so the user sees one
        /// message at a time.
        /// </summary>
        private async Task<bool> CheckIISConfig(
            string projectName,
            string siteName,
            string virtualPath,
            string physicalPath,
            InstallTarget? installTarget = null
        )
        {
            // Built before the field checks; it carries the values both path checks share, plus
            // the owner used to show notifications.
            var validator = new InstallPathValidator
            {
                physicalPath = physicalPath,
                projectName = projectName,
                Owner = this,
                siteName = siteName
            };

            if (string.IsNullOrWhiteSpace(projectName))
            {
                await _window.ShowNotificationAsync("Debes indicar un nombre de proyecto", MainWindow.ErrorColor, 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(siteName))
            {
                await _window.ShowNotificationAsync("Debes seleccionar o crear un sitio web", MainWindow.ErrorColor, 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(virtualPath))
            {
                await _window.ShowNotificationAsync("Debes indicar una ruta virtual", MainWindow.ErrorColor, 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(physicalPath))
            {
                await _window.ShowNotificationAsync("Debes indicar una ruta física", MainWindow.ErrorColor, 3000);
                return false;
            }

            // The virtual path is normalised once, and the backend path is derived from this base.
            string vpBase = Utils.NormalizeVirtualPath(virtualPath);

            IEnumerable<InstallTarget> targets;
            // A null target means the single basic page covers whichever applications are toggled
            // on.
            if (installTarget.HasValue)
                targets = new[] { installTarget.Value };
            else
            {
                var list = new List<InstallTarget>();
                if (_window.chkFront?.IsOn == true) list.Add(InstallTarget.FRONT);
                if (_window.chkBack?.IsOn == true) list.Add(InstallTarget.BACK);
                // Reaching here with both toggles off is reported instead of returning true with
                // nothing validated.
                if (list.Count == 0)
                {
                    await _window.ShowNotificationAsync("Debes seleccionar Frontend y/o Backend para continuar.", MainWindow.ErrorColor, 3000);
                    return false;
                }
                targets = list;
            }

            // 1) Bloqueo de IIS: no solaparse con otra app existente
            foreach (var target in targets)
            {
                // path final visible en IIS para ese target
                string vpToCheck = (target == InstallTarget.FRONT)
                    ? vpBase
                    : Utils.NormalizeVirtualPath(vpBase.TrimEnd('/') + "/backend");

                // Any overlap with an IIS application that already has content stops validation
                // before the filesystem is examined.
                if (!await validator.ValidateVirtualPath(vpToCheck))
                    return false;
            }

            // 2) Bloqueo de filesystem: carpeta destino con contenido real
            foreach (var target in targets)
            {
                // Each target has its own destination folder built from the project name, so both
                // are checked when both are installed.
                if (!await validator.ValidatePhysicalPath(target))
                    return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Nested so it can reach the owner's private _window field to show notifications. Its
        /// fields are set by CheckIISConfig just before use.
        /// </summary>
        private sealed class InstallPathValidator
        {
            public string physicalPath;
            public string projectName;
            public NavigationManager Owner;
            public string siteName;

            /// <summary>
            /// Environment variables in the typed path are expanded, then the target-specific
            /// folder is built from the project name. A missing folder passes, and an existing one
            /// passes only when IsDirectoryEffectivelyEmpty reports it empty with
            /// ignoreSingleWebConfig set. Any exception blocks the step.
            /// </summary>
            internal async Task<bool> ValidatePhysicalPath(InstallTarget target)
            {
                try
                {
                    string basePath = Environment.ExpandEnvironmentVariables(physicalPath);
                    string fullDest = ObriviaInstaller.BuildPhysicalPath(projectName, target, basePath);

                    // Si no existe → OK
                    if (!System.IO.Directory.Exists(fullDest))
                        return true;

                    // Si existe: ¿está vacío de verdad?
                    if (!Utils.IsDirectoryEffectivelyEmpty(fullDest, ignoreSingleWebConfig: true))
                    {
                        // Names the application in the message so the user knows which of the two
                        // folders is taken.
                        string t = (target == InstallTarget.FRONT) ? "Frontend" : "Backend";
                        await Owner._window.ShowNotificationAsync(
                            $"La carpeta de destino del {t} ya existe y contiene archivos:\n{fullDest}\n" +
                            $"Elige otra ruta o vacíala antes de continuar.",
                            MainWindow.ErrorColor, 3000);
                        return false;
                    }

                    // Está “efectivamente vacío” → permitir
                    return true;
                }
                catch (Exception ex)
                {
                    await Owner._window.ShowNotificationAsync("No se pudo validar la ruta física: " + ex.Message, MainWindow.ErrorColor, 3000);
                    return false; // fallo seguro: mejor bloquear que sobreescribir
                }
            }

            /// <summary>
            /// Opens the IIS configuration through ServerManager, which the using block disposes.
            /// It blocks only when an application at exactly this path exists and its root folder
            /// exists on disk with content; any error also blocks.
            /// </summary>
            internal async Task<bool> ValidateVirtualPath(string vpToCheck)
            {
                try
                {
                    using (ServerManager manager = new ServerManager())
                    {
                        // The site name comes from the combo's text, so a name typed for a new
                        // site finds nothing and passes.
                        var site = manager.Sites[siteName];
                        if (site == null)
                        {
                            // Si el sitio no existe, no hay nada que pisar
                            return true;
                        }

                        // The comparison ignores case and needs an exact path match, so an
                        // application nested below vpToCheck does not count as a collision.
                        var app = site.Applications
                                      .FirstOrDefault(a => string.Equals(a.Path, vpToCheck, StringComparison.OrdinalIgnoreCase));

                        if (app == null)
                            return true;

                        // IIS VDir "/" physical path
                        string iisPhysicalPath = Utils.ExpandIisPath(app.VirtualDirectories["/"]?.PhysicalPath ?? "");

                        // Si no existe en disco → ignora la entrada fantasma de IIS
                        if (!System.IO.Directory.Exists(iisPhysicalPath))
                            return true;

                        // Si existe pero está “vacío de verdad” → permitir reutilizar
                        if (Utils.IsDirectoryEffectivelyEmpty(iisPhysicalPath, ignoreSingleWebConfig: true))
                            return true;

                        // Si existe y tiene algo dentro → sí bloquea
                        await Owner._window.ShowNotificationAsync(
                            $"En el sitio '{siteName}' ya existe una aplicación en '{vpToCheck}' " +
                            $"con contenido en '{iisPhysicalPath}'. Elige otra ruta virtual o deja ese directorio vacío.",
                            MainWindow.ErrorColor, 3000);
                        // Reached only when the existing application's folder holds more than
                        // IsDirectoryEffectivelyEmpty allows.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    await Owner._window.ShowNotificationAsync("No se pudo validar la ruta virtual en IIS: " + ex.Message, MainWindow.ErrorColor, 3000);
                    // As with the folder check, an IIS error stops the step rather than letting it
                    // continue.
                    return false;
                }
            }
        }
    }
}
