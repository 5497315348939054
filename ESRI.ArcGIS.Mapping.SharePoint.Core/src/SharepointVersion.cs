namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    // Let's define the version of sharepoint we are working with
    public enum SharepointVersion
    {
        /// <summary>
        /// Values equal the product year. NOT_INSTALLED is zero, which is also the enum default.
        /// </summary>
        NOT_INSTALLED = 0,
        SP2010 = 2010,
        SP2013 = 2013,
        SP2016 = 2016
    }
}
