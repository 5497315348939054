/*
 * Event data type that carries one absolute URL string.
 */
using System;

namespace ESRI.ArcGIS.Mapping.SharePoint.Installer
{
    public class AppInstallationEventArgs : EventArgs
    {
        public string webAppAbsoluteUrl { get; set; }
    }
}
