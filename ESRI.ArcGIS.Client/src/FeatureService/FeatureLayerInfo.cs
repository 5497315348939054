using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// This class is used to hold information about a feature layer or feature layer.
    /// Note that currently this class only holds a subset of the information that is returned
    /// by the service.
    /// </summary>
    /// <remarks>
    /// For additional information about the source of this data please refer to the
    /// 'Getting layer properties and resources' help topic.
    /// </remarks>
    public sealed class FeatureLayerInfo
    {
        private string url;
        private Brush selectionColor;
        private bool isFeatureCollectionMode;
        private bool? isFeatureServiceLayer;

        /// <summary>
        /// Only used by the static GetAllDetails loader; instances built this way keep a null
        /// selection brush, a null url and feature collection mode off.
        /// </summary>
        private FeatureLayerInfo()
        {
            Capabilities = new string[0];
        }
        /// <summary>
        /// Capabilities starts empty rather than null so IsReadOnly and the Is*Allowed checks can
        /// enumerate it before or without any parse.
        /// </summary>
        internal FeatureLayerInfo(Brush selectionColor, bool fromFeatureCollection)
        {
            this.selectionColor = selectionColor;
            Capabilities = new string[0];
            isFeatureCollectionMode = fromFeatureCollection;
        }

        #region public properties

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public int Id { get; private set; }
        /// <summary>
        /// The layer's name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }
        /// <summary>
        /// The type of the layer, for example "Table", "Feature Layer", "Raster Layer".
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; private set; }
        /// <summary>
        /// The description of the layer.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; private set; }
        /// <summary>
        /// Gets an string representation of the definition expression.
        /// </summary>
        /// <value>The definition expression.</value>
        public string DefinitionExpression { get; private set; }

        /// <summary>
        /// The current version of the REST API.
        /// </summary>
        internal double Version { get; private set; }
        /// <summary>
        /// Gets a value indicating whether the layer supports versioned editing.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the layer supports versioned editing; otherwise, <c>false</c>.
        /// </value>
        public bool IsDataVersioned { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is table.
        /// </summary>
        /// <value><c>true</c> if this instance is table; otherwise, <c>false</c>.</value>
        internal bool IsTable { get; private set; }
        /// <summary>
        /// Gets or sets the name of the type ID field if the feature layer has subtypes.
        /// </summary>
        /// <value>The type id field.</value>
        public string TypeIdField { get; private set; }
        /// <summary>
        /// Gets or sets the name of the object ID field for this feature layer.
        /// </summary>
        /// <value>The OBJECTID field.</value>
        public string ObjectIdField { get; private set; }
        /// <summary>
        /// Gets or sets the name of the global identifier field, for feature layers on geodatabases.
        /// </summary>
        /// <value>The globally-unique identifier.</value>
        public string GlobalIdField { get; private set; }
        /// <summary>
        /// Gets or sets the name of the displayField.
        /// </summary>
        /// <value>The name of the displayed field.</value>
        public string DisplayField { get; private set; }
        /// <summary>
        /// Gets or sets the list of fields.
        /// </summary>
        /// <value>The fields.</value>
        public List<Field> Fields { get; private set; }
        /// <summary>
        /// Gets the geometry type.
        /// </summary>
        /// <value>The type of the geometry.</value>
        public GeometryType GeometryType { get; private set; }
        /// <summary>
        /// Minimum Scale allowed to view this layer if the draw is disabled.
        /// </summary>
        /// <value>The minimum scale.</value>
        public double MinimumScale { get; private set; }
        /// <summary>
        /// Maximum Scale allowed to view this layer if the draw is disabled.
        /// </summary>
        /// <value>The maximum scale.</value>
        public double MaximumScale { get; private set; }
        /// <summary>
        /// Gets the copyright text.
        /// </summary>
        /// <value>The copyright text.</value>
        public string CopyrightText { get; private set; }
        /// <summary>
        /// Gets the full extent.
        /// </summary>
        /// <value>The full extent.</value>
        public Envelope Extent { get; private set; }
        /// <summary>
        /// Gets the default spatial reference.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference DefaultSpatialReference { get; private set; }
        /// <summary>
        /// Gets or sets the renderer for the Layer.
        /// </summary>
        /// <value>The renderer.</value>
        public IRenderer Renderer { get; private set; }
        /// <summary>
        /// Gets the time info.
        /// </summary>
        /// <value>The time info.</value>
        internal TimeInfo TimeInfo { get; private set; }
        /// <summary>
        /// Gets the capabilities results as a list.
        /// </summary>
        /// <value>The capabilities.</value>
        public IEnumerable<string> Capabilities { get; private set; }
        /// <summary>
        /// Maximum number of records that will be returned at once.
        /// </summary>
        /// <value>The max record count.</value>
        public int MaxRecordCount { get; private set; }
        /// <summary>
        /// True if advanced queries are supported on this service.
        /// </summary>
        /// <value><c>true</c> if [supports advanced queries]; otherwise, <c>false</c>.</value>
        public bool SupportsAdvancedQueries { get; private set; }
        /// <summary>
        /// True if statistics queries are supported on this service.
        /// </summary>
        /// <value><c>true</c> if [supports statistics]; otherwise, <c>false</c>.</value>
        public bool SupportsStatistics { get; private set; }
        /// <summary>
        /// True if the service can be modified.
        /// e.g. 'which indicates if a map layer URL points to a Map or Feature layer resource within a Map or Feature Layer service that allows users to manage or change the layer.'
        /// </summary>
        /// <value><c>true</c> if [can modify layer]; otherwise, <c>false</c>.</value>
        public bool CanModifyLayer { get; private set; }

        /// <summary>
        /// Indicates whether symbols can be scaled.
        /// </summary>
        /// <value><c>true</c> if [can scale symbols]; otherwise, <c>false</c>.</value>
        public bool CanScaleSymbols { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this <see cref="T:FeatureLayer"/> has labels.
        /// </summary>
        /// <value><c>true</c> if has labels; otherwise, <c>false</c>.</value>
        public bool HasLabels { get; private set; }

        /// <summary>
        /// Worked out from the url on first read and cached; the url is only set by Get, so call
        /// Get before reading this.
        /// </summary>
        internal bool IsFeatureServiceLayer
        {
            get
            {
                if (!isFeatureServiceLayer.HasValue)
                {
                    isFeatureServiceLayer = FeatureLayer.getServiceType(url) == "FeatureServer";
                }
                return isFeatureServiceLayer.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// This value is true when the capabilities do not include editing.
        /// </remarks>
        public bool IsReadOnly
        {
            get
            {
                // A layer built from a feature collection is always read-only, whatever its
                // capabilities list says.
                if (isFeatureCollectionMode) return true;

                foreach (var c in Capabilities)
                {
                    // Matching is exact and case-sensitive, so "editing" or " Editing" does not
                    // count.
                    if (c == "Editing") return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the parsed capability names; an empty list allows
        /// nothing.
        /// </summary>
        private bool IsOperationAllowed(string operation)
        {
            foreach (var c in Capabilities)
            {
                if (c == operation) return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a value which indicates whether this layer allows adding features.
        /// </summary>
        /// <value><c>true</c> if this layer permits adding features; otherwise, <c>false</c>.</value>
        public bool IsAddAllowed
        {
            // From 10.1 on, separate Create, Update and Delete capabilities are checked; below
            // that only the single "Editing" flag is, so every edit kind goes together. Version
            // comes from FromDictionary, and when the service omits currentVersion it is inferred
            // as 10 or 9.3.
            get
            {
                // This relies on 10.1 to know which capabilities to look at to determine, that is why we use the Version
                string name = Version >= 10.1 ? "Create" : "Editing";
                return IsOperationAllowed(name);
            }
        }
        /// <summary>
        /// Gets a value which indicates whether this layer allows modifying features.
        /// </summary>
        /// <value>
        /// <c>true</c> if this layer permits updating features; otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdateAllowed
        {
            get
            {
                // This relies on 10.1 to know which capabilities to look at to determine, that is why we use the Version
                string name = Version >= 10.1 ? "Update" : "Editing";
                return IsOperationAllowed(name);
            }
        }

        /// <summary>
        /// Gets a value which indicates whether this layer allows deleting features.
        /// </summary>
        /// <value>
        /// <c>true</c> if this layer permits deleting features; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeleteAllowed
        {
            get
            {
                // This relies on 10.1 to know which capabilities to look at to determine, that is why we use the Version
                string name = Version >= 10.1 ? "Delete" : "Editing";
                return IsOperationAllowed(name);
            }
        }

        internal bool IsUploadAllowed
        {
            get { return IsOperationAllowed("Uploads"); }
        }

        /// <summary>
        /// Collection of feature types in this feature layer
        /// </summary>
        /// <value>The feature types.</value>
        public IDictionary<object, FeatureType> FeatureTypes
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets a collection of feature templates valid for this feature service.
        /// </summary>
        /// <value>The templates.</value>
        /// <remarks>
        /// The FeatureTemplate will provide contextual information 
        /// for new features that are using the feature type.
        /// </remarks>
        public IDictionary<string, FeatureTemplate> Templates { get; private set;}
        /// <summary>
        /// The list of relationships from this layer to other layers.
        /// </summary>
        /// <value>The relationships.</value>
        public IEnumerable<Relationship> Relationships { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this instance has attachments.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has attachments; otherwise, <c>false</c>.
        /// </value>
        public bool HasAttachments { get; private set; }
        /// <summary>
        /// Information on the editing fields.
        /// </summary>
        /// <value>The edit fields info.</value>
        public EditFieldsInfo EditFieldsInfo { get; private set; }
        /// <summary>
        /// Information on the ownership.
        /// </summary>
        /// <value>The ownership based access control.</value>
        public OwnershipBasedAccessControl OwnershipBasedAccessControl { get; private set; }
        /// <summary>
        /// Whether or not service has Z values
        /// </summary>
        /// <value><c>true</c> if this instance has z; otherwise, <c>false</c>.</value>
        public bool HasZ { get; private set; }
        /// <summary>
        /// Whether or notm values are enabled
        /// </summary>
        /// <value><c>true</c> if this instance has m; otherwise, <c>false</c>.</value>
        public bool HasM { get; private set; }
        /// <summary>
        /// Whether or not z values should be obtained from the z-enabled geometry or not
        /// <remarks>Applies only when the new value is applyToAll. If this value is null or the server version is
        /// less than 10 then all values are applied</remarks>
        /// </summary>
        /// <value><c>true</c> if [enable Z defaults]; otherwise, <c>false</c>.</value>
        public bool EnableZDefaults { get; private set; }
        /// <summary>
        /// The default z value to use when enableZDefaults is yes
        /// </summary>
        public double ZDefault { get; private set; }
        /// <summary>
        /// Whether the geometry can be updated for this feature class
        /// </summary>
        /// <value><c>true</c> if geometries can be updated; otherwise, <c>false</c>.</value>
        public bool AllowGeometryUpdates { get; private set; }
        #endregion

        #region private methods
        /// <summary>
        /// Loads one layer by building a FeatureLayer for url/id and reporting through onCompleted,
        /// with either the LayerInfo or the failure and never both. Example: url
        /// ".../FeatureServer" and id 3 request ".../FeatureServer/3". The bad-argument checks
        /// throw right away instead of going through the callback.
        /// </summary>
        internal static void GetDetails(string url, string proxyUrl, string token, int id,
            Action<FeatureLayerInfo, Exception> onCompleted, ICredentials credentials = null)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("Url", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (id < 0) throw new ArgumentOutOfRangeException("id", Resources.Generic_NumberCannotBeLessThanZero);

            FeatureLayer layer = new FeatureLayer()
            {
                Credentials = credentials,
                Url = string.Format("{0}/{1}", url, id),
                ProxyUrl = proxyUrl,
                Token = token
            };
            // Both handlers are attached before Initialize so that a quick completion is not
            // missed.
            layer.Initialized += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(layer.LayerInfo, null);
            };
            layer.InitializationFailed += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(null, layer.InitializationFailure);
            };
            layer.Initialize();
        }

        internal event EventHandler Ready;
        internal event EventHandler<TaskFailedEventArgs> Error;
        private void OnReady(EventArgs e)
        {
            if (Ready != null)
                Ready(this, e);
        }
        private void OnError(Exception err)
        {
            if (Error != null)
                Error(this, new TaskFailedEventArgs(err, null));
        }
        /// <summary>
        /// Stores the url used later by IsFeatureServiceLayer and passed to renderer parsing, then
        /// starts an async JSON request. The result is reported only through the Ready or Error
        /// events.
        /// </summary>
        internal void Get(string layer, string token, string proxy, LayerSource source, string where,
            LayerDrawingOptions drawingOption, TimeOption timeOption,  ICredentials credentials = null)
        {
            url = layer;
            WebRequest req = new WebRequest()
            {
                ProxyUrl = proxy,
                Url = url
            };
            req.Parameters = new Dictionary<string, string>();
            req.Parameters.Add("f", "json");

            // When there is a source, the layer is described as a dynamic-layer JSON entry in the
            // "layer" parameter. The map layer id is -1 unless the source is a LayerMapSource.
            if (source != null)
            {
                StringBuilder builder = new StringBuilder();
                // The writers must be disposed, which flushes them, before builder.ToString()
                // reads the text.
                using (StringWriter stringWriter = new StringWriter(builder))
                using (JsonWriter writer = new JsonWriter(stringWriter))
                {
                    int mapLayerId = (source is LayerMapSource) ? (source as LayerMapSource).MapLayerID : -1;
                    MapService.BuildDynamicLayerEntry(writer, mapLayerId, source, drawingOption, where, timeOption);
                }

                req.Parameters.Add("layer", builder.ToString());
            }

            if (!string.IsNullOrEmpty(token))
                req.Parameters.Add("token", token);

            req.Completed += Execute_Completed;
            req.BeginRequest(credentials);
        }

        /// <summary>
        /// Parse errors are caught here so that exactly one of Error or Ready is raised per
        /// request.
        /// </summary>
        private void Execute_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            Exception err = null;
            if (e.Error == null)
            {
                try
                {
                    FromJson(e.Result);
                }
                catch (Exception ex)
                {
                    err = ex;
                }
            }
            else
                err = e.Error;

            if (err != null)
            {
                OnError(err);
                return;
            }
            OnReady(new EventArgs());
        }

        /// <summary>
        /// A service error payload is thrown as is. Any other failure while parsing, including a
        /// non-object top level that ends up as a null dictionary in FromDictionary, is wrapped in
        /// an ArgumentException.
        /// </summary>
        private void FromJson(string json)
        {
            if (json == null) throw new ArgumentNullException("json", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (ServiceException.CreateFromJSON(json) is ServiceException exception)
            {
                throw exception;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                IDictionary<string, object> dictionary =
                    serializer.DeserializeObject(json) as IDictionary<string, object>;
                FromDictionary(dictionary);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(Resources.JSON_InvalidOrNotSupportedJson, ex);
            }
        }

        /// <summary>
        /// Reads every known key, and missing keys leave the current value in place. The order
        /// matters: Fields must be read before the renderer, the types and the templates, which all
        /// receive it; GeometryType must be read before types and templates; TypeIdField must be
        /// read before types; Capabilities must be read before the AllowGeometryUpdates fallback.
        /// </summary>
        internal void FromDictionary(IDictionary<string, object> dictionary)
        {
            // This is the object returned when querying for details
            if (dictionary.ContainsKey("layerDefinition"))
            {
                // Details responses wrap the layer in "layerDefinition". If that value is not an
                // object, dictionary becomes null and the next ContainsKey throws.
                dictionary = dictionary["layerDefinition"] as IDictionary<string, object>;
            }

            if (dictionary.ContainsKey("id"))
            {
                Id = Convert.ToInt32(dictionary["id"]);
            }

            if (dictionary.ContainsKey("name"))
            {
                Name = dictionary["name"] as string;
            }

            if (dictionary.ContainsKey("type"))
            {
                Type = dictionary["type"] as string;
            }

            if (dictionary.ContainsKey("description"))
            {
                Description = dictionary["description"] as string;
            }
            if (dictionary.ContainsKey("definitionExpression"))
            {
                DefinitionExpression = dictionary["definitionExpression"] as string;
            }
            double version = 0; // Default value

            if (dictionary.ContainsKey("currentVersion"))
            {
                version = Convert.ToDouble(dictionary["currentVersion"], CultureInfo.InvariantCulture);
            }

            // With no currentVersion the version is inferred: any key listed below means 10, and
            // otherwise it is 9.3.
            if (version == 0)
            {
                if (dictionary.ContainsKey("capabilities") // New in 10.0 
                    || dictionary.ContainsKey("drawingInfo") // New in 10.0 
                    || dictionary.ContainsKey("hasAttachments") // New in 10.0 
                    || dictionary.ContainsKey("htmlPopupType") // New in 10.0 
                    || dictionary.ContainsKey("relationships") // New in 10.0 
                    || dictionary.ContainsKey("timeInfo") // New in 10.0 
                    || dictionary.ContainsKey("typeIdField") // New in 10.0 
                    || dictionary.ContainsKey("types")) // New in 10.0 
                {
                    version = 10;
                }
                else
                {
                    version = 9.3;
                }
            }
            Version = version;

            // Versioned
            if (dictionary.ContainsKey("isDataVersioned"))
            {
                // This is a direct cast, so a non-bool value throws here, unlike the try-guarded
                // flags further down.
                IsDataVersioned = (bool)dictionary["isDataVersioned"];
            }

            if (dictionary.ContainsKey("objectIdField"))
            {
                ObjectIdField = dictionary["objectIdField"] as string;
            }
            if (dictionary.ContainsKey("globalIdField"))
            {
                GlobalIdField = dictionary["globalIdField"] as string;
            }
            if (dictionary.ContainsKey("typeIdField"))
            {
                TypeIdField = dictionary["typeIdField"] as string;
            }
            if (dictionary.ContainsKey("displayField"))
            {
                DisplayField = dictionary["displayField"] as string;
            }
            if (dictionary.ContainsKey("fields"))
            {
                IEnumerable fieldList = dictionary["fields"] as IEnumerable;
                if (fieldList is not null)
                {
                    Fields = new List<Field>();
                    Field tempField = null;
                    foreach (IDictionary<string, object> item in fieldList)
                    {
                        tempField = Field.FromDictionary(item);
                        if (tempField is not null)
                        {
                            Fields.Add(tempField);
                            // If the service names no objectIdField, the first field of type OID
                            // fills it in; a name given earlier in the JSON always wins.
                            if (string.IsNullOrEmpty(ObjectIdField))
                            {
                                if (tempField.Type == Field.FieldType.OID) ObjectIdField = tempField.Name;
                            }
                        }
                    }
                }
            }

            // A missing or empty geometryType marks the layer as a table and leaves GeometryType
            // at its default.
            if (dictionary.ContainsKey("geometryType") && !string.IsNullOrEmpty(dictionary["geometryType"] as string))
            {
                GeometryType = ArcGISJsonReader.ToGeometryType(dictionary["geometryType"] as string);
            }
            else
            {
                // Note: Since this layer has no geometry, treat it as table
                IsTable = true;
            }

            if (dictionary.ContainsKey("minScale"))
            {
                MinimumScale =
                    Convert.ToDouble(dictionary["minScale"], CultureInfo.InvariantCulture);
            }
            if (dictionary.ContainsKey("maxScale"))
            {
                MaximumScale =
                    Convert.ToDouble(dictionary["maxScale"], CultureInfo.InvariantCulture);
            }

            if (dictionary.ContainsKey("copyrightText"))
            {
                CopyrightText = dictionary["copyrightText"] as string;
            }

            if (dictionary.ContainsKey("extent"))
            {
                Extent = ArcGISJsonReader.GetGeometry(dictionary["extent"] as Dictionary<string, object>, GeometryType.Envelope, null) as Envelope;
            }
            // An explicit spatialReference takes priority; otherwise the extent's reference is
            // used, when there is an extent.
            if (dictionary.ContainsKey("spatialReference"))
            {
                IDictionary<string, object> spatialReference = dictionary["spatialReference"] as IDictionary<string, object>;
                DefaultSpatialReference = ArcGISJsonReader.GetJsonSpatialReference(spatialReference);
            }
            else if (Extent is not null)
            {
                DefaultSpatialReference = Extent.SpatialReference;
            }

            if (dictionary.ContainsKey("hasAttachments"))
            {
                try { HasAttachments = (bool)dictionary["hasAttachments"]; }
                catch { }
            }
            if (dictionary.ContainsKey("drawingInfo"))
            {
                var drawing = dictionary["drawingInfo"] as Dictionary<string, object>;
                if (drawing is not null)
                {
                    if (drawing.ContainsKey("renderer"))
                    {
                        var rendererDictionary = drawing["renderer"] as Dictionary<string, object>;
                        this.Renderer = ArcGISJsonReader.JsonDictionaryToRenderer(rendererDictionary, selectionColor, Fields, url);
                    }
                }
            }

            if (dictionary.ContainsKey("timeInfo"))
            {
                TimeInfo = TimeInfo.FromDictionary(dictionary["timeInfo"] as IDictionary<string, object>);
            }

            if (dictionary.ContainsKey("relationships"))
            {
                IEnumerable relationships = dictionary["relationships"] as IEnumerable;
                if (relationships is not null)
                {
                    List<Relationship> relationshipList = new List<Relationship>();
                    Relationship tempRelationship = null;
                    foreach (IDictionary<string, object> item in relationships)
                    {
                        tempRelationship = Relationship.FromDictionary(item);
                        if (tempRelationship is not null)
                        {
                            relationshipList.Add(tempRelationship);
                        }
                    }
                    Relationships = relationshipList;
                }
            }

            if (dictionary.ContainsKey("capabilities"))
            {
                string capabilities = dictionary["capabilities"] as string;
                if (!string.IsNullOrEmpty(capabilities))
                {
                    // Separators allow optional spaces around commas, e.g. "Query , Create,Update"
                    // gives Query, Create, Update. Empty entries are dropped.
                    Capabilities = capabilities.Split(
                        new string[] { " , ", " ,", ", ", "," }, 
                        StringSplitOptions.RemoveEmptyEntries);
                }
            }

            if (dictionary.ContainsKey("maxRecordCount"))
            {
                // Only a boxed int is accepted; a number that deserializes as another type leaves
                // MaxRecordCount at 0.
                if (dictionary["maxRecordCount"] is int)
                {
                    MaxRecordCount = (int)dictionary["maxRecordCount"];
                }
            }

            if (dictionary.ContainsKey("supportsAdvancedQueries"))
            {
                if (dictionary["supportsAdvancedQueries"] is bool)
                {
                    SupportsAdvancedQueries = (bool)dictionary["supportsAdvancedQueries"];
                }
            }

            if (dictionary.ContainsKey("supportsStatistics"))
            {
                if (dictionary["supportsStatistics"] is bool)
                {
                    SupportsStatistics = (bool)dictionary["supportsStatistics"];
                }
            }

            if (dictionary.ContainsKey("canModifyLayer"))
            {
                if (dictionary["canModifyLayer"] is bool)
                {
                    CanModifyLayer = (bool)dictionary["canModifyLayer"];
                }
            }

            if (dictionary.ContainsKey("canScaleSymbols"))
            {
                if (dictionary["canScaleSymbols"] is bool)
                {
                    CanScaleSymbols = (bool)dictionary["canScaleSymbols"];
                }
            }

            if (dictionary.ContainsKey("hasLabels"))
            {
                if (dictionary["hasLabels"] is bool)
                {
                    HasLabels = (bool)dictionary["hasLabels"];
                }
            }

            // Subtypes
            if (dictionary.ContainsKey("types"))
            {
                IEnumerable types = dictionary["types"] as IEnumerable;
				if (types is not null)
                {
                    FeatureTypes = new Dictionary<object, FeatureType>();
                    FeatureType tmpType = null;
                    // A duplicate type Id makes Dictionary.Add throw, which fails the whole parse.
                    foreach (IDictionary<string, object> item in types)
                    {
                        tmpType = FeatureType.FromDictionary(
                            item, GeometryType, selectionColor, Fields, TypeIdField);
                        if (tmpType is not null)
                        {
                            FeatureTypes.Add(tmpType.Id, tmpType);
                        }
                    }
                }
            }

            // Templates
            if (dictionary.ContainsKey("templates"))
            {
                IEnumerable templates = dictionary["templates"] as IEnumerable;
                if (templates is not null)
                {
                    FeatureTemplate tmpCase = null;
                    Templates = new Dictionary<string, FeatureTemplate>();
                    foreach (IDictionary<string, object> item in templates)
                    {
                        tmpCase = FeatureTemplate.FromDictionary(item, GeometryType, Fields);
                        // When template names repeat, the first one wins and later ones are
                        // skipped.
                        if (tmpCase is not null && !Templates.ContainsKey(tmpCase.Name))
                        {
                            Templates.Add(tmpCase.Name, tmpCase);
                        }
                    }
                }
            }

            if (dictionary.ContainsKey("editFieldsInfo"))
            {
                EditFieldsInfo = ESRI.ArcGIS.Client.FeatureService.EditFieldsInfo.FromDictionary(dictionary["editFieldsInfo"] as IDictionary<string, object>);
            }

            if (dictionary.ContainsKey("ownershipBasedAccessControlForFeatures"))
            {
                OwnershipBasedAccessControl = ESRI.ArcGIS.Client.FeatureService.OwnershipBasedAccessControl.FromDictionary(dictionary["ownershipBasedAccessControlForFeatures"] as IDictionary<string, object>);
            }

            if (dictionary.ContainsKey("hasZ"))
            {
                try { HasZ = (bool)dictionary["hasZ"]; }
                catch { }
            }

            if (dictionary.ContainsKey("hasM"))
            {
                try { HasM = (bool)dictionary["hasM"]; }
                catch { }
            }

            // NaN means that no zDefault was given. It is reset on every call, unlike the other
            // properties.
            ZDefault = double.NaN;
            if (dictionary.ContainsKey("zDefault"))
            {
                ZDefault = Convert.ToDouble(dictionary["zDefault"], CultureInfo.InvariantCulture);
            }

            if (dictionary.ContainsKey("enableZDefaults"))
            {
                try { EnableZDefaults = (bool)dictionary["enableZDefaults"]; }
                catch { }
            }

            if (dictionary.ContainsKey("allowGeometryUpdates"))
            {
                try { AllowGeometryUpdates = (bool)dictionary["allowGeometryUpdates"]; }
                catch { }
            }
            else
            {
                // Without an explicit flag, geometry updates follow editability, which is false in
                // feature collection mode or without "Editing".
                AllowGeometryUpdates = !IsReadOnly;
            }
        }

        /// <summary>
        /// Fetches url/layers and builds one FeatureLayerInfo per layer and table, keyed by Id.
        /// Only a null or empty url throws directly; every other failure goes to onCompleted.
        /// </summary>
        internal static void GetAllDetails(string url, string proxyUrl, string token, Action<IDictionary<int, FeatureLayerInfo>, Exception> onCompleted, ICredentials credentials = null)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("Url", Resources.Generic_RequiredParameterIsNullOrEmpty);

            WebRequest req = new WebRequest()
            {
                ProxyUrl = proxyUrl,
                Url = string.Format("{0}/layers", url)
            };
            req.Parameters = new Dictionary<string, string>();
            req.Parameters.Add("f", "json");

            if (!string.IsNullOrEmpty(token))
            {
                req.Parameters.Add("token", token);
            }

            req.Completed += (s, e) =>
            {
                if (e.Error == null)
                {
                    try
                    {
                        FromDictionary(e.Result, onCompleted);
                    }
                    catch (Exception ex)
                    {
                        RaiseCompletedWithException(onCompleted, ex);
                    }
                }
                else
                {
                    RaiseCompletedWithException(onCompleted, e.Error);
                }
            };
            req.BeginRequest(credentials);
        }
        /// <summary>
        /// Reports results or errors only through onCompleted and never throws out of the JSON and
        /// service-error checks.
        /// </summary>
        private static void FromDictionary(string json, Action<IDictionary<int, FeatureLayerInfo>, Exception> onCompleted)
        {
            if (string.IsNullOrEmpty(json))
            {
                RaiseCompletedWithException(onCompleted,
                    new ArgumentNullException("json", Resources.Generic_RequiredParameterIsNullOrEmpty));
                return;
            }
            if (ServiceException.CreateFromJSON(json) is ServiceException exception)
            {
                RaiseCompletedWithException(onCompleted, exception);
                return;
            }

            IDictionary<string, object> dictionary = null;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                dictionary = serializer.DeserializeObject(json) as IDictionary<string, object>;
            }
            catch (Exception ex)
            {
                RaiseCompletedWithException(onCompleted, new ArgumentException(Resources.JSON_InvalidOrNotSupportedJson, ex));
                return;
            }

            if (dictionary is null)
            {
                RaiseCompletedWithException(onCompleted,
                    new ArgumentNullException("dictionary", Resources.Generic_RequiredParameterIsNullOrEmpty));
                return;
            }

            Dictionary<int, FeatureLayerInfo> layerInfos = new Dictionary<int, FeatureLayerInfo>();

            // Layers
            List<object> layersAndTables = new List<object>();
            if (dictionary.ContainsKey("layers"))
            {
                // A non-list "layers" or "tables" value makes AddRange throw; the caller's catch
                // reports that through onCompleted.
                layersAndTables.AddRange((dictionary["layers"] as IList<object>));
            }

            // Tables
            if (dictionary.ContainsKey("tables"))
            {
                layersAndTables.AddRange((dictionary["tables"] as IList<object>));
            }

            // Layer method
            FeatureLayerInfo layerInfo = null;
            foreach (object item in layersAndTables)
            {
                // These infos use the private constructor, so they have no selection brush, no url
                // and no feature collection mode.
                layerInfo = new FeatureLayerInfo();
                layerInfo.FromDictionary(item as IDictionary<string, object>);
                // Two entries with the same Id make Add throw, which reports an error instead of a
                // partial result.
                layerInfos.Add(layerInfo.Id, layerInfo);
            }

            if (onCompleted is not null)
                onCompleted(layerInfos, null);
        }

        private static void RaiseCompletedWithException(Action<IDictionary<int, FeatureLayerInfo>, Exception> onCompleted, Exception ex)
        {
            // A null exception is ignored, so the callback is not invoked at all in that case.
            if (ex is null)
                return;
            if (onCompleted is not null)
                onCompleted(null, ex);
        }
        #endregion
    }
}
