using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// How a location column finds its items' places: the item columns that make up the address
    /// (or the place name), the locator or lookup layer, and the columns the coordinates or the
    /// shape are written to. Kept as JSON in the field's LocationFieldConfiguration schema
    /// attribute; the hosted configuration page writes the same JSON. Setting a property raises
    /// PropertyChanged.
    /// </summary>
    [DataContract]
    public class LocationFieldConfiguration : INotifyPropertyChanged
    {
        private AddressFieldsMapping addressFieldsMapping;
        private CoordinateFieldsMapping coordinateFieldsMapping;
        private ShapeFieldMapping shapeFieldMapping;
        private LocatorInfo locatorInfo;
        private PlaceNameLookupInfo placeNameLookupInfo;
        private string geometryServiceUrl;
        private bool createFieldsAutomatically;
        private double mapWidth;
        private double mapHeight;

        public LocationFieldConfiguration()
        {
            SetDefaults(default(StreamingContext));
        }

        /// <summary>
        /// JSON without these members keeps an empty mapping and the default map size.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            addressFieldsMapping = new AddressFieldsMapping();
            mapWidth = SPConstants.MapWidth;
            mapHeight = SPConstants.MapHeight;
        }

        /// <summary>
        /// Locator address field (or lookup field) to item column.
        /// </summary>
        [DataMember]
        public AddressFieldsMapping AddressFieldsMapping { get { return addressFieldsMapping; } set { Set(ref addressFieldsMapping, value); } }

        [DataMember]
        public CoordinateFieldsMapping CoordinateFieldsMapping { get { return coordinateFieldsMapping; } set { Set(ref coordinateFieldsMapping, value); } }

        [DataMember]
        public ShapeFieldMapping ShapeFieldMapping { get { return shapeFieldMapping; } set { Set(ref shapeFieldMapping, value); } }

        [DataMember]
        public LocatorInfo LocatorInfo { get { return locatorInfo; } set { Set(ref locatorInfo, value); } }

        [DataMember]
        public PlaceNameLookupInfo PlaceNameLookupInfo { get { return placeNameLookupInfo; } set { Set(ref placeNameLookupInfo, value); } }

        /// <summary>
        /// Projects candidates that the locator returns in another spatial reference than WGS 84.
        /// </summary>
        [DataMember]
        public string GeometryServiceUrl { get { return geometryServiceUrl; } set { Set(ref geometryServiceUrl, value); } }

        [DataMember]
        public bool CreateFieldsAutomatically { get { return createFieldsAutomatically; } set { Set(ref createFieldsAutomatically, value); } }

        /// <summary>
        /// The size in pixels of the map in the item forms.
        /// </summary>
        [DataMember]
        public double MapWidth { get { return mapWidth; } set { Set(ref mapWidth, value); } }

        [DataMember]
        public double MapHeight { get { return mapHeight; } set { Set(ref mapHeight, value); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Address field name to the column holding it, as a JSON object, e.g. {"Address":"Street","City":"Town"}.
    /// </summary>
    public class AddressFieldsMapping : Dictionary<string, string>
    {
        /// <summary>
        /// True when at least one address field is mapped to a column ("-None-" maps to none).
        /// </summary>
        public bool IsConfigured
        {
            get { return this.Any(mapping => mapping.Key != SPConstants.None && !string.IsNullOrEmpty(mapping.Value) && mapping.Value != SPConstants.None); }
        }
    }

    /// <summary>
    /// The columns the longitude and latitude (WGS 84) are written to.
    /// </summary>
    [DataContract]
    public class CoordinateFieldsMapping
    {
        [DataMember]
        public string XCoordinateFieldName { get; set; }

        [DataMember]
        public string YCoordinateFieldName { get; set; }
    }

    /// <summary>
    /// The column the geometry JSON is written to, and the kind of geometry it holds.
    /// </summary>
    [DataContract]
    public class ShapeFieldMapping
    {
        [DataMember]
        public string ShapeFieldName { get; set; }

        [DataMember]
        public GeometryType GeometryType { get; set; }
    }
}
