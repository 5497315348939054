using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Specifies the source of a dynamically-generated map layer.
    /// </summary>
    public abstract class LayerSource
    {
        /// <summary>
        /// The internal constructor keeps subclasses inside this assembly, so LayerSource is
        /// limited to the kinds defined here.
        /// </summary>
        internal LayerSource() { }

        /// <summary>
        /// Returns a JSON string representation of this LayerSource.
        /// </summary>
        /// <returns></returns>
        public abstract string ToJson();
    }

    /// <summary>
    /// Specifies a dynamically-generated map layer derived from an existing map or feature service layer.
    /// </summary>
    public sealed class LayerMapSource : LayerSource
    {
        /// <summary>
        /// Creates an instance of a LayerMapSource class.
        /// </summary>
        public LayerMapSource() { }

        /// <summary>
        /// Gets or sets the Layer unique identifier to use as the data source. 
        /// </summary>
        public int MapLayerID { get; set; }
        /// <summary>
        /// Gets or sets the gdb version to use as the data source. 
        /// Do not set this property if the default version is desired.
        /// </summary>
        public string GdbVersion { get; set; }

        /// <summary>
        /// Returns a JSON string representation of this LayerSource.
        /// </summary>
        /// <returns></returns>
        public override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"type\":\"mapLayer\"");
            // The id is always written, so an unset MapLayerID is sent as 0.
            sb.AppendFormat(",\"mapLayerId\":{0}", this.MapLayerID);
            // gdbVersion is left out when empty, which leaves the data source on its default
            // version.
            if (!string.IsNullOrEmpty(GdbVersion))
                sb.AppendFormat(",\"gdbVersion\":\"{0}\"", JsonWriter.EncodeString(GdbVersion));
            sb.Append("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Specifies a dynamically-generated map layer from a data source or joined data sources.
    /// </summary>
    public sealed class LayerDataSource : LayerSource
    {
        /// <summary>
        /// Creates an instance of a LayerDataSource class.
        /// </summary>
        public LayerDataSource()
        {
            // Starts with an empty list so Fields can be filled without first assigning one.
            Fields = new List<Field>();
        }
        /// <summary>
        /// Gets or sets the data source of the dynamically-generated LayerDataSource. 
        /// </summary>
        public ESRI.ArcGIS.Client.DataSource DataSource { get; set; }

        /// <summary>
        /// Gets or sets the fields information. 
        /// </summary>
        public List<Field> Fields { get; set; }
        /// <summary>
        /// Returns a JSON string representation of this LayerSource.
        /// </summary>
        /// <returns></returns>
        public override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"type\":\"dataLayer\"");
            // DataSource must be set before calling, since it is dereferenced here with no null
            // check.
            sb.AppendFormat(",\"dataSource\":{0}", this.DataSource.ToJson());

            // With no fields, the "fields" key is left out rather than written as an empty array.
            if (Fields != null && Fields.Count() > 0)
            {
                sb.Append(",\"fields\":[");
                int i = 0;
                foreach (Field field in Fields)
                {
                    // Only entries after the first get a leading comma, keeping the array valid
                    // JSON.
                    sb.AppendFormat("{0}", ((i > 0) ? ",{" : "{"));
                    // If Name is empty, the alias is written with a leading comma directly after
                    // "{".
                    if (!string.IsNullOrEmpty(field.Name))
                        sb.AppendFormat("\"name\":\"{0}\"", field.Name);
                    if (!string.IsNullOrEmpty(field.Alias))
                        sb.AppendFormat(",\"alias\":\"{0}\"", field.Alias);
                    sb.Append("}");
                    i++;
                }
                sb.Append("]");
            }
            sb.Append("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Specifies the source of a dynamically-generated database table data.
    /// </summary>
    public abstract class DataSource
    {
        /// <summary>
        /// The internal constructor keeps subclasses inside this assembly.
        /// </summary>
        internal DataSource() { }

        /// <summary>
        /// Returns a JSON string representation of this DataSource.
        /// </summary>
        /// <returns></returns>
        public abstract string ToJson();
    }

    /// <summary>
    /// Specifies a database table as the source of a dynamically-generated map layer.
    /// </summary>
    public sealed class TableDataSource : DataSource
    {
        /// <summary>
        /// Creates an instance of a TableDataSource class.
        /// </summary>
        public TableDataSource() { }

        /// <summary>
        /// Gets or sets the workspaceId - This is the moniker name of the geodatabase.
        /// It is the key of the workspaceFactoryProps section of a MapServer's MapServerinfo.xml.
        /// 
        /// If there are multiple databases listed in the MapServerInfo.xml, they must each have unique monikers.
        /// </summary>
        public string WorkspaceID { get; set; }
        /// <summary>
        /// Gets or sets the name of a table or feature class in the gdb workspace. 
        /// </summary>
        public string DataSourceName { get; set; }
        /// <summary>
        /// Gets or sets the gdb version to use as the data source. 
        /// Do not set this property if the default version is desired.
        /// </summary>
        public string GdbVersion { get; set; }

        /// <summary>
        /// Returns a JSON string representation of this DataSource.
        /// </summary>
        /// <returns></returns>
        public override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"type\":\"table\"");
            // WorkspaceID and DataSourceName go out as written, unlike GdbVersion, which is passed
            // through EncodeString.
            sb.AppendFormat(",\"workspaceId\":\"{0}\"", this.WorkspaceID);
            sb.AppendFormat(",\"dataSourceName\":\"{0}\"", this.DataSourceName);
            if (!string.IsNullOrEmpty(GdbVersion))
                sb.AppendFormat(",\"gdbVersion\":\"{0}\"", JsonWriter.EncodeString(GdbVersion));
            sb.Append("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Specifies a query as the source of a dynamically-generated map layer.
    /// </summary>
    public sealed class QueryDataSource : DataSource
    {
        /// <summary>
        /// Creates an instance of a QueryDataSource class.
        /// </summary>
        public QueryDataSource() { }

        /// <summary>
        /// Gets or sets the workspaceId - This is the moniker name of the geodatabase.
        /// It is the key of the workspaceFactoryProps section of a MapServer's MapServerinfo.xml.
        /// If there are multiple databases listed in the MapServerInfo.xml, they must each have unique monikers.
        /// </summary>
        public string WorkspaceID { get; set; }
        /// <summary>
        /// Gets or sets the database sql query that identifies specific tables within the database. 
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the object ID field names for this query. 
        /// If the resulting query does not have an objectID field, a unique objectID field Name or Names must be provided. 
        /// If the specification of a query yields a non-spatial table, set the geometryType and oidFields attributes to null.
        /// </summary>
        [TypeConverter(typeof(StringToStringArrayConverter))]
        public String[] OIDFields { get; set; }
        /// <summary>
        /// Gets or sets the geometry type for this query. If the query specifies a spatial table, set only the fields attributes to null.
        /// </summary>
        public GeometryType? GeometryType { get; set; }
        /// <summary>
        /// Gets or sets the spatial reference of this query. This is only required if geometryType is specified. 
        /// </summary>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// Returns a JSON string representation of this DataSource.
        /// </summary>
        /// <returns></returns>
        public override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"type\":\"queryTable\"");
            // Only double quotes are escaped here; WorkspaceID and Query must not be null, or
            // Replace throws.
            sb.AppendFormat(",\"workspaceId\": \"{0}\"", this.WorkspaceID.Replace("\"", "\\\""));
            sb.AppendFormat(",\"query\": \"{0}\"", Query.Replace("\"", "\\\""));

            // A null OIDFields leaves the key out; otherwise the names are sent as one
            // comma-separated string, for example ["A","B"] becomes "A,B".
            if (OIDFields != null)
                sb.AppendFormat(",\"oidFields\": \"{0}\"", string.Join(",", OIDFields).Replace("\"", "\\\""));

            // The spatial reference is sent only together with a geometry type; a SpatialReference
            // without GeometryType is never written.
            if (GeometryType.HasValue)
            {
                // The enum name gets a prefix, so a value named Point is written as
                // "esriGeometryPoint".
                sb.AppendFormat(",\"geometryType\": \"esriGeometry{0}\"", GeometryType.Value);
                if (SpatialReference != null)
                    sb.AppendFormat(",\"spatialReference\": {0}", this.SpatialReference.ToJson());
            }
            sb.Append("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Specifies a spatial or non-spatial join as the source 
    /// of a dynamically-generated map layer.
    /// </summary>
    /// <remarks>
    /// The join type controls what database table data and features are returned.
    /// To control field names, use the LayerDataSource Fields property.
    /// </remarks>
    public sealed class JoinDataSource : DataSource
    {
        /// <summary>
        /// Creates an instance of a JoinDataSource class.
        /// </summary>
        public JoinDataSource() { }

        /// <summary>
        /// Gets or sets the left table in the join. This is the source which will be used as the core with which to join.
        /// </summary>
        public LayerSource LeftTableSource { get; set; }

        /// <summary>
        /// Gets or sets the right table in the join. This is the source that will be joined to the left table.
        /// </summary>
        public LayerSource RightTableSource { get; set; }

        /// <summary>
        /// Gets or sets the attribute used to join the left table to the right table.
        /// </summary>
        public string LeftTableKey { get; set; }

        /// <summary>
        /// Gets or sets the attribute used to join the right table to the left table.
        /// </summary>
        public string RightTableKey { get; set; }

        /// <summary>
        /// Gets or sets the type of join to perform.
        /// </summary>
        public JoinType JoinType { get; set; }

        /// <summary>
        /// Returns a JSON string representation of this DataSource.
        /// </summary>
        /// <returns></returns>
        public override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"type\":\"joinTable\"");
            // Both sides must be set; each one is serialized with its own ToJson, so a source can
            // be nested inside a join.
            sb.AppendFormat(",\"leftTableSource\":{0}", LeftTableSource.ToJson());
            sb.AppendFormat(",\"rightTableSource\":{0}", RightTableSource.ToJson());
            sb.AppendFormat(",\"leftTableKey\": \"{0}\"", this.LeftTableKey);
            sb.AppendFormat(",\"rightTableKey\": \"{0}\"", this.RightTableKey);
            // The enum name gets an "esri" prefix, so the JoinType member names must match the
            // server's suffixes.
            sb.AppendFormat(",\"joinType\": \"esri{0}\"", this.JoinType);
            sb.Append("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Specifies a raster layer as the source 
    /// of a dynamically-generated map layer.
    /// </summary>
    public sealed class RasterDataSource : DataSource
    {
        /// <summary>
        /// Creates an instance of a RasterDataSource class.
        /// </summary>
        public RasterDataSource() { }

        /// <summary>
        /// Gets or sets the workspaceId - This is the name of the workspace.
        /// Use CatalogQueryTask to get this information.
        /// </summary>
        public string WorkspaceID { get; set; }
        /// <summary>
        /// Gets or sets the name of a table or feature class in the gdb workspace. 
        /// </summary>
        public string DataSourceName { get; set; }

        /// <summary>
        /// Returns a JSON string representation of this DataSource.
        /// </summary>
        /// <returns></returns>
        public override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"type\": \"raster\"");
            // Values are inserted without escaping, so a quote in either one produces invalid
            // JSON.
            sb.AppendFormat(",\"workspaceId\": \"{0}\"", WorkspaceID);
            sb.AppendFormat(",\"dataSourceName\": \"{0}\"", DataSourceName);
            sb.Append("}");
            return sb.ToString();
        }
    }
}
