/*
 * Holds a map or image service's JSON description as a data contract, with one property per key
 * named in its DataMember attribute and nested contracts for catalog fields and the service's time
 * span. Map and image services share the class, so each instance is filled only with the keys its
 * own service sends. The two nested classes turn raw values into the library's own types:
 * ServiceField.ToField builds a Field from a dictionary, and ServiceTimeInfo.AsInterval builds a
 * TimeExtent by adding millisecond offsets to MapService.Epoch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.FeatureService;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Services
{
    /// <summary>
    /// The description of a map or image service, read from "{service}?f=json". Members the
    /// service does not send keep their defaults: null, 0, false.
    /// </summary>
    [DataContract]
    internal class MapServiceInfo
    {
        /// <summary>
        /// Read as a double, so a version such as 10.1 keeps its fraction; when absent it reads as
        /// 0.
        /// </summary>
        [DataMember(Name = "currentVersion")]
        public double CurrentVersion { get; set; }

        [DataMember(Name = "serviceDescription")]
        public string ServiceDescription { get; set; }

        [DataMember(Name = "mapName")]
        public string MapName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "copyrightText")]
        public string CopyrightText { get; set; }

        /// <summary>
        /// Kept as the single string the service sends; nothing here splits it into separate
        /// capabilities.
        /// </summary>
        [DataMember(Name = "capabilities")]
        public string Capabilities { get; set; }

        [DataMember(Name = "supportedImageFormatTypes")]
        public string SupportedImageFormatTypes { get; set; }

        [DataMember(Name = "units")]
        public string Units { get; set; }

        /// <summary>
        /// Null, not empty, when the service sends no layers key; the same holds for Tables, so
        /// check before iterating either.
        /// </summary>
        [DataMember(Name = "layers")]
        public Layer[] Layers { get; set; }

        [DataMember(Name = "tables")]
        public Table[] Tables { get; set; }

        [DataMember(Name = "spatialReference")]
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// A plain bool, so a service that omits the key cannot be told apart from one that sends
        /// false.
        /// </summary>
        [DataMember(Name = "singleFusedMapCache")]
        public bool SingleFusedMapCache { get; set; }

        [DataMember(Name = "tileInfo")]
        public TileInfo TileInfo { get; set; }

        [DataMember(Name = "tileServers")]
        public string[] TileServers { get; set; }

        [DataMember(Name = "initialExtent")]
        public Envelope InitialExtent { get; set; }

        [DataMember(Name = "fullExtent")]
        public Envelope FullExtent { get; set; }

        [DataMember(Name = "extent")]
        public Envelope Extent { get; set; }

        /// <summary>
        /// Nullable, unlike MaxRecordCount, so a missing scale limit stays null instead of reading
        /// as 0.
        /// </summary>
        [DataMember(Name = "minScale")]
        public double? MinScale { get; set; }

        [DataMember(Name = "maxScale")]
        public double? MaxScale { get; set; }

        [DataMember(Name = "supportsDynamicLayers")]
        public bool SupportsDynamicLayers { get; set; }

        /// <summary>
        /// When absent this reads as 0, the same as a limit of zero, so a caller has to decide
        /// which of the two it means.
        /// </summary>
        [DataMember(Name = "maxRecordCount")]
        public int MaxRecordCount { get; set; }

        [DataMember(Name = "timeInfo")]
        public ServiceTimeInfo TimeInfo { get; set; }

        // Image services
        [DataMember(Name = "bandCount")]
        public int BandCount { get; set; }

        /// <summary>
        /// The pixel sizes are nullable, so a service that sends neither leaves them null rather
        /// than 0.
        /// </summary>
        [DataMember(Name = "pixelSizeX")]
        public double? PixelSizeX { get; set; }

        [DataMember(Name = "pixelSizeY")]
        public double? PixelSizeY { get; set; }

        [DataMember(Name = "serviceDataType")]
        public string ServiceDataType { get; set; }

        /// <summary>
        /// The four statistics arrays are kept as sent; their lengths are not checked against
        /// BandCount or against each other.
        /// </summary>
        [DataMember(Name = "minValues")]
        public double[] MinValues { get; set; }

        [DataMember(Name = "maxValues")]
        public double[] MaxValues { get; set; }

        [DataMember(Name = "meanValues")]
        public double[] MeanValues { get; set; }

        [DataMember(Name = "stdvValues")]
        public double[] StdvValues { get; set; }

        [DataMember(Name = "objectIdField")]
        public string ObjectIdField { get; set; }

        [DataMember(Name = "fields")]
        public ServiceField[] Fields { get; set; }

        [DataMember(Name = "defaultMosaicMethod")]
        public string DefaultMosaicMethod { get; set; }

        /// <summary>
        /// The JSON key is allowedMosaicMethods while the property is named AllowMosaicMethods;
        /// match the JSON by the key.
        /// </summary>
        [DataMember(Name = "allowedMosaicMethods")]
        public string AllowMosaicMethods { get; set; }

        [DataMember(Name = "sortField")]
        public string SortField { get; set; }

        /// <summary>
        /// Typed object because the JSON type of the sort value is not fixed; whatever the
        /// serializer produces for it is kept.
        /// </summary>
        [DataMember(Name = "sortValue")]
        public object SortValue { get; set; }

        [DataMember(Name = "mosaicOperator")]
        public string MosaicOperator { get; set; }

        [DataMember(Name = "defaultCompressionQuality")]
        public string DefaultCompressionQuality { get; set; }

        [DataMember(Name = "defaultResamplingMethod")]
        public string DefaultResamplingMethod { get; set; }

        /// <summary>
        /// This and the image size and count limits below read as 0 when the service omits them.
        /// </summary>
        [DataMember(Name = "maxImageHeight")]
        public int MaxImageHeight { get; set; }

        [DataMember(Name = "maxImageWidth")]
        public int MaxImageWidth { get; set; }

        [DataMember(Name = "maxDownloadImageCount")]
        public int MaxDownloadImageCount { get; set; }

        [DataMember(Name = "maxMosaicImageCount")]
        public int MaxMosaicImageCount { get; set; }

        /// <summary>
        /// Nullable, unlike HasHistograms and the other flags below, so an absent key stays null
        /// instead of false.
        /// </summary>
        [DataMember(Name = "allowRasterFunction")]
        public bool? AllowRasterFunction { get; set; }

        [DataMember(Name = "rasterFunctionInfos")]
        public RasterFunctionInfo[] RasterFunctionInfos { get; set; }

        [DataMember(Name = "rasterTypeInfos")]
        public RasterTypeInfo[] RasterTypeInfos { get; set; }

        [DataMember(Name = "mensurationCapabilities")]
        public string MensurationCapabilities { get; set; }

        [DataMember(Name = "hasHistograms")]
        public bool HasHistograms { get; set; }

        [DataMember(Name = "hasColormap")]
        public bool HasColormap { get; set; }

        [DataMember(Name = "hasRasterAttributeTable")]
        public bool HasRasterAttributeTable { get; set; }

        [DataMember(Name = "editFieldsInfo")]
        public EditFieldsInfo EditFieldsInfo { get; set; }

        [DataMember(Name = "ownershipBasedAccessControlForRasters")]
        public OwnershipBasedAccessControl OwnershipBasedAccessControl { get; set; }

        /// <summary>
        /// A field of an image service's catalog, as the service describes it.
        /// </summary>
        [DataContract]
        internal class ServiceField
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "type")]
            public string Type { get; set; }

            [DataMember(Name = "alias")]
            public string Alias { get; set; }

            /// <summary>
            /// Nullable so that a field sent without a length can be told apart from one of length
            /// 0.
            /// </summary>
            [DataMember(Name = "length")]
            public int? Length { get; set; }

            /// <summary>
            /// Reads the field as a feature layer's field is read, so the type names agree.
            /// </summary>
            public Field ToField()
            {
                // Name, type and alias are always added, holding null when the service omitted
                // them, so Field.FromDictionary receives those nulls as values.
                var dictionary = new Dictionary<string, object> { { "name", Name }, { "type", Type }, { "alias", Alias } };
                // Length is added only when it was sent, so an absent length is missing from the
                // dictionary instead of being present as null.
                if (Length.HasValue)
                    dictionary.Add("length", Length.Value);
                return Field.FromDictionary(dictionary);
            }
        }

        /// <summary>
        /// The time a service's data covers: "timeExtent" holds the start and end in milliseconds
        /// since 1970.
        /// </summary>
        [DataContract]
        internal class ServiceTimeInfo
        {
            /// <summary>
            /// Nullable elements let a JSON null at either end be kept and then checked by
            /// AsInterval.
            /// </summary>
            [DataMember(Name = "timeExtent")]
            public long?[] TimeExtent { get; set; }

            /// <summary>
            /// The extent from start to end, or null when the service gives no start or no end.
            /// </summary>
            public TimeExtent AsInterval()
            {
                // A null array, a single element or a null at either end all give null, and
                // elements after the second are ignored. For [0, 86400000] the result runs from
                // Epoch to Epoch plus 86,400,000 milliseconds, one day later.
                if (TimeExtent == null || TimeExtent.Length < 2 || TimeExtent[0] == null || TimeExtent[1] == null)
                    return null;
                return new TimeExtent(MapService.Epoch.AddMilliseconds(TimeExtent[0].Value), MapService.Epoch.AddMilliseconds(TimeExtent[1].Value));
            }
        }
    }
}
