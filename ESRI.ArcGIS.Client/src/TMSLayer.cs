using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Class representing a service layer.
    /// </summary>
    public class LayerInfo
    {
        /// <summary>
        /// Specifies the ID of the service layer
        /// This value can be supplied to the ESRI.ArcGIS.Client.MapServiceLayer.VisibleLayers collection.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Specifies the name of the service layer.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Specifies if the service layer is layer is visible.
        /// </summary>
        public bool DefaultVisibility { get; set; }

        /// <summary>
        /// Specifies the IDs for all sub-layers declared for this map service layer.
        /// </summary>
        public int[] SubLayerIds { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayerInfo"/> class.
        /// </summary>
        public LayerInfo()
        { }

        /// <summary>
        /// Specifies the minimum scale that the service layer is visible at.
        /// </summary>
        public double MinScale { get; set; }

        /// <summary>
        /// Specifies the maximum scale that the service layer is visible at.
        /// </summary>
        public double MaxScale { get; set; }

        /// <summary>
        /// Internal constructor that copies every field, so DynamicLayerInfo can be built from an
        /// existing LayerInfo or from fixed defaults.
        /// </summary>
        internal LayerInfo(int id, string name, bool defaultVisibility, int[] subLayerIds, double minScale, double maxScale)
        {
            this.ID = id;
            this.Name = name;
            this.DefaultVisibility = defaultVisibility;
            // The array reference is shared with the caller, not copied.
            this.SubLayerIds = subLayerIds;
            this.MinScale = minScale;
            this.MaxScale = maxScale;
        }
    }

    /// <summary>
    /// Represents a collection of DynamicLayerInfo instances to be related to a specified 
    /// ESRI.ArcGIS.Client.DynamicLayer instance.
    /// </summary>
    public sealed class DynamicLayerInfoCollection : System.Collections.ObjectModel.ObservableCollection<DynamicLayerInfo>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicLayerInfoCollection"/> class.
        /// </summary>
        public DynamicLayerInfoCollection()
        { }
    }

    /// <summary>
    /// Describes the properties of a layer to be used by ESRI.ArcGIS.Client.DynamicLayer.
    /// For each layer or table defined in the ESRI.ArcGIS.Client.DynamicLayer.DynamicLayerInfos
    /// property, you can specify the geometry and attributes of that layer from a different 
    /// map service or from a data file you specify.
    /// </summary>
    public sealed class DynamicLayerInfo : LayerInfo
    {
        /// <summary>
        /// Initializes a new DynamicLayerInfo object based on the given LayerInfo.
        /// </summary>
        /// <param name="layerInfo">A ESRI.ArcGIS.Client.LayerInfo instance.</param>
        public DynamicLayerInfo(LayerInfo layerInfo)
            : base(layerInfo.ID, layerInfo.Name, layerInfo.DefaultVisibility, layerInfo.SubLayerIds, layerInfo.MinScale, layerInfo.MaxScale)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicLayerInfo"/> class.
        /// </summary>
        public DynamicLayerInfo()
            : base(-1, null, true, null, double.MaxValue, 0)
        { }

        /// <summary>
        /// Specifies the source of the layer's data.
        /// </summary>
        public LayerSource Source { get; set; }
    }
}
