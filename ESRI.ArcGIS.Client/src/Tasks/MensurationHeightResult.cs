/*
 * Turns a mensuration height response, given as JSON text, into a MensurationHeightResult. Name
 * and SensorName come from the top-level object, and Height comes from a nested "height" object.
 * Missing keys fall back to empty strings, NaN or meters. If the text does not deserialize to a
 * dictionary, null is returned.
 */
using System.Collections.Generic;
using System.Globalization;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Response from <see cref="MensurationTask.CreateHeightAsync">CreateHeightAsync</see> operation.
    /// </summary>
    public sealed class MensurationHeightResult : MensurationResultBase
    {
        /// <summary> Gets the height of the measurement. </summary>
        public LinearUncertaintyValue Height { get; internal set; }

        /// <summary>
        /// Creates a Mensuration result object from the JSON returned by server
        /// </summary>
        /// <param name="json">JSON representation, as returned by server</param>
        /// <returns>Instance of <see cref="MensurationHeightResult"/>.</returns>
        internal static MensurationHeightResult FromJson(string json)
        {
            MensurationHeightResult result = null;
            var serializer = new JavaScriptSerializer();
            // The as-cast yields null for a JSON array or scalar, so the method then returns null.
            var dict = serializer.DeserializeObject(json) as IDictionary<string, object>;
            if (dict != null)
            {
                result = new MensurationHeightResult();
                // A key that is present but holds a non-string value gives null here, not the
                // empty string.
                result.Name = dict.ContainsKey("name") ? dict["name"] as string : "";
                result.SensorName = dict.ContainsKey("sensorName") ? dict["sensorName"] as string : "";

                // If "height" is absent or not an object, Height is left null.
                var providedHeightDict = dict.ContainsKey("height") ? dict["height"] as IDictionary<string, object> : null;
                if (providedHeightDict != null)
                {
                    LinearUncertaintyValue lValue = new LinearUncertaintyValue();
                    // InvariantCulture makes a string such as "12.5" parse the same under any
                    // current culture. A present but null value converts to 0, not NaN.
                    lValue.Value = providedHeightDict.ContainsKey("value") ? System.Convert.ToDouble(providedHeightDict["value"], CultureInfo.InvariantCulture) : double.NaN;
                    lValue.DisplayValue = providedHeightDict.ContainsKey("displayValue") ? providedHeightDict["displayValue"] as string : string.Empty;
                    lValue.Uncertainty = providedHeightDict.ContainsKey("uncertainty") ? System.Convert.ToDouble(providedHeightDict["uncertainty"], CultureInfo.InvariantCulture) : double.NaN;
                    // An unrecognized or missing unit falls back to meters. For example,
                    // "esriFeet" maps to esriFeet, while "" maps to esriMeters.
                    lValue.LinearUnit = UncertaintyValueBase.StringToLinearUnit(providedHeightDict.ContainsKey("unit") ? providedHeightDict["unit"] as string : "", esriUnits.esriMeters);
                    result.Height = lValue;
                }
            }
            return result;
        }
    }
}
