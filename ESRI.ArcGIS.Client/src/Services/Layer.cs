using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Services
{
    /// <summary>
    /// <para>REST Legend layer definition</para>
    /// <para>Used by <see cref="ESRI.ArcGIS.Client.Tasks.ServiceInfo"/> to generate a legend.</para>
    /// </summary>
    [DataContract]
    internal class Layer
    {
        /// <summary>
        /// Gets or sets the layer ID.
        /// </summary>
        /// <value>The layer ID.</value>
        [DataMember(Name = "id")]
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets the name of the layer.
        /// </summary>
        /// <value>The name of the layer.</value>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the layer is visible by default.
        /// </summary>
        /// <value><c>true</c> if the layer is visible by default; otherwise, <c>false</c>.</value>
        [DataMember(Name = "defaultVisibility")]
        public bool DefaultVisibility { get; set; }

        /// <summary>
        /// Gets or sets the sub layer IDs.
        /// </summary>
        /// <value>The sub layer IDs.</value>
        [DataMember(Name = "subLayerIds")]
        public int[] SubLayerIds { get; set; }

        /// <summary>
        /// Gets or sets the minimum scale that the layer will draw _from_.
        /// The layer will draw when <c>minScale</c> is lower than the map scale.
        /// </summary>
        /// <value>The minimum scale.</value>
        [DataMember(Name = "minScale")]
        public double MinScale { get; set; }
        /// <summary>
        /// Gets or sets the maximum scale that the layer will draw _until_.
        /// The layer will draw when <c>maxScale</c> is higher than the map scale.
        /// </summary>
        /// <value>The maximum scale.</value>
        [DataMember(Name = "maxScale")]
        public double MaxScale { get; set; }
    }
}
