using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Text; 

using ESRI.ArcGIS.Client.Geometry; 
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents the picking rules used to read pixel values within an ArcGIS mosaic dataset.
    /// </summary>
    [DataContract]
    public sealed class MosaicRule
    {
        /// <summary>
        /// Gets or sets the mosaic method.
        /// </summary>
        [DataMember(Name = "mosaicMethod", EmitDefaultValue = false)]
        public string MosaicMethod { get; set; }
        [DataMember(Name = "where", EmitDefaultValue = false)] 
        public string Where { get; set; }
        /// <summary>
        /// Gets or sets the sort field of the mosaic rule.
        /// </summary>
        [DataMember(Name = "sortField", EmitDefaultValue = false)]
        public string SortField { get; set; }
        /// <summary>
        /// Gets or sets the sort value of the mosaic rule.
        /// </summary>
        [DataMember(Name = "sortValue", EmitDefaultValue = false)]
        public object SortValue { get; set; }
        /// <summary>
        /// Gets or sets whether to sort in ascending order.
        /// </summary>
        [DataMember(Name = "ascending", EmitDefaultValue = false)]
        public bool Ascending { get; set; }
        /// <summary>
        /// Gets or sets the list of Raster ID attribute field values that is used to lock and only use rasters with these field values.
        /// </summary>
        [DataMember(Name = "lockRasterIds", EmitDefaultValue = false)]
        [TypeConverter(typeof(StringToInt32ArrayConverter))]
        public int[] LockRasterIds { get; set; }
        /// <summary>
        /// Gets or sets the viewpoint (Look From location) for 'View from location' mosaic rule. 
        /// </summary>
        [DataMember(Name = "viewpoint", EmitDefaultValue = false)]
        public MapPoint Viewpoint { get; set; }
        /// <summary>
        /// Gets or sets the list of objectIDs of the selected images to be used for the 'selectedItems' or 'viewSelectedItems' mosaic rule.
        /// </summary>
        [DataMember(Name = "fids", EmitDefaultValue = false)]
        [TypeConverter(typeof(StringToInt32ArrayConverter))]
        public int[] FIDs { get; set; }
        /// <summary>
        /// Gets or sets the mosaic operation for combining the overlapping pixel values of the individual rasters.
        /// </summary>
        [DataMember(Name = "mosaicOperation", EmitDefaultValue = false)]
        public string MosaicOperation { get; set; }
        /// <summary>
        /// Gets the Json string representing the current mosaic rule.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            
            using (JsonWriter jw = new JsonWriter(sw))
            {
                jw.StartObject();
                // mosaicMethod is always written first, so each following property is appended
                // with a leading comma.
                jw.WriteProperty("mosaicMethod", MosaicMethod);
                if (!string.IsNullOrEmpty(Where))
                    jw.AppendProperty("where", Where, true);
                // Sorting needs both a field and a value; if either is missing, ascending is also
                // left out, whatever its setting.
                if (!string.IsNullOrEmpty(SortField) && SortValue != null)
                {
                    jw.AppendProperty("sortField", SortField, true);
                    jw.AppendProperty("sortValue", SortValue, true);
                    jw.AppendProperty("ascending", Ascending, true);
                }

                if (LockRasterIds != null)
                    jw.AppendProperty("lockRasterIds", LockRasterIds, true);

                if (Viewpoint != null)
                {
                    // The spatial reference is included only when the point has one. An empty
                    // result leaves out the viewpoint key completely, so the object stays valid.
                    var points = ArcGISJsonWriter.PointToJson(Viewpoint, Viewpoint.SpatialReference != null);
                    if (!string.IsNullOrEmpty(points))
                    {
                        jw.StartAppendProperty("viewpoint");
                        jw.WriteJsonValue(points);
                    } 
                }

                if (FIDs != null)
                    jw.AppendProperty("fids", FIDs , true);

                if (!string.IsNullOrEmpty(MosaicOperation))
                    jw.AppendProperty("mosaicOperation", MosaicOperation, true);

                jw.EndObject();
            }

            return sb.ToString();
        }
    }  
}
