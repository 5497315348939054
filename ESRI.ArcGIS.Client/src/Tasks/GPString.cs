using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represents a GP string parameter.
    /// </summary>
    /// <example>
    /// Invoke the Geoprocessing Task with a string parameter.
    /// <code>
    /// using System;
    /// using System.Windows.Controls;
    /// using System.Collections.Generic;
    /// using ESRI.ArcGIS.Client;
    /// using ESRI.ArcGIS.Client.Tasks;
    /// 
    /// namespace GPStringParameter
    /// {
    ///     public partial class GPStringParameterExample : UserControl
    ///     {
    ///         public GPStringParameterExample()
    ///         {
    ///             InitializeComponent();
    ///             var gp = new Geoprocessor("http://server/arcgis/rest/services/ExtractByMask/GPServer/Extract%20by%20Mask");
    ///     
    ///             var paramList = new List&lt;GPParameter&gt;(2);
    ///             paramList.Add(new GPString("InFile", "20070326170301_sample.jpg"));
    ///             paramList.Add(new GPString("InMask", "manhattan.shp"));
    ///             
    ///             gp.ExecuteCompleted += GPCompleted;
    ///             gp.SubmitJobAsync(paramList);
    ///         }
    ///     }
    /// }
    /// </code>
    /// </example>
    /// <seealso cref="Tasks.Geoprocessor">Geoprocessor Class</seealso>
    /// <seealso cref="Tasks.GPBoolean">GPBoolean Class</seealso>
    /// <seealso cref="Tasks.GPDataFile">GPDataFile Class</seealso>
    /// <seealso cref="Tasks.GPDate">GPDate Class</seealso>
    /// <seealso cref="Tasks.GPDouble">GPDouble Class</seealso>
    /// <seealso cref="Tasks.GPFeatureRecordSetLayer">GPFeatureRecordSetLayer Class</seealso>
    /// <seealso cref="Tasks.GPLinearUnit">GPLinearUnit Class</seealso>
    /// <seealso cref="Tasks.GPLong">GPLong Class</seealso>
    /// <seealso cref="Tasks.GPMultiValue">GPMultiValue Class</seealso>
    /// <seealso cref="Tasks.GPParameter">GPParameter Class</seealso>
    /// <seealso cref="Tasks.GPParameterInfo">GPParameterInfo Class</seealso>
    /// <seealso cref="Tasks.GPRasterDataLayer">GPRasterDataLayer Class</seealso>
    /// <seealso cref="Tasks.GPRecordSet">GPRecordSet Class</seealso>
    /// <seealso cref="Tasks.GPString">GPString Class</seealso>
    /// <seealso cref="Tasks.ExecuteGPResult">ExecuteGPResult</seealso>
    public class GPString : GPParameter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Tasks.GPString"/> class.
        /// </summary>
        /// <param name="name">The name of the string parameter.</param>
        /// <param name="value">The value of the string parameter.</param>
        public GPString(string name, string value)
            : base(name)
        {
            // Value is sent as-is; null and empty strings are passed through unchanged.
            Value = value;
        }

        /// <summary>
        /// Gets or sets the value of the GP String parameter.
        /// </summary>
        /// <value>The value of the string parameter.</value>
        public string Value { get; set; }

        /// <summary>
        /// Returns the string parameter based on JSON format
        /// </summary>
        internal override string ToJson()
        {
            // The raw string is returned with no JSON quoting or escaping, so the value goes into
            // the request exactly as written.
            return Value;
        }

    }
}
