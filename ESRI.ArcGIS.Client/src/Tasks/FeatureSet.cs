using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks 
{
	/// <summary>
	/// Represents a collection of features. For more information on FeatureSet and how it is used in the remaining task classes, see <see cref="ESRI.ArcGIS.Client.Tasks.Query">Query</see>.
	/// </summary>	
	public class FeatureSet : System.Collections.Generic.IEnumerable<Graphic>
	{
		// Store ObjectIDs
		private System.Collections.Generic.IEnumerable<object> objectIDs;

		/// <summary>
		/// Only this constructor creates FieldAliases. The other public constructors leave it null.
		/// </summary>
		public FeatureSet()
		{
            Features = new System.Collections.Generic.List<Graphic>();
            FieldAliases = new Dictionary<string, string>();
		}
        /// <summary>
        /// Used when the response carries only "objectIds". Features and FieldAliases stay null
        /// here, so ObjectIDs falls through to the stored id list, and code that touches Features
        /// must allow for null.
        /// </summary>
        internal FeatureSet(System.Collections.Generic.IEnumerable<object> featureIDs, string objectIdFieldName)
        {
            objectIDs = featureIDs;
            ObjectIdFieldName = objectIdFieldName;
        }
		/// <summary>
		/// Creates a new <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/> from the specified <see cref="ESRI.ArcGIS.Client.Geometry.Geometry" /> object.
		/// </summary>
		/// <param name="geometry">ESRI.ArcGIS.Client.Geometry.Geometry object from which to create the new ESRI.ArcGIS.Client.Tasks.FeatureSet</param>
		/// <example>
		/// The following example shows how to use the FeatureSet(Geometry) constructor. This sample is intended to be run as part 
		/// of a class which contains these constructors.
		/// <code lang="Visual Basic Net Snippet">
		/// ' Create a new FeatureSet from the geometry 
		/// Dim set1 As New FeatureSet(geometry);
		/// </code>
		/// <code lang="C# Snippet">
		/// // Create a new FeatureSet from the geometry 
		/// FeatureSet set1 = new FeatureSet(geometry);
		/// </code>
		/// </example>
		/// <remarks>
		/// <para>
		/// The created FeatureSet will hold a reference to the passed in geometry. The passed in geometry will
		/// be used by the created FeatureSet when ToJson() is called.
		/// </para>
		/// </remarks>
		/// <since>2.0</since>
        public FeatureSet(Geometry.Geometry geometry) 
        {
            Features = new System.Collections.Generic.List<Graphic>();

            // A null geometry gives an empty set, with SpatialReference null and GeometryType left
            // at its default.
            if (geometry != null)
            {
                this.SpatialReference = geometry.SpatialReference;
                var graphic = new Graphic();
                graphic.Geometry = geometry;
                this.GeometryType = ArcGISJsonWriter.ToGeometryType(geometry);
                this.Features.Add(graphic);
            }

        }
		/// <summary>
		/// Creates a new FeatureSet from a collection of <see cref="ESRI.ArcGIS.Client.Graphic"/> objects.
		/// </summary>
		/// <param name="graphics">The graphics collection from which to create the new <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/></param>
		/// <example>
		/// The following example shows how to use the FeatureSet(IEnumerable&lt;Graphic&gt;) constructor. This sample is intended to be run as part 
		/// of a class which contains these constructors.
		/// <code lang="Visual Basic Net Snippet">
		/// ' Create a new FeatureSet from the collection of graphics 
		/// Dim set1 As New FeatureSet(graphics);
		/// </code>
		/// <code lang="C# Snippet">
		/// // Create a new FeatureSet from the collection of graphics 
		/// FeatureSet set1 = new FeatureSet(graphics);
		/// </code>
		/// </example>
		/// <remarks>
		/// <para>
		/// The created FeatureSet will hold a reference to the passed in collection of Graphics. The Graphics
		/// and their Geometry's in the passed in collection will be used by the created FeatureSet when 
		/// ToJson() is called.
		/// </para>
		/// </remarks>
		/// <since>2.0</since>
        public FeatureSet(IEnumerable<Graphic> graphics)
		{
			this.Features = new System.Collections.Generic.List<Graphic>();

			if (graphics != null)
			{
				System.Type geomType = null;
				foreach (var graphic in graphics)
				{
					// Every element is added, including null graphics and graphics without
					// geometry. Only graphics that have a geometry take part in the spatial
					// reference and type checks.
					Features.Add(graphic);
                    
                    if (graphic != null && graphic.Geometry != null)
                    {
                        Geometry.Geometry geom = graphic.Geometry;
                        // If we do not already have a spatial reference then set it
                        // If we have mixed types of geometries, throw an exception
                        if (SpatialReference == null)
                        {
                            // The first geometry whose spatial reference is not null sets the
                            // reference for the whole set. Geometries with a null reference are
                            // accepted anywhere in the sequence.
                            SpatialReference = geom.SpatialReference;
                        }
                        else if ((geom.SpatialReference != null) && !Geometry.SpatialReference.AreEqual(SpatialReference, geom.SpatialReference, true))
                        {
                            // Throwing here stops the constructor, so no partly filled set is
                            // handed back.
                            throw new ArgumentException(Properties.Resources.Generic_MixSpatialReferenceNotSupported, "Graphics");
                        }

                        if (geomType == null)
                        {
                            // This compares exact runtime types, so a subclass of a geometry class
                            // counts as a different type.
                            geomType = geom.GetType();
                        }
                        else if (geomType != geom.GetType())
                        {
                            throw new ArgumentException(Properties.Resources.Generic_MixGeometryTypeNotSupported, "Graphics");
                        }
					}
				}
                // If we have graphics that had valid geometry then set the GeometryType
                if (geomType != null)
                    GeometryType = ArcGISJsonWriter.ToGeometryType(geomType);
			}
        }
		/// <summary>
		/// Creates a new FeatureSet from a collection of <see cref="ESRI.ArcGIS.Client.Geometry.Geometry"/> objects.
		/// </summary>
		/// <param name="geometries">The collection of geometries from which to create the new <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/></param>
		/// <example>
		/// The following example shows how to use the FeatureSet(IEnumerable&lt;Geometry&gt;) constructor. This sample is intended to be run as part 
		/// of a class which contains these constructors.
		/// <code lang="Visual Basic Net Snippet">
		/// ' Create a new FeatureSet from the collection of geometries 
		/// Dim set1 As New FeatureSet(geometries);
		/// </code>
		/// <code lang="C# Snippet">
		/// // Create a new FeatureSet from the collection of geometries 
		/// FeatureSet set1 = new FeatureSet(geometries);
		/// </code>
		/// </example>
		/// <remarks>
		/// <para>
		/// The created FeatureSet will hold a reference to the passed in collection of Geometries. The passed in geometries
		/// will be used by the created FeatureSet when ToJson() is called.
		/// </para>
		/// </remarks>
		/// <since>2.0</since>
        public FeatureSet(IEnumerable<Geometry.Geometry> geometries)
        {
            Features = new System.Collections.Generic.List<Graphic>();

            if (geometries != null)
            {
                System.Type geomType = null;
                foreach (Geometry.Geometry geom in geometries)
                {
                    // Null geometries are skipped and get no graphic, so Features can hold fewer
                    // items than the input. For example, three geometries with one null give two
                    // graphics.
                    if (geom != null)
                    {
                        // If we do not already have a spatial reference then set it
                        // If we have mixed types of geometries, throw an exception
                        if (SpatialReference == null)
                        {
                            SpatialReference = geom.SpatialReference;
                        }
                        else if ((geom.SpatialReference != null) && !Geometry.SpatialReference.AreEqual(SpatialReference, geom.SpatialReference, true))
                        {
                            throw new ArgumentException(Properties.Resources.Generic_MixSpatialReferenceNotSupported, "Geometries");
                        }

                        if (geomType == null)
                        {
                            geomType = geom.GetType();
                        }
                        else if (geomType != geom.GetType())
                        {
                            throw new ArgumentException(Properties.Resources.Generic_MixGeometryTypeNotSupported, "Geometries");
                        }
                        var graphic = new Graphic();
                        graphic.Geometry = geom;
                        this.Features.Add(graphic);
                    }
                }

                if (geomType != null)
                    GeometryType = ArcGISJsonWriter.ToGeometryType(geomType);
            }
        }
        
        /// <summary>
        /// Returns the field aliases for this FeatureSet.
        /// </summary>
        /// <since>3.0</since>
        public System.Collections.Generic.Dictionary<string, string> FieldAliases { get; private set; }

		/// <summary>
		/// Gets or sets the <see cref="ESRI.ArcGIS.Client.Tasks.GeometryType"/> of the features of the 
		/// <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>.
		/// </summary>
		/// <remarks>
        /// Returns the <see cref="ESRI.ArcGIS.Client.Tasks.GeometryType"/> of the features if specified.
		/// </remarks>
		/// <since>2.0</since>
        public GeometryType GeometryType { get; set; }
		/// <summary>
		/// Gets or sets the <see cref="ESRI.ArcGIS.Client.Geometry.SpatialReference"/> of the Geometries in the 
		/// <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Returns the SpatialReference of the features if specified.
		/// </para>
		/// </remarks>
		/// <since>1.0</since>
        public SpatialReference SpatialReference { get; set; }
		/// <summary>
		/// Gets the collection of <see cref="ESRI.ArcGIS.Client.Graphic"/> objects in the <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>.
		/// </summary>
		/// <remarks>
		/// The collection of features is exposed as a List&lt;Graphic&gt; object and can enumerated by calling
		/// GetEnumerator() or by using a foreach block.
		/// </remarks>
		/// <since>1.0</since>
        public IList<Graphic> Features { get; private set; }
		/// <summary>
		/// Gets or sets the <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>'s List of <see cref="ESRI.ArcGIS.Client.Tasks.Field"/> objects.
		/// </summary>
		/// <since>2.0</since>
		public List<Field> Fields { get; set; }
		/// <summary>
		/// Gets or sets the name of the <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>'s display field.
		/// </summary>
		/// <since>2.0</since>
		public string DisplayFieldName { get; set; }

        /// <summary>
        /// Parsing and attribute type correction run in DoWork. Graphic objects are built only in
        /// RunWorkerCompleted, from the GraphicThreadSafe values. BackgroundWorker raises
        /// RunWorkerCompleted on the synchronization context that was current when RunWorkerAsync
        /// was called.
        /// </summary>
        internal static void FromJsonAsync(string json, System.Action<FeatureSet, Exception> callback)
        {    
            var bw = new System.ComponentModel.BackgroundWorker();
            bw.RunWorkerCompleted += (s, e) =>
            {
                // DoWork stores any exception in e.Result instead of letting it escape. This way
                // the callback always receives errors as its second argument and is never left
                // uncalled by a throw.
                if (e.Result is Exception)
                    callback(null, e.Result as Exception);
                else
                {
                    var result = e.Result as object[];
                    if (result is object[])
                    {
                        var featureSet = result[0] as FeatureSet;
                        var tsGraphics = result[1] as System.Collections.Generic.IList<ArcGISJsonReader.GraphicThreadSafe?>;
                        if (tsGraphics != null)
                        {
                            foreach (var tsGraphic in tsGraphics)
                            {
                                // Every entry was built as a non-null value in DoWork, so Value
                                // does not throw here.
                                var value = tsGraphic.Value;
                                featureSet.Features.Add(value.ToGraphic());
                            }
                        }
                        callback(featureSet, null);
                    }
                    else
                        callback(null, null); // no results, not an error
                }
            };
            bw.DoWork += (s, e) =>
            {
                try
                {
                    string arg = System.Convert.ToString(e.Argument);
                    // For a null json the worker argument converts to an empty string, so this
                    // check is what reports the null. It sits outside the inner try, so the
                    // ArgumentNullException reaches the callback unwrapped. Parse failures arrive
                    // as ArgumentException, with the cause as the inner exception.
                    if (json == null)
                        throw new ArgumentNullException("json", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
                    try
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        // Deserialize the JSON
                        var dictionary = serializer.DeserializeObject(arg) as System.Collections.Generic.IDictionary<string, object>;
                        var fields = deserializeFields(dictionary);
                        var featureSet = deserializeFeatureSet(dictionary, fields);
                        var tsFeatures = deserializeTheadSafeGraphics(dictionary, featureSet.SpatialReference, featureSet.GeometryType, fields);
                        e.Result = new object[] { featureSet, tsFeatures };
                    }
                    catch (System.Exception exception)
                    {
                        throw new ArgumentException(Properties.Resources.JSON_InvalidOrNotSupportedJson, exception);
                    }
                }
                catch (System.Exception exc)
                {
                    e.Result = exc;
                }
            };
            bw.RunWorkerAsync(json);
        }
        
		/// <summary>
		/// Creates a <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/> from an ESRI JSON object.
		/// </summary>
		/// <param name="json">
		/// String representing a collection of <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/> 
		/// features in JSON format.
		/// </param>
		/// <returns>
		/// <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/> with features corresponding to the JSON object 
		/// passed in.
		/// </returns>
		/// <example>
		/// The following example shows how to use FromJson.
		/// <code lang="Visual Basic Net Snippet">
		/// Dim features As FeatureSet
		/// Try 
		///     ' Create a FeatureSet from a json query 
		///     features = FeatureSet.FromJson(mapQueryTask.LastResult)
		///     
		/// Catch ex As System.Exception
		///     System.Windows.MessageBox.Show("Error creating featureset from json. " & ex.Message)
		///     
		/// End Try
		/// </code>
		/// <code lang="C# Snippet">
		/// FeatureSet features;
		/// try 
		/// {
		///     // Create a featureset from the json query
		///     features = FeatureSet.FromJson(mapQueryTask.LastResult);
		///     
		/// }
		/// catch (System.Exception ex)
		/// {
		///     System.Windows.MessageBox.Show("Error creating featureset from json. " + ex.Message);
		///     
		/// }
		/// </code>
		/// </example>
		/// <since>2.0</since>
        public static FeatureSet FromJson(string json)
        {
            // The null check comes before the try, so a null argument gives ArgumentNullException.
            // Any failure during parsing or conversion is rethrown as ArgumentException, with the
            // original exception as the inner exception.
            if (json == null)
                    throw new ArgumentNullException("json", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Deserialize the JSON
                var dictionary = serializer.DeserializeObject(json) as System.Collections.Generic.IDictionary<string, object>;
                return FromDictionary(dictionary);
            }
            catch (System.Exception exception)
            {
                throw new ArgumentException(Properties.Resources.JSON_InvalidOrNotSupportedJson, exception);
            }
        }
		/// <summary>
		/// Creates a JSON representation of the <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>.
		/// </summary>
		/// <returns>String containing an ESRI JSON representation of the <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>.</returns>
		/// <example>
		/// The following example shows how to use <font Color="#008080">ToJson()</font> to create a JSON representation of the FeatureSet and
		/// then call <font Color="#008080">FromJson()</font> to recreate it.
		/// <code lang="Visual Basic Net Snippet">
		/// ' Create a json representation 
		/// Dim json As String = featureSet.ToJson()
		/// 
		/// ' Create the FeatureSet from json
		/// Dim features As FeatureSet = FeatureSet.FromJson(json)
		/// </code>
		/// <code lang="C# Snippet">
		/// // Create a json representation - note: the argument is optional and defaults to false
		/// var json = featureSet.ToJson();
		/// 
		/// // Create the FeatureSet from json
		/// FeatureSet features = FeatureSet.FromJson(json);
		/// </code>
		/// </example>
		/// <since>2.0</since>
        public string ToJson(bool includeSymbol = false)
        {
            return ToJson(true, false, includeSymbol);
		}

        /// <summary>
        /// This repeats the constructor checks at write time, because Features is a public list
        /// that callers can change after construction.
        /// </summary>
        private void ValidateGeometryAndSpatialReference(IEnumerable<Graphic> graphics)
        {
            System.Type geomType = null;
            foreach (var graphic in graphics)
            {
                if (graphic != null && graphic.Geometry != null)
                {
                    Geometry.Geometry geom = graphic.Geometry;
                    // If we do not already have a spatial reference then set it
                    // If we have mixed types of geometries, throw an exception
                    if (SpatialReference == null)
                    {
                        SpatialReference = geom.SpatialReference;
                    }
                    else if ((geom.SpatialReference != null) && !Geometry.SpatialReference.AreEqual(SpatialReference, geom.SpatialReference, true))
                    {
                        throw new ArgumentException(Properties.Resources.Generic_MixSpatialReferenceNotSupported, "Graphics");
                    }

                    if (geomType == null)
                    {
                        geomType = geom.GetType();
                    }
                    else if (geomType != geom.GetType())
                    {
                        throw new ArgumentException(Properties.Resources.Generic_MixGeometryTypeNotSupported, "Graphics");
                    }
                }
            }
        }

        /// <summary>
        /// Shared writer behind the public ToJson. When includeGeometryInJson is false, no
        /// geometryType, spatialReference, hasZ or hasM keys are written, and the features are
        /// written with hasZ and hasM both false. The normalize flag is passed on to the feature
        /// writer and also applied to the geometry used for the type name.
        /// </summary>
        internal string ToJson(bool includeGeometryInJson, bool normalize, bool includeSymbol = false)
        {
 			StringBuilder sb = new StringBuilder();
			StringWriter sw = new StringWriter(sb);
			Geometry.Geometry firstGeometry = null;
			bool hasZ = false;
			bool hasM = false;

			using (ArcGISJsonWriter writer = new ArcGISJsonWriter(sw))
			{
				writer.StartObject();
				var allGraphics = Features;
                if (includeGeometryInJson && allGraphics != null && allGraphics.Count > 0)
                {
                    // This can change state. If SpatialReference is still null, it is set here
                    // from the first geometry that has one, so calling ToJson can fill in this
                    // property. It throws ArgumentException on mixed spatial references or mixed
                    // geometry classes.
                    ValidateGeometryAndSpatialReference(allGraphics);

                    firstGeometry = (from g in allGraphics
                                     where g != null && g.Geometry != null
                                     select g.Geometry).FirstOrDefault();

                    if (firstGeometry != null)
                    {
                        // Only this copy is normalized, and only to get the type name. The
                        // geometries that are written are normalized by
                        // GraphicsToFeatureServiceJson, which also receives the normalize flag.
                        firstGeometry = normalize ? Geometry.Geometry.NormalizeCentralMeridian(firstGeometry) : firstGeometry;
                        writer.WriteProperty("geometryType", ArcGISJsonWriter.ToEsriGeometryType(firstGeometry));
                    }

                    writer.WriteSpatialReferenceProperty("spatialReference", SpatialReference);

                    // hasZ and hasM are true if any geometry carries them, not only if all do. For
                    // example, one 3D point among ten 2D points makes hasZ true for the whole set,
                    // and that flag is passed to the feature writer.
                    foreach (var graphic in allGraphics)
                    {
                        if (graphic == null)
                            continue;
                        if (graphic.Geometry is MapPoint)
                        {
                            if (!hasZ && !double.IsNaN((graphic.Geometry as MapPoint).Z))
                                hasZ = true;
                            if (!hasM && !double.IsNaN((graphic.Geometry as MapPoint).M))
                                hasM = true;
                        }
                        else if (graphic.Geometry is Envelope)
                        {
                            // An envelope counts as having Z only when both ZMin and ZMax are
                            // numbers. The same applies to M with MMin and MMax. A half-filled
                            // range leaves the flag false.
                            if (!hasZ && !double.IsNaN((graphic.Geometry as Envelope).ZMin) &&
                                !double.IsNaN((graphic.Geometry as Envelope).ZMax))
                                hasZ = true;
                            if (!hasM && !double.IsNaN((graphic.Geometry as Envelope).MMin) &&
                                !double.IsNaN((graphic.Geometry as Envelope).MMax))
                                hasM = true;
                        }
                        else if (graphic.Geometry is Polyline || graphic.Geometry is Polygon ||
                            graphic.Geometry is MultiPoint)
                        {
                            bool polyHasZ = graphic.Geometry is Polyline ? (graphic.Geometry as Polyline).HasZ :
                                graphic.Geometry is Polygon ? (graphic.Geometry as Polygon).HasZ :
                                (graphic.Geometry as MultiPoint).HasZ;
                            bool polyHasM = graphic.Geometry is Polyline ? (graphic.Geometry as Polyline).HasM :
                                graphic.Geometry is Polygon ? (graphic.Geometry as Polygon).HasM :
                                (graphic.Geometry as MultiPoint).HasM;
                            if (!hasZ)
                            {
                                if (polyHasZ)
                                    hasZ = true;
                            }
                            if (!hasM)
                            {
                                if (polyHasM)
                                    hasM = true;
                            }
                        }

                        // Both flags only move from false to true, so once both are set the rest
                        // of the scan cannot change the result.
                        if (hasZ)
                        {
                            if (hasM)
                                break;
                        }
                    }
                    writer.WriteProperty("hasZ", hasZ);
                    writer.WriteProperty("hasM", hasM);
                }
				if (!string.IsNullOrEmpty(ObjectIdFieldName))
					writer.WriteProperty("objectIdFieldName", ObjectIdFieldName);
				if (!string.IsNullOrEmpty(GlobalIdFieldName))
					writer.WriteProperty("globalIdFieldName", GlobalIdFieldName);
				
				var fieldAttributeNames = Fields != null ? Fields.Select(a => a.Name).ToList() : null; 
				if (Fields != null)
				{
					writer.StartProperty("fields");
					writer.WriteJsonArrayValue(Fields.Select(f => f.ToJson()));
				}

                // fieldAttributeNames is null when Fields is null. The feature writer receives
                // that null in place of a list of field names.
                string features = ArcGISJsonWriter.GraphicsToFeatureServiceJson(allGraphics, normalize, false, includeSymbol, hasZ, hasM, fieldAttributeNames);
                // An empty feature list produces "[]". In that case the "features" key is left out
                // rather than written as an empty array.
                if (features != "[]")
                {
                    writer.StartProperty("features");
                    writer.WriteJsonValue(features);
                }
				writer.EndObject();
			}
			return sb.ToString();
		}

		/// <summary>
		/// Creates a FeatureSet from a dictionary representing a collection of features (esriFeatureType)
		/// in JSON object notation.
		/// </summary>
		/// <param name="dictionary">
		/// Dictionary containing a feature set in notation syntax.
		/// </param>
		/// <returns>
		/// FeatureSet with features corresponding to the json object passed in.
		/// </returns>
        internal static FeatureSet FromDictionary(IDictionary<string, object> dictionary)
        {
            // Fields are read first because both the FeatureSet header and the graphics' attribute
            // type correction depend on them.
            var fields = deserializeFields(dictionary);
            var featureSet = deserializeFeatureSet(dictionary, fields);
            // This replaces the list made by the constructor. It becomes null when the JSON has no
            // usable "features" array.
            featureSet.Features = deserializeGraphics(dictionary, featureSet.SpatialReference, featureSet.GeometryType, fields);
            return featureSet;
        }

        private static IList<Graphic> deserializeGraphics(IDictionary<string, object> dictionary, SpatialReference sr, GeometryType geoType, IList<Field> fields)
        {
        	IList<Graphic> features = null;
			if (dictionary.ContainsKey("features"))
			{
				var featureArrayDictionaries = dictionary["features"] as System.Collections.IEnumerable;
				if (featureArrayDictionaries != null)
				{
					Graphic graphic = null;
					if (features == null)
						features = new System.Collections.Generic.List<Graphic>();
					foreach (IDictionary<string, object> graphicDictionary in featureArrayDictionaries)
					{
						graphic = ArcGISJsonReader.JsonToGraphic(graphicDictionary, geoType);
						if (graphic != null)
						{
							// A feature geometry without its own spatial reference inherits the
							// set's reference. A geometry that has its own reference keeps it,
							// even if the two differ.
							if (sr != null && graphic.Geometry != null && graphic.Geometry.SpatialReference == null)
								graphic.Geometry.SpatialReference = sr;
							JavaScriptObjectDeserializer.CorrectDataTypes(graphic.Attributes, fields);
							features.Add(graphic);
						}
					}
				}
			}
			// Null, not an empty list, when there is no "features" key or it is not a sequence. An
			// empty array gives an empty list.
			return features;
        }

        private static FeatureSet deserializeFeatureSet(IDictionary<string, object> dictionary, IList<Field> fields)
        {
            // return a FeatureSet
            FeatureSet featureSet = new FeatureSet();
            featureSet.Fields = fields == null ? null : fields.ToList();
                
            // With "objectIds" present, a separate id-only FeatureSet is returned. The fields and
            // every other key parsed or set above are dropped for that result.
            if (dictionary.ContainsKey("objectIds"))
                return new FeatureSet((System.Collections.Generic.IEnumerable<object>)dictionary["objectIds"],
                    dictionary["objectIdFieldName"] as string);

            if (dictionary.ContainsKey("displayFieldName"))
                featureSet.DisplayFieldName = dictionary["displayFieldName"] as string;

            if (dictionary.ContainsKey("geometryType"))
                featureSet.GeometryType = ArcGISJsonReader.ToGeometryType(dictionary["geometryType"] as string);

            if (dictionary.ContainsKey("spatialReference"))
                featureSet.SpatialReference = ArcGISJsonReader.GetJsonSpatialReference(dictionary["spatialReference"] as IDictionary<string, object>);

            if (dictionary.ContainsKey("fieldAliases"))
            {
                var fieldAliases = dictionary["fieldAliases"] as IDictionary<string, object>;
                // Every alias value is stored as a string, and a value that is not a string
                // becomes null.
                foreach (var fieldName in fieldAliases.Keys)
                {
                    if (featureSet.FieldAliases == null)
                        featureSet.FieldAliases = new Dictionary<string, string>();
                    featureSet.FieldAliases.Add(fieldName, fieldAliases[fieldName] as string);
                }
            }

            if (dictionary.ContainsKey("objectIdFieldName"))
                featureSet.ObjectIdFieldName = dictionary["objectIdFieldName"] as string;

            if (dictionary.ContainsKey("globalIdFieldName"))
                featureSet.GlobalIdFieldName = dictionary["globalIdFieldName"] as string;

            // An explicit "objectIdFieldName" takes priority. Otherwise the first field of type
            // OID is used. deserializeFields puts OID fields first, so this finds it at once.
            if (fields != null && string.IsNullOrEmpty(featureSet.ObjectIdFieldName))
            {
                foreach (var field in fields)
                {
                    if (field.Type == Field.FieldType.OID)
                    {
                        featureSet.ObjectIdFieldName = field.Name;
                        break;
                    }
                }
            }
            return featureSet;
        }

        private static List<Field> deserializeFields(IDictionary<string, object> dictionary)
        {
            List<Field> fields = null;
            // Need the FeatureSet's fields
            // Field objects should be deserialized before the graphics
            // so they can help convert the types correctly
			if (dictionary.ContainsKey("fields"))
			{
				var fieldDictionaries = dictionary["fields"] as System.Collections.IEnumerable;
				if (fieldDictionaries != null)
                {
                    fields = new List<Field>();
					Field field = null;
					// Each element must be a JSON object. Any other element makes the cast throw,
					// and the caller wraps that as invalid JSON. Elements for which
					// Field.FromDictionary returns null are skipped.
					foreach (IDictionary<string, object> fieldDictionary in fieldDictionaries)
					{
						field = Field.FromDictionary(fieldDictionary);
						if (field != null)
						{
                            // OID fields are moved to the front and other fields keep their order.
                            // With two OID fields A then B, the result is B, A, followed by the
                            // rest.
                            if (field.Type == Field.FieldType.OID)
                                fields.Insert(0, field);
                            else
                                fields.Add(field);
						}
					}
				}
			}
            return fields;
        }

        private static IList<ArcGISJsonReader.GraphicThreadSafe?> deserializeTheadSafeGraphics(IDictionary<string, object> dictionary, SpatialReference sr, GeometryType geoType, IList<Field> fields)
        {
            IList<ArcGISJsonReader.GraphicThreadSafe?> features = null;
			if (dictionary.ContainsKey("features"))
			{
				var featureArrayDictionaries = dictionary["features"] as System.Collections.IEnumerable;
				if (featureArrayDictionaries != null)
				{
					ArcGISJsonReader.GraphicThreadSafe? graphic = null;
					if (features == null)
						features = new System.Collections.Generic.List<ArcGISJsonReader.GraphicThreadSafe?>();
					foreach (IDictionary<string, object> graphicDictionary in featureArrayDictionaries)
					{
						// This builds only plain attribute and geometry data, with no Graphic, so
						// it can run on the worker thread. The set's geometry type decides how
						// each geometry is read.
						graphic = new ArcGISJsonReader.GraphicThreadSafe { Attributes = ArcGISJsonReader.deserializeAttributes(graphicDictionary), Geometry = ArcGISJsonReader.deserializeGeometry(graphicDictionary, geoType) };
						if (graphic != null)
						{
							if (sr != null && graphic.Value.Geometry != null && graphic.Value.Geometry.SpatialReference == null)
								graphic.Value.Geometry.SpatialReference = sr;
							JavaScriptObjectDeserializer.CorrectDataTypes(graphic.Value.Attributes, fields);
							features.Add(graphic);
						}
					}
				}
			}
			return features;
        }

		/// <summary>
		/// Returns an enumerator for the collection of <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>  
		/// <see cref="ESRI.ArcGIS.Client.Graphic">graphics</see>.
		/// </summary>
		/// <returns>
		/// Enumerator for the features in the <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/>.
		/// </returns>
		/// <example>
		/// The following example shows how to use the collection returned from <font Color="#008080">GetEnumerator()</font>. This sample is intended to be run as part 
		/// of a class which contains fs (FeatureSet).
		/// <code lang="Visual Basic Net Snippet">
		/// ' Create database of graphics from FeatureSet 
		/// Dim it As System.Collections.Generic.IEnumerator(Of Graphic) = fs.GetEnumerator()
		/// Dim db As New System.Collections.Generic.List(Of Graphic)()
		/// db.Clear()
		/// Do While it.MoveNext()
		/// 	db.Add(it.Current)
		/// Loop
		/// </code>
		/// <code lang="C# Snippet">
		/// // Create database of graphics from FeatureSet 
		/// System.Collections.Generic.IEnumerator&lt;Graphic&gt; it = fs.GetEnumerator();
		/// System.Collections.Generic.List&lt;Graphic&gt; db = new System.Collections.Generic.List&lt;Graphic&gt;();
		/// db.Clear();
		/// while (it.MoveNext())
		/// {
		/// 	db.Add(it.Current);
		/// }
		/// </code>
        /// <code lang="C# Snippet">
        /// // Create database of graphics from FeatureSet 
        /// System.Collections.Generic.List&lt;Graphic&gt; db = new System.Collections.Generic.List&lt;Graphic&gt;();
        /// db.Clear();
        /// foreach (var graphic in fs)
        /// {
        ///     db.Add(graphic);
        /// }
        /// </code>
		/// </example>
		/// <since>2.0</since>
        public System.Collections.Generic.IEnumerator<Graphic> GetEnumerator() 
        {
            // Enumerates the live list, so changing Features while enumerating throws, just as it
            // does with List.
            foreach(var g in Features) 
                yield return g;
        }
        /// <summary>
        /// Gets or sets the object id field name
        /// </summary>
        /// <since>2.0</since>
        public string ObjectIdFieldName { get; set; }
        /// <summary>
        /// Gets or sets the global id field name
        /// </summary>
        /// <since>2.0</since>
		public string GlobalIdFieldName { get; set; }
		/// <summary>
		/// Gets the object Ids for the features in the FeatureSet.
		/// </summary>
		/// <since>2.0</since>
        public IEnumerable<object> ObjectIDs
        {
            get
            {
                // When Features is filled and an id field name is known, ids are read from each
                // graphic's attributes. Graphics without that attribute are skipped. Otherwise the
                // list stored at construction is returned. Evaluation is deferred, so it reflects
                // the state at the time of enumeration.
                if (Features != null && !string.IsNullOrEmpty(ObjectIdFieldName))
                {
                    foreach (var g in Features)
                    {
                        if (g != null && g.Attributes.ContainsKey(ObjectIdFieldName))
                            yield return g.Attributes[ObjectIdFieldName];
                    }
                }
                else if (objectIDs != null)
                {
                    foreach (var item in objectIDs)
                        yield return item;
                }
            }
        }
        // Part of the Implementation of System.Collections.IEnumerable
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() 
        {
	        return GetEnumerator();
        }
	}
}
