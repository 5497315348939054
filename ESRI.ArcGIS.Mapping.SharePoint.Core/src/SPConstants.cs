/*
 * Shared names and values used across the SharePoint mapping code: column and field names,
 * root-folder property keys, workflow names and ids, map size limits, Secure Store field names,
 * term set ids and telemetry settings. The const values are compiled into every caller. The static
 * fields (waiting time, spatial reference and term set Guids) are single shared instances read at
 * run time, so changing one affects every user of it.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    using ESRI.ArcGIS.Client.Geometry;
    using System;
    using System.Runtime.CompilerServices;

    public class SPConstants
    {
        /// <summary>
        /// A sentinel for "no field mapped". The geocoder skips address mappings whose key equals
        /// it and treats a mapped value equal to it as unmapped.
        /// </summary>
        public const string None = "-None-";
        public const string ShapeX = "ShapeX";
        public const string ShapeY = "ShapeY";
        public const string ShapeColumn = "Shape";
        public const string BCSShapeX = "BCSShapeX";
        public const string BCSShapeY = "BCSShapeY";
        public const string BCSShapeColumn = "BCSShapeColumn";
        public const string Longitude = "Longitude";
        public const string Latitude = "Latitude";
        /// <summary>
        /// Forty-five seconds, from TimeSpan(hours, minutes, seconds).
        /// </summary>
        public static TimeSpan DefaultWaitingTime = new TimeSpan(0, 0, 45);
        public const string ExternalGeometryPattern = "ExternalGeometryPattern";
        public const string ExternalDataFieldName = "ExternalDataFieldName";
        /// <summary>
        /// A root-folder property key whose presence turns on data enrichment after a list item is
        /// geocoded.
        /// </summary>
        public const string DataEnrichParameter = "DataEnrichParameter";
        public const string EnrichDatabaseTable = "EnrichDatabaseTable";
        /// <summary>
        /// A root-folder property key; when its value is "ConnectedList", the geocoder skips data
        /// enrichment for that list.
        /// </summary>
        public const string ListType = "ListType";
        public const string SharePointTimerServiceInternalName = "SPTimerV4";
        public const string EsriLocateWorkflowName = "EsriLocateWorkflow";
        public const string ExternalSQLTableSpatialColumnName = "EsriShape";
        public const string SQLServerGeometryTypeFullName = "Microsoft.SqlServer.Types.SqlGeometry";
        public const string SQLServerGeographyTypeFullName = "Microsoft.SqlServer.Types.SqlGeography";
        public const string BCSWorkflowName = "ArcGIS Maps Connect";
        public const string Cipher = "00000000-0000-0000-0000-000000000000";
        public const string EsriCustomLocationType = "EsriCustomLocationType";
        public const string X = "X";
        public const string Y = "Y";
        /// <summary>
        /// WKID 4326, the geographic WGS 84 system. Geocoding results are requested in it, compared
        /// against it and projected into it.
        /// </summary>
        public static SpatialReference GCSSpatialReference = new SpatialReference(4326);
        public const string LocateAddressWorkflowId = "a6ef3fb1-0d21-414b-8a46-b01d484d8e10";
        public const string BCSWorkflowId = "d4d8368e-a14c-4fd5-9161-b050effb6abe";
        public const string BCSExternalColumnName = "ExtCol";
        public const string BCSEXternalColumnTypeAsString = "BusinessData";
        public const string DefualtEM4SPBdcNameSpace = "ESRI.ArcGIS.Mapping.SharePoint";
        public const string esriSharePointNamespace = "clr-namespace:ESRI.ArcGIS.Mapping.SharePoint.Client.Core;assembly=ESRI.ArcGIS.Mapping.SharePoint.Client.Core";
        public const string esriSharePointNamespacePrefix = "esriSharePoint";
        /// <summary>
        /// The type name the geocoder searches for to find a list's location field.
        /// </summary>
        public const string LocationOnMapCustomFieldTypeName = "ESRI.ArcGIS.Mapping.SharePoint.Location";
        public const string ShapeXFieldName = "ESRI.ArcGIS.Mapping.SharePoint.ShapeX";
        public const string ShapeYFieldName = "ESRI.ArcGIS.Mapping.SharePoint.ShapeY";
        public const double MinMapWidth = 200.0;
        public const double MaxMapWidth = 2000.0;
        public const double MapHeight = 400.0;
        public const double MapWidth = 400.0;
        /// <summary>
        /// Sent as the Referer header on each request built by AGOLWebRequestUtility.
        /// </summary>
        public const string ESRI_MAPS_FOR_SHAREPOINT_REFERER = "http://links.example/sharepoint";
        public const string SecureStoreServiceAppId = "AppId";
        public const string SecureStoreServiceAppSecret = "AppSecret";
        public const string SecureStoreServiceUserName = "UserName";
        public const string SecureStoreServiceUserPassword = "Password";
        public const string SecureStoreServiceAutoSignGuest = "AutoSignGuest";
        public const string SecureStoreServiceWorkflowAppDisplayName = "ArcGIS Maps For SharePoint Locate Workflow";
        /// <summary>
        /// The key in the stored credentials whose value must match the site's current ArcGIS
        /// connection; otherwise ConfigSettingsListPropertyStorage.GetCredentials returns null.
        /// </summary>
        public const string SecureStoreServiceArcGisConnection = "ArcGISConnection";

        public const string ConfigSettingsListPropertyAppName_old = "EsriWorkflowConfiguration";
        /// <summary>
        /// The root-folder property of the configuration settings list under which
        /// ConfigSettingsListPropertyStorage keeps the encrypted credentials.
        /// </summary>
        public const string ConfigSettingsListPropertyAppName = "esri_m4spconfig";
        public static Guid TermSetGroupId = new Guid("014fcc77-9f9b-4992-bd3a-b5fc8d6dfef2"); //Guid for the term-set-group 
        public static Guid TermSetId = new Guid("52fe38d8-23f2-48f5-b35a-ef065edcf0fd"); //Guid for M4SP term set 
        public const string TermSetGroupName = "Esri";
        public const string TermSetName = "M4SP";
        public const string AppId_Telemetry = "M4SP";
        public const string BucketName_Telemetry = "arcgis-m4sp";
        public const int Entries_Telemetry = 1;
        public const int Size_Telemetry = 500;
        public const int Days_Telemetry = 7;



        public const string RunWorkflow = "RunWorkflow";
        public const string SetCredentials = "SetCredentials";
        public const string ConfigLocationField = "ConfigLocationField";
    }
}
