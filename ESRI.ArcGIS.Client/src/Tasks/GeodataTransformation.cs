/*
 * Serializes geodata transformations to JSON. BaseGeodataTransformation.ToJson writes the control
 * points, coefficient arrays, one shared spatial reference and an optional polynomial order into
 * an arguments object. Projective and Polynomial transformations wrap that object under
 * "geodataTransformArguments" next to a "geodataTransform" name. Identity writes only a spatial
 * reference, and CompositeTransformations writes a JSON array holding each member's own JSON.
 * Wherever a spatial reference is collected, it comes from the explicit value or from the first
 * item that supplies one, and any later item that differs throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

#pragma warning disable 0219

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Base Class for GeodataTransformation include add control points and coefficients
    /// </summary>
    public abstract class BaseGeodataTransformation
    {
        /// <summary>
        /// Gets or sets the source points.
        /// </summary>
        /// <value>The source points.</value>
        public IEnumerable<MapPoint> SourcePoints { get; set;}
        /// <summary>
        /// Gets or sets the target points.
        /// </summary>
        /// <value>The target points.</value>
        public IEnumerable<MapPoint> TargetPoints { get; set;}
        /// <summary>
        /// Gets or sets the coefficient X.
        /// </summary>
        /// <value>The coefficient X.</value>
        public IEnumerable<double> CoefficientX { get; set;}
        /// <summary>
        /// Gets or sets the coefficient Y.
        /// </summary>
        /// <value>The coefficient Y.</value>
        public IEnumerable<double> CoefficientY { get; set;}
        /// <summary>
        /// Gets or sets the inverse coefficient X.
        /// </summary>
        /// <value>The inverse coefficient X.</value>
        public IEnumerable<double> InverseCoefficientX { get; set;}
        /// <summary>
        /// Gets or sets the inverse coefficient Y.
        /// </summary>
        /// <value>The inverse coefficient Y.</value>
        public IEnumerable<double> InverseCoefficientY { get; set;}

        /// <summary>
        /// To the json.
        /// </summary>
        /// <param name="spatialReference">The spatial reference.</param>
        /// <param name="polylineOrder">The polyline order.</param>
        /// <returns></returns>
        protected string ToJson(SpatialReference spatialReference = null, int? polylineOrder = null)
        {
            // The writers only wrap this builder. Its text is read after both using blocks have
            // disposed them.
            StringBuilder sb = new StringBuilder();

            using (TextWriter textWriter = new StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonWriter(textWriter))
                {
                    jsonWriter.StartObject();

                    // A null collection leaves out the "sourcePoints" key entirely, while an empty
                    // one still writes an empty array.
                    if (SourcePoints != null)
                    {
                        jsonWriter.StartProperty("sourcePoints");
                        jsonWriter.StartArray();
                        foreach (MapPoint point in SourcePoints)
                        {
                            // The parameter is a local copy, so adopting the first point's
                            // reference does not change the caller's value. If that point's
                            // reference is itself null, the next point becomes the reference
                            // instead. For example, with no argument, a first point in 4326 and a
                            // second in 3857, the second point throws.
                            if (spatialReference == null)
                            {
                                spatialReference = point.SpatialReference;
                            }
                            else if (!SpatialReference.AreEqual(spatialReference,
                                                                point.SpatialReference,
                                                                true))
                            {
                                // The exception propagates out through both using blocks, so the
                                // partly written builder is discarded and no JSON is returned.
                                throw new
                                    ArgumentException(Properties.Resources.
                                                          Generic_MixSpatialReferenceNotSupported);
                            }
                            // Each point is written as x and y only. The spatial reference appears
                            // once at the object level, not per point.
                            jsonWriter.StartObject();
                            jsonWriter.WriteProperty("x", point.X);
                            jsonWriter.WriteProperty("y", point.Y);                            
                            jsonWriter.EndObject();
                        }
                        jsonWriter.EndArray();
                    }

                    // Target points are checked against the same spatialReference left by the
                    // source loop, so a mismatch between the two lists also throws.
                    if (TargetPoints != null)
                    {
                        jsonWriter.StartProperty("targetPoints");
                        jsonWriter.StartArray();
                        foreach (MapPoint point in TargetPoints)
                        {
                            if (spatialReference == null)
                            {
                                spatialReference = point.SpatialReference;
                            }
                            else if (!SpatialReference.AreEqual(spatialReference,
                                                                point.SpatialReference,
                                                                true))
                            {
                                throw new
                                    ArgumentException(Properties.Resources.
                                                        Generic_MixSpatialReferenceNotSupported);
                            }
                            jsonWriter.StartObject();
                            jsonWriter.WriteProperty("x", point.X);
                            jsonWriter.WriteProperty("y", point.Y);
                            jsonWriter.EndObject();
                        }
                        jsonWriter.EndArray();
                    }

                    // The coefficient sequences are written exactly as given. Their lengths are
                    // not checked against each other or against the number of points.
                    if (CoefficientX != null)
                    {
                        jsonWriter.StartProperty("coeffx");
                        jsonWriter.WriteArrayValue(CoefficientX);
                    }

                    if (CoefficientY != null)
                    {
                        jsonWriter.StartProperty("coeffy");
                        jsonWriter.WriteArrayValue(CoefficientY);
                    }

                    if (InverseCoefficientX != null)
                    {
                        jsonWriter.StartProperty("inverseCoeffx");
                        jsonWriter.WriteArrayValue(InverseCoefficientX);
                    }

                    if (InverseCoefficientY != null)
                    {
                        jsonWriter.StartProperty("inverseCoeffy");
                        jsonWriter.WriteArrayValue(InverseCoefficientY);
                    }

                    string spatialRefJson;

                    // This stays null when no reference was passed and every point had a null
                    // reference or no points were given. In that case the "spatialReference" key
                    // is omitted.
                    if (spatialReference != null)
                    {
                        spatialRefJson = spatialReference.ToJson();
                        // A reference that serializes to an empty string is also left out, rather
                        // than written as an empty value.
                        if (!String.IsNullOrEmpty(spatialRefJson))
                        {
                            jsonWriter.StartAppendProperty("spatialReference");
                            jsonWriter.WriteJsonValue(spatialRefJson);
                        }
                    }

                    // Only PolynomialTransformation passes an order. Projective output therefore
                    // never has a "polynomialOrder" key.
                    if (polylineOrder != null)
                    {
                        jsonWriter.AppendProperty("polynomialOrder", polylineOrder.Value, true);
                    }
                    jsonWriter.EndObject();
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Class for Projective GeodataTransformation
    /// </summary>
    public sealed class ProjectiveTransformation : BaseGeodataTransformation, IGeodataTransformation, IJsonSerializable
    {
        /// <summary>
        /// Gets or sets the spatial reference.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// To the json.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();

            using (TextWriter textWriter = new StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonWriter(textWriter))
                {
                    jsonWriter.StartObject();

                    jsonWriter.WriteProperty("geodataTransform", "Projective");
                    // This passes this object's SpatialReference. When that is null, the base
                    // method takes the reference from the first point that has one. The result
                    // looks like
                    // {"geodataTransform":"Projective","geodataTransformArguments":{...}}.
                    string arguObj = ToJson(SpatialReference);
                    // The arguments string is inserted as raw JSON, not as a quoted string, and is
                    // skipped when it comes back empty.
                    if (!String.IsNullOrEmpty(arguObj))
                    {
                        jsonWriter.StartAppendProperty("geodataTransformArguments");
                        jsonWriter.WriteJsonValue(arguObj);
                    }
                    jsonWriter.EndObject();
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Class for CompositeTransformations
    /// </summary>
    public sealed class CompositeTransformations : IGeodataTransformation, IJsonSerializable
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="CompositeTransformations"/> class.
        /// </summary>
        public CompositeTransformations() {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CompositeTransformations"/> class with specific transformations.
        /// </summary>
        /// <param name="transforms">The transformations.</param>
        public CompositeTransformations(IEnumerable<IGeodataTransformation> transforms)
        {
            // Only the sequence reference is stored. SpatialReference stays null here, so ToJson
            // takes it from the first member that has one.
            Transformations = transforms;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CompositeTransformations"/> class with one transformation.
        /// </summary>
        /// <param name="transform">The transform.</param>
        public CompositeTransformations(IGeodataTransformation transform)
        {
            // A null transform leaves both properties null, and ToJson then returns an empty
            // array.
            if(transform != null)
            {
                Transformations = new IGeodataTransformation[]{transform};
                // Copying the member's reference means ToJson checks every member against it.
                SpatialReference = transform.SpatialReference;
            }
        }

        /// <summary>
        /// Gets or sets the transformations.
        /// </summary>
        /// <value>The transformations.</value>
        public IEnumerable<IGeodataTransformation> Transformations { get; set; }

        /// <summary>
        /// Gets or sets the spatial reference.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// To the json.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();

            using (TextWriter textWriter = new StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonWriter(textWriter))
                {
                    // The output is a JSON array rather than an object. Null Transformations gives
                    // "[]".
                    jsonWriter.StartArray();
                    if (Transformations != null)
                    {
                        foreach (var trans in Transformations)
                        {
                            // This assigns the property itself, not a local copy. After one call,
                            // the first member's reference stays stored, and later calls compare
                            // every member against it.
                            if (SpatialReference == null)
                            {
                                SpatialReference = trans.SpatialReference;
                            }
                            else if (!SpatialReference.AreEqual(SpatialReference,
                                                                trans.SpatialReference,
                                                                true))
                            {
                                throw new
                                    ArgumentException(Properties.Resources.
                                                        Generic_MixSpatialReferenceNotSupported);
                            }
                            // Each member's JSON is embedded unchanged and carries its own spatial
                            // reference. For example, two projective members give "[{...},{...}]".
                            jsonWriter.WriteJsonValue(trans.ToJson());
                        }
                        
                    }
                    jsonWriter.EndArray();
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Class for PolynomialTransformation
    /// </summary>
    public sealed class PolynomialTransformation : BaseGeodataTransformation, IGeodataTransformation, IJsonSerializable
    {
        /// <summary>
        /// int.MinValue marks "not set". An order explicitly set to int.MinValue cannot be told
        /// apart from an unset one.
        /// </summary>
        private int polynomialOrder = int.MinValue;
        /// <summary>
        /// Gets or sets the polynomial order.
        /// </summary>
        /// <value>The polynomial order.</value>
        public int PolynomialOrder
        {
            get
            {
                return polynomialOrder;
            }
            set
            {
                polynomialOrder = value;
            }
        }
        /// <summary>
        /// Gets or sets the spatial reference.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// To the json.
        /// </summary>
        /// <returns></returns>
        public string  ToJson()
        {
            StringBuilder sb = new StringBuilder();

            using (TextWriter textWriter = new StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonWriter(textWriter))
                {
                    jsonWriter.StartObject();
                    jsonWriter.WriteProperty("geodataTransform", "Polynomial");
                    int? polynomialOrderUsed = null;
                    // For example, PolynomialOrder = 2 makes the arguments object end with
                    // "polynomialOrder":2. The default int.MinValue passes null, so that key is
                    // left out.
                    if(PolynomialOrder != int.MinValue)
                    {
                        polynomialOrderUsed = PolynomialOrder;
                    }
                    // The same spatial reference rules apply as for the projective case. Mixed
                    // references among the points throw before anything is returned.
                    string arguObj = ToJson(SpatialReference, polynomialOrderUsed);
                    if (!String.IsNullOrEmpty(arguObj))
                    {
                        jsonWriter.StartAppendProperty("geodataTransformArguments");
                        jsonWriter.WriteJsonValue(arguObj);
                    }
                    jsonWriter.EndObject();
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Class for Identity Transformation
    /// </summary>
    public sealed class IdentityTransformation : IGeodataTransformation, IJsonSerializable
    {
        /// <summary>
        /// Gets or sets the spatial reference.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// To the json.
        /// </summary>
        /// <returns></returns>
        public string  ToJson()
        {
            StringBuilder sb = new StringBuilder();

            using (TextWriter textWriter = new StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonWriter(textWriter))
                {
                    jsonWriter.StartObject();
                    jsonWriter.WriteProperty("geodataTransform", "Identity");
                    // This class does not use the base serializer, so no points or coefficients
                    // are written. With a null or empty reference, the result is just
                    // {"geodataTransform":"Identity"}.
                    if (SpatialReference != null)
                    {
                        string spatialRefJson = SpatialReference.ToJson();
                        if (!String.IsNullOrEmpty(spatialRefJson))
                        {
                            jsonWriter.StartAppendProperty("geodataTransformArguments");
                            // Here the arguments object is built inline, holding only
                            // "spatialReference". The other transformations insert a string
                            // produced by the base method instead.
                            jsonWriter.StartObject();
                            jsonWriter.StartProperty("spatialReference");
                            jsonWriter.WriteJsonValue(spatialRefJson);
                            jsonWriter.EndObject();
                        }
                    }
                    jsonWriter.EndObject();
                }
            }
            return sb.ToString();
        }

    }
}
