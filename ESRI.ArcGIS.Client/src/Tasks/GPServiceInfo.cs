using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ESRI.ArcGIS.Client.Tasks
{
    #region GPServiceInfo
    /// <summary>
    /// GPServiceInfo type is used for to access information about a specific Geoprocessing task.
    /// </summary>
    [DataContract]
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Parameter", Justification = "Parameter is a reserved word, but can be used in some languages.")]
    [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "Serialization")]
    public class GPServiceInfo
    {
        ///<summary>
        /// Name of task (no spaces allowed)
        ///</summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        ///<summary>
        /// Name of task to be used for display purposes (spaces allowed)
        ///</summary>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Category to which tool belongs.
        /// </summary>
        [DataMember(Name = "category")]
        public string Category { get; set; }

        ///<summary>
        /// Complete URL of tool help
        ///</summary>
        [DataMember(Name = "helpUrl")]
        public string HelpUrl { get; set; }

        /// <summary>
        /// Execution type of geoprocessing service.  See <see cref="GPExecutionType"/>.
        /// </summary>
        [DataMember(Name = "executionType")]
        public string ExecutionType { get; set; }

        /// <summary>
        /// The list of input <see cref="ParameterInfo">parameters</see> required for executing this Geoprocessing service.
        /// </summary>
        [DataMember(Name = "parameters")]
        public ParameterInfo[] Parameters { get; set; }

        /// <summary>
        /// Deserializes a GPServiceInfo instance from Json.
        /// </summary>
        /// <param name="json">The json string</param>
        /// <returns>An instance of this class.</returns>
        public static GPServiceInfo FromJson(string json)
        {
            // Stays null for null or empty input, and also when deserialization fails or yields
            // another type.
            GPServiceInfo taskInfo = null;
            if (string.IsNullOrEmpty(json))
                return taskInfo;
            // Any parse error is swallowed, so callers must treat a null result as "no info"
            // rather than expect an exception.
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GPServiceInfo));
                // The JSON text is decoded as UTF-8 bytes because the serializer reads from a
                // stream.
                Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                taskInfo = serializer.ReadObject(stream) as GPServiceInfo;
            }
            catch { ; }
            return taskInfo;
        }
    }
    #endregion GPServiceInfo

    #region ParameterInfo
    /// <summary>
    /// ParameterInfo type contains information about a specific parameter in a Geoprocessing task.
    /// </summary>
    [DataContract]
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Parameter", Justification = "Parameter is a reserved word, but can be used in some languages.")]
    public class ParameterInfo
    {
        ///<summary>
        /// Name of the parameter (no spaces allowed)
        ///</summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        ///<summary>
        /// Data type of the parameter (i.e., Raster Layer, Feature Set, String, etc.)
        ///</summary>
        [DataMember(Name = "dataType")]
        public string DataType{ get; set;}

        ///<summary>
        /// Name of parameter to be used for display purposes (spaces allowed)
        ///</summary>
        [DataMember(Name = "displayName")]
        public string DisplayName{ get; set;}

        ///<summary>
        /// Flag Specifying I/O Direction (i.e., Input, Output) - see <see cref="GPParameterDirection"/>
        ///</summary>
        [DataMember(Name = "direction")]
        public string Direction{ get; set;}

        ///<summary>
        /// Default value for the parameter
        ///</summary>
        [DataMember(Name = "defaultValue")]
        public object DefaultValue{ get; set;}

        ///<summary>
        /// Parameter type, i.e., whether it is required to execute the tool (Required) or is an optional input (Optional)
        ///</summary>
        [DataMember(Name = "parameterType")]
        public string ParameterType{ get; set;}

        ///<summary>
        /// Category to which parameter should be assigned
        ///</summary>
        [DataMember(Name = "category")]
        public string Category { get; set; }

        /// <summary>
        /// Valid values for a parameter - this property only exists on a parameter if the ArcGIS server
        /// webpage for this task set valid values for the parameter.
        /// </summary>
        [DataMember(Name = "choiceList")]
        public object ChoiceList { get; set; }
    }
    #endregion ParameterInfo

    #region GPRasterData
    /// <summary>
    /// GPRasterData is an implementation of the RasterData service parameter for the
    /// Geoprocessing service.  RasterData is both an input parameter and a return
    /// value in the Geoprocessing service.
    /// </summary>
    public class GPRasterData : GPParameter
    {
        #region Constructor

        /// <summary>
        /// Creates the raster data object
        /// </summary>
        public GPRasterData(string name, string url, string format)
            : base(name)
        {
            Url = url;
            Format = format;
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Gets or sets the URL of the GP service where the raster can be found
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the format of the raster object (i.e. JPEG, PNG, etc.)
        /// </summary>
        /// <remarks>
        /// A list of available formats is accepted by the GP service and
        /// can be obtained by executing the default GetResultMapServiceImage GP task
        /// against the specific Geoprocessing Service of interest.
        /// </remarks>
        public string Format { get; set; }

        #endregion Public Properties

        #region Internal Methods

        /// <summary>
        /// Values are inserted as they are, without JSON escaping, so Url and Format must not
        /// contain quotes or backslashes.
        /// </summary>
        internal override string ToJson()
        {
            // Braces are doubled to escape them in string.Format; for example, url "u" and format
            // "png" give {"url":"u","format":"png"}.
            return string.Format("{{\"url\":\"{0}\",\"format\":\"{1}\"}}",
                Url, Format);
        }

        #endregion Internal Methods
    }
    #endregion GPRasterData
}
