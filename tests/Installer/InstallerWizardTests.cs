/*
 * Drives the wizard's deployment page through its private controls, which are reached by field
 * name through Reflect. The constructor builds and shows a new form for each test, and Dispose
 * frees it, so no control state carries from one test to the next. The port tests set a location
 * and a port, click the page's button, and read the port box's error message and the Next button's
 * state. The options test reads what Close writes into one InstallOptions object across three
 * choices. The install tests read the messages the form adds to Progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ESRI.ArcGIS.Mapping.SharePoint.Installer;
using ESRI.ArcGIS.Mapping.SharePoint.Installer.InstallerControls;
using ESRI.ArcGIS.Mapping.SharePoint.Installer.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Installer
{
    /// <summary>The wizard's deployment page and its install step, against the stand-in farm.</summary>
    [Collection("farm")]
    public class InstallerWizardTests : IDisposable
    {
        readonly InstallerForm form = new InstallerForm();
        /// <summary>
        /// Set once in the constructor; Single throws unless the form holds exactly one deployment
        /// page.
        /// </summary>
        readonly AppDeploymentControl page;

        public InstallerWizardTests()
        {
            page = form.Controls.OfType<AppDeploymentControl>().Single();
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// The names are the designer's private field names; a renamed field makes GetField return
        /// null, and the test then fails with a NullReferenceException rather than an assertion.
        /// </summary>
        T Control<T>(string name) { return Reflect.Field<T>(page, name); }

        /// <summary>
        /// ErrorProvider.GetError gives an empty string while no error is set on the port box.
        /// </summary>
        string PortError { get { return Control<ErrorProvider>("errorProvider1").GetError(Control<TextBox>("portTextbox")); } }

        [Fact]
        public void PortTextThatIsNoPortShowsTheErrorAndDisablesNext()
        {
            Control<Label>("wabLocationLabel").Text = Path.GetTempPath();
            // The click, made with a location and the port box as the form opens, must first
            // enable Next; the loop then shows that each bad text undoes it.
            Control<Button>("button3").PerformClick();
            Assert.True(form.NextButton.Enabled);

            // Letters, a number above 65535 and empty text each count as no port, and the error
            // shows as soon as the text changes, without another click.
            foreach (string text in new[] { "abc", "70000", "" })
            {
                Control<TextBox>("portTextbox").Text = text;
                Assert.Equal(CommonUIStrings.notValidPortNumberError, PortError);
                Assert.False(Control<Button>("button3").Enabled);
                Assert.False(form.NextButton.Enabled);
            }
        }

        [Fact]
        public void PortWhoseNeighbourIsTakenIsRefused()
        {
            // Port 0 lets the system pick a free port, so the test holds one port that is
            // certainly taken.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int taken = ((IPEndPoint)listener.LocalEndpoint).Port;
                Control<Label>("wabLocationLabel").Text = Path.GetTempPath();
                // For example, with the listener on 50001 the box gets 50000; a refusal shows that
                // the page also checks the port after the one typed.
                Control<TextBox>("portTextbox").Text = (taken - 1).ToString();
                Control<Button>("button3").PerformClick();
                Assert.Equal(CommonUIStrings.portNotAvailableError, PortError);
                Assert.False(form.NextButton.Enabled);
            }
            finally
            {
                // Stopped in finally so the port is freed even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void EachChoiceFillsTheOptions()
        {
            var options = new InstallOptions();
            Control<Label>("wabLocationLabel").Text = "/srv/wab";
            Control<TextBox>("portTextbox").Text = "3350";
            page.Close(options);
            Assert.True(options.InstallWab);
            Assert.Equal(3350, options.WabPort);
            Assert.Equal("/srv/wab", options.WabLocation);
            Assert.Equal(string.Format("http://{0}:3350", Dns.GetHostEntry(Environment.MachineName).HostName), options.WabUrl);

            Control<RadioButton>("remoteOption").Checked = true;
            Control<TextBox>("wabRemoteUrlTextbox").Text = "https://wab.example/";
            // The same options object is reused, so switching to remote must clear WabLocation:
            // Close overwrites the fields rather than merging with the earlier values.
            page.Close(options);
            Assert.True(options.InstallWab);
            Assert.Null(options.WabLocation);
            Assert.Equal("https://wab.example/", options.WabUrl);

            Control<RadioButton>("noInstallOption").Checked = true;
            // Choosing not to install enables Next with no port check.
            Assert.True(form.NextButton.Enabled);
            page.Close(options);
            Assert.False(options.InstallWab);
            Assert.Equal(0, options.WabPort);
            Assert.Null(options.WabUrl);
        }

        [Fact]
        public void NoInstallRegistersTheAppInTheFarmsCatalog()
        {
            SPWebApplication webApp = SPWebService.ContentService.WebApplications.First();
            form.Install(new InstallOptions { InstallWab = false }, AppDomain.CurrentDomain.BaseDirectory);

            string url = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            // The last progress message is the registration message filled with the web
            // application's default-zone URL.
            Assert.Equal(string.Format(CommonUIStrings.wabAddInRegistered, url), form.Progress.Cast<string>().Last());
            string catalogId = webApp.Features[new Guid("f8bea737-255e-4758-ab82-e34bb46f5828")].Properties["__AppCatSiteId"].Value;
            using (var catalog = new SPSite(new Guid(catalogId)))
            {
                // The catalog site's id is read from the feature's property bag, and the site must
                // sit at sites/appCatalog under the application and hold the package in its
                // AppCatalog library.
                Assert.Equal(url + "sites/appCatalog", catalog.Url);
                Assert.True(catalog.RootWeb.GetFile("AppCatalog/" + InstallerForm.AppPackageFileName).Exists);
            }
            Assert.True(SPSite.Exists(new Uri(url)));
        }

        [Fact]
        public void LocalDeploymentReportsTheErrorOfTheServiceStep()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The folder name is a fresh Guid under the temp path. Only the first ten characters
            // of installError are compared, so the text that follows them may vary; Single also
            // requires that this is the only message.
            form.Install(new InstallOptions { InstallWab = true, WabLocation = root, WabPort = 3344 }, AppDomain.CurrentDomain.BaseDirectory);
            Assert.StartsWith(CommonUIStrings.installError.Substring(0, 10), form.Progress.Cast<string>().Single());
        }
    }
}
