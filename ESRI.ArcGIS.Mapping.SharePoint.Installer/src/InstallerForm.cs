using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SharePoint.Administration;
using ESRI.ArcGIS.Mapping.SharePoint.Installer.InstallerControls;
using ESRI.ArcGIS.Mapping.SharePoint.Installer.Resources;

namespace ESRI.ArcGIS.Mapping.SharePoint.Installer
{
    /// <summary>
    /// The installer wizard: it shows the Web AppBuilder deployment page and, on Next, deploys the
    /// Web AppBuilder as chosen and registers the app in the app catalog of the farm's web
    /// application. The packages are read from beside the program.
    /// </summary>
    public class InstallerForm : Form
    {
        public const string WabPackageFileName = "WebAppBuilder.zip";
        public const string AppPackageFileName = "Esri.Maps.SP.App.app";

        private readonly InstallOptions options = new InstallOptions();
        private readonly InstallerControl page;
        private readonly ListBox progressList = new ListBox { Dock = DockStyle.Bottom, Height = 90, IntegralHeight = false };

        public Button NextButton { get; private set; }

        public Button BackButton { get; private set; }

        public Button AbortButton { get; private set; }

        public InstallerForm()
        {
            Text = CommonUIStrings.controlTitleApp;
            ClientSize = new Size(560, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var title = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 6, 8, 0), Text = CommonUIStrings.controlTitleApp + Environment.NewLine + CommonUIStrings.controlSubTitleApp };
            BackButton = new Button { Text = "< Back", Enabled = false, Location = new Point(290, 8) };
            NextButton = new Button { Text = "Next >", Enabled = false, Location = new Point(375, 8) };
            AbortButton = new Button { Text = CommonUIStrings.abortButtonText, Location = new Point(470, 8) };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            buttons.Controls.AddRange(new Control[] { BackButton, NextButton, AbortButton });
            NextButton.Click += (s, e) => Next();
            AbortButton.Click += (s, e) => Close();

            page = new AppDeploymentControl { Form = this, Dock = DockStyle.Fill };
            Controls.Add(page);
            Controls.Add(title);
            Controls.Add(progressList);
            Controls.Add(buttons);

            Load += (s, e) => page.Open(options);
        }

        /// <summary>Leaves the page and runs the install step with what it collected.</summary>
        private void Next()
        {
            page.Close(options);
            NextButton.Enabled = false;
            page.Enabled = false;
            Install(options, AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Deploys, installs as a service and starts the Web AppBuilder when a local folder was
        /// chosen, then registers the app in the app catalog; each event and any error is listed.
        /// </summary>
        public void Install(InstallOptions options, string packageFolder)
        {
            try
            {
                if (options.InstallWab && options.WabLocation != null)
                {
                    var wab = new WabServiceManager(options.WabLocation, options.WabPort);
                    wab.WabDeployed += e => Report(string.Format(CommonUIStrings.wabDeployed, e.ServiceLocation));
                    wab.WabServiceInstalled += e => Report(CommonUIStrings.wabAsWinService);
                    wab.WabServiceStarted += e => Report(string.Format(CommonUIStrings.wabRunningAt, options.WabUrl));
                    wab.DeployRemoteComponent(Path.Combine(packageFolder, WabPackageFileName), options.WabLocation);
                    wab.InstallWabAsWinService();
                    wab.StartWabService();
                }
                SPWebApplication webApp = SPWebService.ContentService.WebApplications.First();
                AppInstaller installer = AppInstaller.GetInstance();
                AppInstaller.AppInstallationSuccess registered = e => Report(string.Format(CommonUIStrings.wabAddInRegistered, e.webAppAbsoluteUrl));
                installer.Success += registered;
                try
                {
                    installer.RegisterAppToAppStore(Path.Combine(packageFolder, AppPackageFileName), CommonUIStrings.appCatalogSiteTitle, webApp);
                }
                finally
                {
                    installer.Success -= registered;
                }
            }
            catch (Exception e)
            {
                Report(string.Format(CommonUIStrings.installError, e.Message));
            }
        }

        public ListBox.ObjectCollection Progress
        {
            get { return progressList.Items; }
        }

        private void Report(string message)
        {
            progressList.Items.Add(message);
        }
    }
}
