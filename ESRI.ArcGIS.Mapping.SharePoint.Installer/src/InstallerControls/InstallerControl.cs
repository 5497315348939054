using System.Windows.Forms;

namespace ESRI.ArcGIS.Mapping.SharePoint.Installer.InstallerControls
{
    /// <summary>
    /// A page of the installer wizard. The wizard calls Open when it shows the page and Close when
    /// it leaves it, and the page enables the wizard's Next button through Form.
    /// </summary>
    public abstract class InstallerControl : UserControl
    {
        public InstallerForm Form { get; set; }

        protected internal abstract void Open(InstallOptions options);

        protected internal abstract void Close(InstallOptions options);
    }
}
