/*
 * Names the possible outcomes of an installer system check.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Installer.InstallerControls
{
    internal enum SystemCheckResult
    {
        /// <summary>
        /// As the first member, Inconclusive is the default value of an unassigned result.
        /// </summary>
        Inconclusive,
        Success,
        Error,
        NonCritical
    }
}
