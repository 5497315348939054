/*
 * Wizard page that chooses whether to deploy WAB locally from a selected folder on a given port,
 * to point at a remote URL, or to skip it. Port text is checked as it is typed, but the Next
 * button stays disabled until a check confirms that the port and the two ports after it have no
 * active TCP listener. Open runs that check again when the page is shown, and Close copies the
 * selected option into InstallOptions.
 */
using System;
using System.Windows.Forms;
using System.Management.Automation;
using System.Net;


namespace ESRI.ArcGIS.Mapping.SharePoint.Installer.InstallerControls
{
    public partial class AppDeploymentControl : InstallerControl
    {
        public AppDeploymentControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles chooseWabLocationBtn; cancelling the dialog keeps the previous folder, and the
        /// port check runs either way so that Next reflects the folder choice.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            { wabLocationLabel.Text = folderBrowserDialog1.SelectedPath; }

            CheckWabPortAvailability();
        }

        protected internal override void Open(InstallOptions options)
        {
            CheckWabPortAvailability();
        }

        protected internal override void Close(InstallOptions options)
        { 
            // InstallWab depends only on the no-install option; the branches below fill the
            // matching fields, and the remote branch leaves WabPort unchanged.
            options.InstallWab = !noInstallOption.Checked;
            if (localOption.Checked)
            {
                // int.Parse throws on text that is not a number; Next is enabled for the local
                // option only after the port check has passed.
                options.WabPort = int.Parse(portTextbox.Text);
                options.WabLocation = wabLocationLabel.Text;
                options.WabUrl = string.Format("http://{0}:{1}", System.Net.Dns.GetHostEntry(Environment.MachineName).HostName, options.WabPort);
            }
            else if(remoteOption.Checked)
            { 
                options.WabLocation = null;
                options.WabUrl = wabRemoteUrlTextbox.Text;
            }
            else if (noInstallOption.Checked)
            { 
                options.WabPort = 0;
                options.WabLocation = null;
                options.WabUrl = null;
            }

        }


        /// <summary>
        /// Compares only the port number of active TCP listeners, whatever address they bind to;
        /// UDP ports are not checked.
        /// </summary>
        private bool CheckPortAvailability(int port)
        {
            var inUsePorts = System.Net.NetworkInformation.
                                          IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            foreach (IPEndPoint endPoint in inUsePorts)
            {
                if (endPoint.Port == port)
                    return false;
            }

            return true;
        }

        private void CheckWabPortAvailability()
        {
            int port = 0;
            try
            {
                // A parse failure leaves port at 0 and shows the exception message as the error.
                port = int.Parse(portTextbox.Text);
            }
            catch (Exception e)
            {
                errorProvider1.SetError(portTextbox, e.Message);
            }
            finally
            {
                ValidateNextButton();
            }

            // A port of zero, whether from a failed parse or typed in, skips the listener check.
            if(port == 0)
                return;

            // The port and the next two must all be free; for 8080 that means 8080, 8081 and 8082.
            if (CheckPortAvailability(port) && CheckPortAvailability(port + 1) && CheckPortAvailability(port + 2))
                errorProvider1.Clear();
            else
                errorProvider1.SetError(portTextbox, Resources.CommonUIStrings.portNotAvailableError);
            ValidateNextButton();
        }

        private void ValidateNextButton()
        {
            // Next is enabled only for the local option with a folder chosen and no port error;
            // any other option disables it here, and the no-install handler enables it on its own.
            if (localOption.Checked)
                if (string.IsNullOrEmpty(wabLocationLabel.Text) || !string.IsNullOrEmpty(errorProvider1.GetError(portTextbox)))
                    this.Form.NextButton.Enabled = false;
                else
                    this.Form.NextButton.Enabled = true;
            else
                this.Form.NextButton.Enabled = false;
        }


        private void button3_Click(object sender, EventArgs e)
        {
            CheckWabPortAvailability();
        }

        private void portTextbox_TextChanged(object sender, EventArgs e)
        {
            bool isNumber = true;
            foreach (char c in portTextbox.Text)
            {
                if (!char.IsDigit(c))
                {
                    isNumber = false;
                    break;
                }
            }
            // Clears any earlier error first, so a corrected value removes a stale message.
            errorProvider1.Clear();
            button3.Enabled = true;
            if (!isNumber)
            {
                errorProvider1.SetError(portTextbox, Resources.CommonUIStrings.notValidPortNumberError);
                button3.Enabled = false;
            }
            else if (string.IsNullOrEmpty(portTextbox.Text))
            {
                // Empty text passes the digit loop, so it needs its own check.
                errorProvider1.SetError(portTextbox, Resources.CommonUIStrings.notValidPortNumberError);
                button3.Enabled = false;
            }
            else
            {
                int port;
                // Text made only of digits can still overflow int or exceed 65535; for example,
                // 70000 also fails.
                if (!int.TryParse(portTextbox.Text, out port) || port < 0 || port > 65535)
                {
                    errorProvider1.SetError(portTextbox, Resources.CommonUIStrings.notValidPortNumberError);
                    button3.Enabled = false;
                }
            }

            // Every edit disables Next, so the user must run the check through button3 again.
            this.Form.NextButton.Enabled = false;
        }

        private void AppDeploymentControl_Load(object sender, EventArgs e)
        {

        }


        private void noInstallOption_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking clears the chosen folder, so going back to the local option means picking
            // the folder again.
            if (noInstallOption.Checked)
                this.Form.NextButton.Enabled = true;
            else
            { 
                wabLocationLabel.Text = string.Empty;
                ValidateNextButton();
            }
        }

        

    }


}
