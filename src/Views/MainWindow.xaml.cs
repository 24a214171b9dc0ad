/*
 * Wizard window that leads the user from the basic/advanced choice through component selection and
 * IIS configuration to the install. Page-to-page navigation and validation are delegated to
 * NavigationManager, which gets this window, the shared Animation and the InstallerManager. The
 * window keeps the click handlers, NuGet version lookup, new-site dialogs and the final install.
 * Choices build up in the shared ConfigManager.Config, which InstallAsync completes from the form
 * fields before running the installer on a worker thread. Progress comes back through StepChanged
 * to a loading overlay, and results go to a timed notification banner.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using torvodex.Helpers;
using torvodex.Models;
using torvodex.Properties;
using torvodex.Services;

namespace torvodex.Views
{
    // Ventana del asistente: cada paso es un StackPanel de MainContainer y NavigationManager los recorre.
    public partial class MainWindow : Window
    {
        public const string ErrorColor = "#f80707";
        private const string SuccessColor = "#2eb2ab";

        private readonly Animation _animation = new Animation();
        /// <summary>
        /// Created as a field initializer, before the constructor body, so it can be passed to
        /// NavigationManager and subscribed to there.
        /// </summary>
        private readonly InstallerManager _installerManager = new InstallerManager();
        private readonly NavigationManager _navigation;

        public MainWindow()
        {
            InitializeComponent();
            _navigation = new NavigationManager(this, _animation, _installerManager);
            // StepChanged fires on the worker thread running the install, so Invoke moves the
            // overlay update onto the UI thread and blocks that step until the UI has updated.
            _installerManager.StepChanged += step => Dispatcher.Invoke(() => ShowLoading(StepMessage(step)));

            Title = ConfigManager.Config.InstallerTitle;
            AppVersionText.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

            // With IIS already present, the switch is turned off and locked so no reinstall can be
            // requested.
            if (ConfigManager.Config.isIISinstalled)
            {
                chkIIS.IsOn = false;
                chkIIS.IsEnabled = false;
                chkIISLabel.Content = "IIS (Already Installed)";
            }

            // Labels the edition already in config as recommended; any value other than Developer
            // points at Express.
            var suggested = ConfigManager.Config.sqlType == ConfigManager.SqlType.Developer ? chkSQLLabel : chkSQLExpressLabel;
            suggested.Content += " (Recomendado)";

            // Disabling leaves each SQL switch's on/off state untouched; the labels only gain the
            // note.
            if (ConfigManager.Config.isSQLinstalled)
            {
                chkSQL.IsEnabled = false;
                chkSQLExpress.IsEnabled = false;
                chkSQLLabel.Content += " (Already Installed)";
                chkSQLExpressLabel.Content += " (Already Installed)";
            }
        }

        #region Pasos

        private void BasicInstallation_Click(object sender, RoutedEventArgs e) => StartComponents(advanced: false);

        private void AdvancedInstallation_Click(object sender, RoutedEventArgs e) => StartComponents(advanced: true);

        // Inverso de NavigationManager.HandleBackFromComponents
        private void StartComponents(bool advanced)
        {
            // IsAdvanced is set first so later handlers, such as ProjectNameFrontend_TextChanged,
            // see the mode. In basic mode the front/back switches and the version picker keep
            // whatever state they already have.
            ConfigManager.Config.IsAdvanced = advanced;
            _animation.StepAnimation(SelectionPage, ComponentSelectionPage, MainContainer);
            ConfigManager.Config.CurrentStep = InstallStep.Components;
            // Colors the Components marker of the step indicator as done.
            stepComponents.Fill = (Brush)new BrushConverter().ConvertFromString(SuccessColor);
            Footer.Visibility = Visibility.Visible;

            if (advanced)
            {
                chkFront.IsEnabled = true;
                chkBack.IsEnabled = true;
                borderChkVersions.Visibility = Visibility.Visible;
                AppVersionText.Visibility = Visibility.Hidden;
            }
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            // When the Install caption is showing, Next acts as Install; otherwise it only
            // advances a page.
            if (InstallText.Visibility == Visibility.Visible)
                await InstallAsync();
            else
                _navigation.GoNext();
        }

        private void Back_Click(object sender, RoutedEventArgs e) => _navigation.GoBack();

        /// <summary>
        /// The two SQL switches behave as a radio pair: turning one on turns the other off and
        /// records its edition in config. Turning a switch off does not reset sqlType.
        /// </summary>
        private void chkSQL_Checked(object sender, RoutedEventArgs e)
        {
            chkSQLExpress.IsOn = false;
            ConfigManager.Config.sqlType = ConfigManager.SqlType.Developer;
        }

        private void chkSQLExpress_Checked(object sender, RoutedEventArgs e)
        {
            chkSQL.IsOn = false;
            ConfigManager.Config.sqlType = ConfigManager.SqlType.Express;
        }

        private void ProjectNameFrontend_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Copies the frontend name into the backend box only in advanced mode with both
            // components on. Any hand edit of the backend box is overwritten on the next frontend
            // keystroke.
            if (ConfigManager.Config.IsAdvanced && chkFront.IsOn && chkBack.IsOn)
                ProjectNameBackend.Text = ProjectNameFrontend.Text;
        }

        #endregion

        #region NuGet

        private async void SearchVersions_Click(object sender, RoutedEventArgs e)
        {
            // An empty list covers both a package with no versions and a feed that cannot be read;
            // the tests show this for a nonexistent feed path.
            var versions = await Nuget.GetVersions(urlRepository.Text.Trim(), packageId.Text.Trim());
            if (versions.Count == 0)
            {
                await ShowNotificationAsync("No se encontraron versiones del paquete en el repositorio indicado.", ErrorColor, 3000);
                return;
            }

            VersionCombo.ItemsSource = versions;
            // Versions arrive newest first, so index 0 selects the latest.
            VersionCombo.SelectedIndex = 0;
            versionsPanel.Visibility = Visibility.Visible;
            VersionCombo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Requires the version to exist for every selected component. The frontend id is used as
        /// given, and the backend id is derived from it; e.g. Obrivia.Frontend becomes
        /// Obrivia.Backend. The first id lacking the version shows a 3-second error and returns
        /// false before config is changed. With neither switch on, the list is empty and the check
        /// passes.
        /// </summary>
        public async Task<bool> ValidateSelectedVersionForTargets(string packageId, string version, string url)
        {
            var ids = new List<string>();
            if (chkFront.IsOn) ids.Add(packageId);
            if (chkBack.IsOn) ids.Add(packageId.Replace("Frontend", "Backend"));

            foreach (var id in ids)
            {
                if (!(await Nuget.GetVersions(url, id)).Contains(version))
                {
                    await ShowNotificationAsync($"La versión {version} no existe para el paquete {id} en el repositorio indicado.", ErrorColor, 3000);
                    return false;
                }
            }

            // Stored only after every id passes. PackageId swaps Frontend for a {Core}
            // placeholder, e.g. Obrivia.Frontend becomes Obrivia.{Core}, the same form the shipped
            // config holds.
            ConfigManager.Config.SpecificVersion = version;
            ConfigManager.Config.NugetUrl = url;
            ConfigManager.Config.PackageId = packageId.Replace("Frontend", "{Core}");
            // Warm-up is started without awaiting so the wizard moves on while packages are
            // prepared; its outcome is not observed here.
            _ = NugetWarmup.WarmupForSelectionAsync(chkFront.IsOn, chkBack.IsOn, version);
            return true;
        }

        #endregion

        #region IIS

        private void NewSite_Click(object sender, RoutedEventArgs e) => OpenNewSiteDialog(SiteDialog.Basic, IISComboBox, "");

        private void NewSiteFront_Click(object sender, RoutedEventArgs e) => OpenNewSiteDialog(SiteDialog.Frontend, IISComboBoxFront, ProjectNameFrontend.Text);

        private void NewSiteBack_Click(object sender, RoutedEventArgs e) => OpenNewSiteDialog(SiteDialog.Backend, IISComboBoxBack, ProjectNameBackend.Text);

        /// <summary>
        /// Cancelling leaves the combo's list and selection unchanged.
        /// </summary>
        private void OpenNewSiteDialog(SiteDialog siteDialog, ComboBox combo, string projectName)
        {
            var dialog = new NewSiteDialog(siteDialog, projectName) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            // Reloading the full list from IIS picks up the site the dialog just created, so it
            // can be selected by name.
            combo.ItemsSource = IISInstaller.GetIISWebSites();
            combo.SelectedItem = dialog.SiteName;
        }

        // El sitio elegido propone su carpeta como ruta física
        private void SiteCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // One handler serves all three combos; any combo other than the basic and frontend
            // ones is taken as the backend one.
            var combo = (ComboBox)sender;
            var physical = combo == IISComboBox ? PhysicalDirectoryTextBox
                : combo == IISComboBoxFront ? PhysicalDirectoryTextBoxFront
                : PhysicalDirectoryTextBoxBack;

            // A cleared selection (null) leaves the physical path text as it was.
            if (combo.SelectedItem is string site)
                physical.Text = IISInstaller.GetSitePhysicalPath(site);
        }

        #endregion

        #region Instalación

        /// <summary>
        /// Validates the current IIS page, copies the form into config, then runs the installer off
        /// the UI thread. The validator is chosen by step: the basic IIS page, the backend page,
        /// and any other step falls to the frontend check. A failed validation returns before the
        /// overlay is shown.
        /// </summary>
        private async Task InstallAsync()
        {
            var valid = ConfigManager.Config.CurrentStep switch
            {
                InstallStep.IISConfig => await _navigation.CheckValidationIISConfig(),
                InstallStep.IISConfigBack => await _navigation.CheckValidationIISConfigBack(),
                _ => await _navigation.CheckValidationIISConfigFront()
            };
            if (!valid)
                return;

            var config = ConfigManager.Config;
            if (config.IsAdvanced)
            {
                // With the frontend on, its project name wins; otherwise the backend box supplies
                // it.
                config.ProjectName = chkFront.IsOn ? ProjectNameFrontend.Text : ProjectNameBackend.Text;
                config.FrontendSiteName = IISComboBoxFront.Text;
                config.FrontendVirtualPath = VirtualPathTextBoxFront.Text;
                config.FrontendPhysicalPath = PhysicalDirectoryTextBoxFront.Text;
                config.BackendSiteName = IISComboBoxBack.Text;
                config.BackendVirtualPath = VirtualPathTextBoxBack.Text;
                config.BackendPhysicalPath = PhysicalDirectoryTextBoxBack.Text;
                // A site counts as new only if its name matches, ignoring case, the one
                // NewSiteDialog last created for that slot. Choosing another site after creating
                // one resets the flag to false.
                config.IsNewSiteFront = string.Equals(config.FrontendSiteName, config.NewFrontendSiteName, StringComparison.OrdinalIgnoreCase);
                config.IsNewSiteBack = string.Equals(config.BackendSiteName, config.NewBackendSiteName, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                config.ProjectName = ProjectName.Text;
                config.SiteName = IISComboBox.Text;
                config.VirtualPath = VirtualPathTextBox.Text;
                config.PhysicalPath = PhysicalDirectoryTextBox.Text;
                config.IsNewSite = string.Equals(config.SiteName, config.NewSiteName, StringComparison.OrdinalIgnoreCase);
            }

            // Switches and password are read here on the UI thread because the Task.Run lambda
            // must not touch WPF controls.
            bool front = chkFront.IsOn, back = chkBack.IsOn, sql = chkSQL.IsOn || chkSQLExpress.IsOn;
            string instance = txtInstanceName.Text, password = txtPassword.Password;

            ShowLoading("Instalando...");
            try
            {
                // Task.Run keeps the synchronous SQL and hosting steps off the UI thread; awaiting
                // it brings any installer exception into the catch below.
                await Task.Run(() => _installerManager.InstallAsync(front, back, sql, instance, password));
                HideLoading();
                await ShowNotificationAsync("Instalación finalizada correctamente.", SuccessColor, 5000);
            }
            catch (Exception ex)
            {
                HideLoading();
                // The exception's message is shown as is, for 5 seconds.
                await ShowNotificationAsync(ex.Message, ErrorColor, 5000);
            }
        }

        /// <summary>
        /// Steps with no entry, Finish among them, show the generic text.
        /// </summary>
        private static string StepMessage(InstallStepTimeline step) => step switch
        {
            InstallStepTimeline.InstallSQL => Strings.InstalandoSQL,
            InstallStepTimeline.ConfigureEnvironment => Strings.InstalandoIISNetHosting,
            InstallStepTimeline.InstallFrontend => "Instalando Frontend...",
            InstallStepTimeline.InstallBackend => "Instalando Backend...",
            _ => "Instalando..."
        };

        #endregion

        #region Notificaciones y carga

        /// <summary>
        /// Callers that await resume only after the banner is hidden again; e.g. a failed version
        /// lookup holds its handler for 3000 ms.
        /// </summary>
        public async Task ShowNotificationAsync(string message, string colorHex, int milliseconds)
        {
            NotificationText.Text = message;
            NotificationBanner.Background = (Brush)new BrushConverter().ConvertFromString(colorHex);
            NotificationBanner.Visibility = Visibility.Visible;
            await Task.Delay(milliseconds);
            NotificationBanner.Visibility = Visibility.Collapsed;
        }

        public void ShowLoading(string message)
        {
            LoadingText.Text = message;
            LoadingOverlay.Visibility = Visibility.Visible;
            _animation.StartLoadingAnimation(loadingCircle1, loadingCircle2, loadingCircle3, loadingCircle4);
        }

        public void HideLoading() => LoadingOverlay.Visibility = Visibility.Collapsed;

        #endregion
    }
}
