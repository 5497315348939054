namespace ESRI.ArcGIS.Mapping.SharePoint.Installer
{
    using System.Management.Automation;

    /// <summary>
    /// Determines which version of SharePoint is installed on the target machine.
    /// </summary>
    public enum SharepointVersion
    {
        /// <summary>
        /// SharePoint is not installed.
        /// </summary>
        NOT_INSTALLED = 0,

        /// <summary>
        /// SharePoint 2010 is installed.
        /// </summary>
        SP2010 = 2010,

        /// <summary>
        /// SharePoint 2013 is installed.
        /// </summary>
        SP2013 = 2013,

        /// <summary>
        /// SharePoint 2016 is installed.
        /// </summary>
        SP2016 = 2016
     }
}
