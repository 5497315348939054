/*
 * Turns the JSON a mensuration service returns into one of three result objects: a length
 * (distance plus azimuth and elevation angles), an area (area plus perimeter) or a point. Each
 * type's internal static FromJson deserializes the string, returns null when the top level is not
 * a JSON object, and otherwise fills the inherited Name and SensorName, using an empty string when
 * a key is absent. It then reads each measurement from its own sub-object. Inside a sub-object, a
 * missing value or uncertainty becomes NaN, a missing display value becomes empty, and the unit
 * string is converted with a fixed default unit. A measurement whose sub-object is missing or not
 * an object leaves that property null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ESRI.ArcGIS.Client.Geometry;
using Result = ESRI.ArcGIS.Client.Tasks.Utils.JSON.ArcGISJsonReader;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Returned from a <see cref="Toolbox.GetLengthAsync">length mensuration operation.</see>
    /// </summary>
    public sealed class MensurationLengthResult : MensurationResultBase
    {
        /// <summary>
        /// Gets the distance reported for the mensuration length result.
        /// </summary>
        public LinearUncertaintyValue Distance { get; internal set; }
        /// <summary>
        /// Gets the azimuth angle reported for the mensuration length result.
        /// </summary>
        public AngularUncertaintyValue AzimuthAngle { get; internal set; }
        /// <summary>
        /// Gets the elevation angle reported for the mensuration length result.
        /// </summary>
        public AngularUncertaintyValue ElevationAngle { get; internal set; }

        /// <summary>
        /// Returns null only when the text does not deserialize to an object; an object with none
        /// of the known keys still yields a result, with empty names and null Distance,
        /// AzimuthAngle and ElevationAngle.
        /// </summary>
        internal static MensurationLengthResult FromJson(string json)
        {
            MensurationLengthResult result = null;
            ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
            var obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
            if (obj != null)
            {
                result = new MensurationLengthResult() ;
                // If the key is present but its value is not a string, the as cast gives null here
                // rather than the empty-string default.
                result.Name = obj.ContainsKey("name") ? obj["name"] as string : "";
                result.SensorName = obj.ContainsKey("sensorName") ? obj["sensorName"] as string : "";
                // Checking the key first avoids the indexer's KeyNotFoundException; a value that
                // exists but is not an object, such as a bare number, also becomes null, so the
                // block is skipped.
                var res = obj.ContainsKey("distance") ? obj["distance"] as IDictionary<string, object> : null;
                if (res != null)
                {
                    LinearUncertaintyValue distance = new LinearUncertaintyValue();
                    distance.Value = res.ContainsKey("value") ? Convert.ToDouble(res["value"], CultureInfo.InvariantCulture) : Double.NaN;
                    distance.DisplayValue = res.ContainsKey("displayValue") ? res["displayValue"] as string : String.Empty;
                    distance.Uncertainty = res.ContainsKey("uncertainty") ? Convert.ToDouble(res["uncertainty"], CultureInfo.InvariantCulture) : Double.NaN;
                    // A missing unit key passes an empty string to the converter, together with
                    // esriMeters as its default argument.
                    distance.LinearUnit = UncertaintyValueBase.StringToLinearUnit(res.ContainsKey("unit") ? res["unit"] as string : "", esriUnits.esriMeters);
                    result.Distance = distance;
                }
                // Reassigning res before each block matters: when the key is missing it resets to
                // null, so the previous measurement's dictionary is not parsed a second time as
                // the azimuth.
                res = obj.ContainsKey("azimuthAngle") ? obj["azimuthAngle"] as IDictionary<string, object> : null;
                if (res != null)
                {
                    AngularUncertaintyValue angle = new AngularUncertaintyValue();
                    angle.Value = res.ContainsKey("value") ? Convert.ToDouble(res["value"], CultureInfo.InvariantCulture) : Double.NaN;
                    angle.DisplayValue = res.ContainsKey("displayValue") ? res["displayValue"] as string : String.Empty;
                    angle.Uncertainty = res.ContainsKey("uncertainty") ? Convert.ToDouble(res["uncertainty"], CultureInfo.InvariantCulture) : Double.NaN;
                    // Angles get DecimalDegrees as the default unit argument, not the linear
                    // default used for distance.
                    angle.AngularUnit = UncertaintyValueBase.StringToAngularUnit(res.ContainsKey("unit") ? res["unit"] as string : "", DirectionUnit.DecimalDegrees);
                    result.AzimuthAngle = angle;
                }
                // Elevation is parsed exactly like azimuth; a change to one of these blocks
                // usually has to be made in the other as well.
                res = obj.ContainsKey("elevationAngle") ? obj["elevationAngle"] as IDictionary<string, object> : null;
                if (res != null)
                {
                    AngularUncertaintyValue angle = new AngularUncertaintyValue();
                    angle.Value = res.ContainsKey("value") ? Convert.ToDouble(res["value"], CultureInfo.InvariantCulture) : Double.NaN;
                    angle.DisplayValue = res.ContainsKey("displayValue") ? res["displayValue"] as string : String.Empty;
                    angle.Uncertainty = res.ContainsKey("uncertainty") ? Convert.ToDouble(res["uncertainty"], CultureInfo.InvariantCulture) : Double.NaN;
                    angle.AngularUnit = UncertaintyValueBase.StringToAngularUnit(res.ContainsKey("unit") ? res["unit"] as string : "", DirectionUnit.DecimalDegrees);
                    result.ElevationAngle = angle;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Returned from an <see cref="Toolbox.GetAreaAsync">area mensuration operation.</see>
    /// </summary>
    public sealed class MensurationAreaResult : MensurationResultBase
    {
        /// <summary>
        /// Gets or sets the area reported by the <see cref="Toolbox.GetArea">area mensuration operation.</see>
        /// </summary>
        public AreaUncertaintyValue Area { get; set; }
        /// <summary>
        /// Gets or sets the area perimeter reported by the <see cref="Toolbox.GetArea">area mensuration operation.</see>
        /// </summary>
        public LinearUncertaintyValue Perimeter { get; set; }

        /// <summary>
        /// Same contract as the length parser: null only for non-object JSON, otherwise a result
        /// whose missing measurements stay null.
        /// </summary>
        internal static MensurationAreaResult FromJson(string json)
        {
            MensurationAreaResult result = null;
            ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
            var obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
            if (obj != null)
            {
                result = new MensurationAreaResult() ;
                result.Name = obj.ContainsKey("name") ? obj["name"] as string : "";
                result.SensorName = obj.ContainsKey("sensorName") ? obj["sensorName"] as string : "";
                var res = obj.ContainsKey("area") ? obj["area"] as IDictionary<string, object> : null;
                if (res != null)
                {
                    AreaUncertaintyValue area = new AreaUncertaintyValue();
                    area.Value = res.ContainsKey("value") ? Convert.ToDouble(res["value"], CultureInfo.InvariantCulture) : Double.NaN;
                    area.DisplayValue = res.ContainsKey("displayValue") ? res["displayValue"] as string : String.Empty;
                    area.Uncertainty = res.ContainsKey("uncertainty") ? Convert.ToDouble(res["uncertainty"], CultureInfo.InvariantCulture) : Double.NaN;
                    // Area units get SquareMeters as their default argument.
                    area.AreaUnit = UncertaintyValueBase.StringToAreaUnit(res.ContainsKey("unit") ? res["unit"] as string : "", AreaUnit.SquareMeters);
                    result.Area = area;
                }
                // The perimeter is a linear measurement, so it is read into a
                // LinearUncertaintyValue with the meters default, the same way as a length
                // result's distance.
                res = obj.ContainsKey("perimeter") ? obj["perimeter"] as IDictionary<string, object> : null;
                if (res != null)
                {
                    LinearUncertaintyValue length = new LinearUncertaintyValue();
                    length.Value = res.ContainsKey("value") ? Convert.ToDouble(res["value"], CultureInfo.InvariantCulture) : Double.NaN;
                    length.DisplayValue = res.ContainsKey("displayValue") ? res["displayValue"] as string : String.Empty;
                    length.Uncertainty = res.ContainsKey("uncertainty") ? Convert.ToDouble(res["uncertainty"], CultureInfo.InvariantCulture) : Double.NaN;
                    length.LinearUnit = UncertaintyValueBase.StringToLinearUnit(res.ContainsKey("unit") ?  res["unit"] as string : "", esriUnits.esriMeters);
                    result.Perimeter = length;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Returned from a <see cref="Toolbox.GetPointAsync">point mensuration operation.</see>
    /// </summary>
    public sealed class MensurationPointResult : MensurationResultBase
    {
        /// <summary>
        /// Gets the point result reported after a point mensuration has finished.
        /// </summary>
        public MapPoint Point { get; internal set; }

        /// <summary>
        /// Unlike the other parsers, this one reads a geometry rather than numeric values and
        /// uncertainties.
        /// </summary>
        internal static MensurationPointResult FromJson(string json)
        {
            MensurationPointResult result = null;
            ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
            var obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
            if (obj != null)
            {
                result = new MensurationPointResult() ;
                result.Name = obj.ContainsKey("name") ? obj["name"] as string : "";
                result.SensorName = obj.ContainsKey("sensorName") ? obj["sensorName"] as string : "";
                var res = obj.ContainsKey("point") ? obj["point"] as IDictionary<string, object> : null;
                if (res != null)
                {
                    // The point geometry sits one level deeper, under point.value, where the other
                    // measurements keep a plain number.
                    var geom = res.ContainsKey("value") ? res["value"] as IDictionary<string, object> : null;
                    if (geom != null)
                    {
                        // No spatial reference is passed to GetGeometry, and the as cast leaves
                        // Point null if the returned geometry is not a MapPoint.
                        result.Point = Result.GetGeometry(geom, GeometryType.Point, null) as MapPoint;
                    }
                }
            }
            return result;
        }
    }
}
