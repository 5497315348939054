/*
 * Holds the names of the SharePoint lists, document libraries, columns, configuration files and
 * add-in packages used by the mapping feature. Many list and library names are paired with a
 * variant ending in _old that holds an alternate title. Values appear as consts, as static fields
 * and as get-only properties returning a literal.
 */
using System;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public static class ListConstants
    {
        /// <summary>
        /// A const is copied into every compiled caller, so a change here takes effect only after
        /// those callers are rebuilt.
        /// </summary>
        public const string LocationOnMapCustomFieldTypeName = "ESRI.ArcGIS.Mapping.SharePoint.Location";
        public const string ListID = "List";

        public const string BaseMapConfigList = "Esri Maps Base Maps";
        public const string BaseMapConfigList_old = "ArcGIS Mapping Base Maps";

        public const string LocationFieldsList = "Esri Maps Location Fields";
        public const string LocationFieldsList_old = "ArcGIS Mapping Location Fields";

        public const string ListLocationPropertiesList = "Esri Maps List Location Properties";
        public const string ListLocationPropertiesList_old = "ArcGIS Mapping List Location Properties";

        public const string LocatorConfigList = "Esri Maps Locators";
        public const string LocatorConfigList_old = "ArcGIS Mapping Locators";

        /// <summary>
        /// Only the _old name is defined for the geometry services list.
        /// </summary>
        public const string GeometryServiceList_old = "ArcGIS Mapping Geometry Services";

        public const string ConfigurationFilesSharedDocumentLibrary = "Esri Maps Configuration Files";
        public const string ConfigurationFilesSharedDocumentLibrary_old = "ArcGIS Mapping Configuration Files";


        public const string SymbolSharedDocumentLibrary = "Esri Maps Symbols";
        public const string SymbolSharedDocumentLibrary_old = "ArcGIS Mapping Symbols";
        /// <summary>
        /// The extensions list and the extension packs library have separate current names, but
        /// only one _old value.
        /// </summary>
        public const string ExtensionsList = "Esri Maps Extensions";
        public const string ExtensionsDocumentLibrary = "Esri Maps Extension Packs";
        public const string ExtensionsSharedDocumentLibrary_old = "ArcGIS Mapping Extensions";

        /// <summary>
        /// The same "URL" text is also held by SymbolsFileUrl, URL, LocatorConfigList_Url,
        /// GeometryServiceList_Url and ConnectionsList_Url; BaseMapConfigList_Url_Old differs only
        /// in case.
        /// </summary>
        public const string ExtensionsList_Url = "URL";


        public const string FrameworkFilesSharedDocumentLibrary = "ArcGIS Framework Files";

        public const string PrintingDocumentLibrary = "Esri Maps Printing Files";
        public const string PrintingDocumentLibrary_old = "ArcGIS Printing Files";

        public const string ConnectionsList = "Esri Maps Connections";
        public const string ConnectionsList_old = "ArcGIS Mapping Connections";

        public const string SymbolsDisplayName = "ArcGISSymbolsDisplayName";
        public const string SymbolsGeometryType = "ArcGISGeometryType";
        public const string SymbolsFileUrl = "URL";
        public const string SymbolsFileRef = "FileRef";
        public const string LinkToDocumentSPBuildInContentType = "Link to a Document";
        public const string BackupFileSurfix = "_backup";

        /// <summary>
        /// From here on, the names are static fields without readonly, so any code can reassign
        /// them at run time and later readers see the new value.
        /// </summary>
        public static string MAP_DOCUMENT_NAME = "MapWebPartStartupMapDocument.xaml";
        public static string DEFAULT_MAP_DOCUMENT_NAME = "DefaultConfiguration.xml";
        public static string DEFAULT_LAYOUT_DOCUMENT_NAME = "DefaultLayout.xaml";

        public static string DEFAULT_TOOLS_DOCUMENT_NAME = "DefaultTools.xml";
        public static string LOCATION_FIELD_MAP_DOCUMENT_NAME = "LocationOnMapStartupMapDocument.xaml";

        public static string DEFAULT_LINEAR_GRADIENT_BRUSHES_DOCUMENT_NAME = "DefaultLinearGradientBrushes.xaml";
        public static string HEAT_MAP_GRADIENT_BRUSHES_DOCUMENT_NAME = "HeatMapLinearGradientBrushes.xaml";
        public static string LOCATE_WORKFLOW_CONFIGURATION_NAME = "LocateWorkflowConfiguration.xml";

        public static string DEFAULT_ESRI_MAP_TOOLS_CONFIGURATION_NAME = "tool_collections.json.txt";

        public static string DEFAULT_ESRI_MAP_BEHAVIORS_CONFIGURATION_NAME = "behaviors.json.txt";

        public static String MEASURE_TOOL_XAP_NAME = "MeasureTool.AddIns.xap";
        public static String PRINT_TOOL_XAP_NAME = "PrintTool.AddIns.xap";
        public static String QUERY_RELATED_RECORDS_TOOL_XAP_NAME = "QueryRelatedRecords.AddIns.xap";
        public static String Title = "Title";
        public static String Description = "Description";
        public static String ThumbnailUrl = "ThumbnailUrl";
        public static String URL = "URL";
        public static String LinkTitle = "LinkTitle";
        public static string Custom = "Custom";
        public static string Name = "Name";
        /// <summary>
        /// These are display names, separate from the type name in
        /// LocationOnMapCustomFieldTypeName.
        /// </summary>
        public static String LocationOnMapDisplayName = "ArcGIS Maps Location";
        public static String LocationOnMapDisplayName_old = "ArcGIS Location";
        public static String BaseMapConfigList_DisplayName = "Display Name";
        public static String BaseMapConfigList_ThumbnailImage = "Thumbnail Image";
        /// <summary>
        /// The base map type and URL columns each have an old and a current title; the URL pair is
        /// "Url" and "Map Service URL".
        /// </summary>
        public static String BaseMapConfigList_BaseMapType_Old = "BaseMap Type";
        public static String BaseMapConfigList_BaseMapType = "Base Map Type";
        public static String BaseMapConfigList_Url_Old = "Url";
        public static String BaseMapConfigList_Url = "Map Service URL";

        public static string ConfigurationSettingList = "Esri Maps Configuration Settings";
        public static string SecurityList = "EsriInternalStorage";

        // geocode workflow
        public static Guid GeocodeWorkflowBaseId = new Guid("{A2E22F46-D4FC-4C09-A590-B975D9772A1F}");

        /// <summary>
        /// Computed once during type initialization by putting SharepointUtils.GetHivePrefix()
        /// after /_layouts/; an empty prefix gives /_layouts/ESRI.ArcGIS.Mapping.SharePoint. If
        /// that call throws, the first read of a static field of ListConstants fails with a
        /// TypeInitializationException.
        /// </summary>
        public static String EsriMapsWebRootPath = String.Format("/_layouts/{0}ESRI.ArcGIS.Mapping.SharePoint", SharepointUtils.GetHivePrefix());

        /// <summary>
        /// The properties from here return fixed column titles, and each call yields the same
        /// literal.
        /// </summary>
        public static string LocationFieldsList_LocationParameter
        {
            get { return "Location Parameter"; }
        }

        public static string LocationFieldsList_Aliases
        {
            get { return "Aliases"; }
        }

        public static string ListLocationPropertiesList_PermittedUsers
        {
            get { return @"Permitted Auto Address Match Users"; }
        }
        public static string ListLocationPropertiesList_AllowAnonymous
        {
            get { return @"Allow Anonymous Address Matching"; }
        }

        public static string ListLocationPropertiesList_Locator
        {
            get { return @"Locator"; }
        }

        public static string ListLocationPropertiesList_LocateByAddress
        {
            get { return @"Locate By Address"; }
        }

        public static string ListLocationPropertiesList_AddressMapping
        {
            get { return @"Address Mapping"; }
        }

        public static string ListLocationPropertiesList_CoordinateMapping
        {
            get { return @"Coordinate Mapping"; }
        }

        /// <summary>
        /// The zoom member maps to the column titled Zoom Width, and the tolerance member below
        /// maps to Search Tolerance.
        /// </summary>
        public static string ListLocationPropertiesList_ZoomFactor
        {
            get { return @"Zoom Width"; }
        }

        public static string ListLocationPropertiesList_ToleranceFactor
        {
            get { return @"Search Tolerance"; }
        }
        public static string ListLocationPropertiesList_ItemLimit
        {
            get { return @"Item Limit"; }
        }

        /// <summary>
        /// "Display Name" is also returned by BaseMapConfigList_DisplayName and
        /// SymbolsList_DisplayName; the member names tell them apart, while the column titles are
        /// the same.
        /// </summary>
        public static string LocatorConfigList_DisplayName
        {
            get { return @"Display Name"; }
        }
        public static string LocatorConfigList_LocatorType
        {
            get { return @"Locator Type"; }
        }

        public static string LocatorConfigList_Url
        {
            get { return @"URL"; }
        }
        public static string LocatorConfigList_Description
        {
            get { return @"Description"; }
        }
        public static string LocatorConfigList_IsDefault
        {
            get { return @"Is Default"; }
        }
        public static string LocatorConfigList_AddressFields
        {
            get { return @"Address Fields"; }
        }

        public static string GeometryServiceList_Url
        {
            get { return @"URL"; }
        }

        public static string ConfigurationSettingList_Value
        {
            get { return @"Value"; }
        }

        /// <summary>
        /// Unlike its neighbors, this returns a description sentence, not a column title.
        /// </summary>
        public static string SymbolsList_Description
        {
            get { return "List of symbol configuration files"; }
        }
        public static string SymbolsList_Name
        {
            get { return @"Name"; }
        }
        public static string SymbolsList_Path
        {
            get { return @"Path"; }
        }
        public static string SymbolsList_DisplayName
        {
            get { return @"Display Name"; }
        }
        public static string SymbolsList_GeometryType
        {
            get { return @"Geometry Type"; }
        }
        public static string ConnectionsList_Url
        {
            get { return @"URL"; }
        }

        public static string ConnectionsList_Name
        {
            get { return @"Name"; }
        }
        /// <summary>
        /// The connection type column is titled Server.
        /// </summary>
        public static string ConnectionsList_ConnectionType
        {
            get { return @"Server"; }
        }
        public static String Point
        {
            get { return "Point"; }
        }
        public static String Polyline
        {
            get { return "Polyline"; }
        }
        public static String Polygon
        {
            get { return "Polygon"; }
        }

        public static String LinkToDocumentCustomContentType
        {
            get { return @"Link To Symbols Document"; }
        }

        /// <summary>
        /// A static field like the names above, so it can be reassigned at run time.
        /// </summary>
        public static string ArcGISConnection = @"http://www.arcgis.com";
    }
}
