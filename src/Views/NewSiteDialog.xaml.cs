/*
 * Creates an IIS site through IISInstaller.CreateSite and, on success, records its name in the
 * config slot of the wizard page that opened the dialog. A failed creation shows the error inline
 * and keeps the dialog open. Success sets DialogResult to true, which closes the dialog so the
 * owner can refresh its list and select SiteName.
 */
using System.Windows;
using torvodex.Helpers;
using torvodex.Models;

namespace torvodex.Views
{
    // Diálogo para crear un sitio IIS desde un paso del asistente.
    public partial class NewSiteDialog : Window
    {
        private readonly SiteDialog _siteDialog;
        private readonly string _projectName;

        public NewSiteDialog(SiteDialog siteDialog, string projectName)
        {
            InitializeComponent();
            _siteDialog = siteDialog;
            _projectName = projectName;
        }

        /// <summary>
        /// Read both when creating the site and by the owner after the dialog closes, so both see
        /// the same trimmed name.
        /// </summary>
        public string SiteName => SiteNameTextBox.Text.Trim();

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (!new IISInstaller().CreateSite(SiteName, HostNameTextBox.Text, PortTextBox.Text, PhysicalPathTextBox.Text.Trim(), _siteDialog, _projectName, out var error))
            {
                ErrorText.Text = error;
                return;
            }

            // MainWindow.InstallAsync later compares the stored name, ignoring case, with the
            // chosen site to decide whether that site is new.
            switch (_siteDialog)
            {
                case SiteDialog.Basic:
                    ConfigManager.Config.NewSiteName = SiteName;
                    ConfigManager.Config.IsNewSite = true;
                    break;
                case SiteDialog.Frontend:
                    ConfigManager.Config.NewFrontendSiteName = SiteName;
                    ConfigManager.Config.IsNewSiteFront = true;
                    break;
                case SiteDialog.Backend:
                    ConfigManager.Config.NewBackendSiteName = SiteName;
                    ConfigManager.Config.IsNewSiteBack = true;
                    break;
            }

            DialogResult = true;
        }
    }
}
