/*
 * Holds the export time settings of a service's time information. FromDictionary fills it from a
 * parsed JSON dictionary, and TimeInfo.FromDictionary calls it for the "exportOptions" entry. The
 * DataMember names match the JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.FeatureService
{
  [DataContract]
  internal class ExportOptions {

    [DataMember(Name = "useTime")]
    public bool UseTime { get; set; }

    [DataMember(Name = "timeDataCumulative")]
    public bool TimeDataCumulative { get; set; }

    [DataMember(Name = "timeOffset")]
    public int TimeOffset { get; set; }

    [DataMember(Name = "timeOffsetUnits")]
    public string TimeOffsetUnits { get; set; }

    internal static ExportOptions FromDictionary(IDictionary<string, object> dictionary) {
      // A null dictionary gives null, not an empty object. A missing key leaves its property at
      // the default: false, 0 or null.
      if (dictionary == null)
        return null;
      var t = new ExportOptions();
      if (dictionary.ContainsKey("useTime"))
        t.UseTime = Convert.ToBoolean(dictionary["useTime"]);
      if (dictionary.ContainsKey("timeDataCumulative"))
        t.TimeDataCumulative = Convert.ToBoolean(dictionary["timeDataCumulative"]);
      // Convert.ToInt32 rounds a double JSON number to the nearest integer, with ties going to the
      // even number, so 2.5 becomes 2.
      if (dictionary.ContainsKey("timeOffset"))
        t.TimeOffset = Convert.ToInt32(dictionary["timeOffset"]);
      // The "as" cast gives null when the value is not a string.
      if (dictionary.ContainsKey("timeOffsetUnits"))
        t.TimeOffsetUnits = dictionary["timeOffsetUnits"] as string;
      return t;
    }

  }
}
