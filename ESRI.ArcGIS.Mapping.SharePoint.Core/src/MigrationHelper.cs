using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Brings the configuration of an earlier version up to date when activation finds its
    /// configuration files library already there.
    /// </summary>
    public static class MigrationHelper
    {
        /// <summary>
        /// Upgrades the existing configuration files library: the old map document moves to the
        /// current names and the new defaults are written, each file already there kept as a backup.
        /// </summary>
        public static void MigrateConfigurationLists(SPWeb web, string configuration, string layoutFile, string exportTools)
        {
            ConfigurationFilesSharedDocumentsListHelper.MigrateTo21ConfigrationFiles(web, configuration, layoutFile, exportTools);
        }
    }
}
