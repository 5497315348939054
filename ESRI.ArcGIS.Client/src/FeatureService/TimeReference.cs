/*
 * Holds a layer's time zone and daylight saving flag. FromDictionary fills it from a parsed JSON
 * dictionary when TimeInfo.FromDictionary reads its "timeReference" entry.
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
  internal class TimeReference {

    [DataMember(Name = "timeZone")]
    public string TimeZone { get; set; }

    [DataMember(Name = "respectsDaylightSaving")]
    public bool RespectsDaylightSaving { get; set; }

    internal static TimeReference FromDictionary(IDictionary<string, object> dictionary) {
      if (dictionary == null)
        return null;
      var t = new TimeReference();
      if (dictionary.ContainsKey("timeZone"))
        t.TimeZone = dictionary["timeZone"] as string;
      // Convert.ToBoolean accepts a bool or the strings "true" and "false", ignoring case. Other
      // strings throw a FormatException.
      if (dictionary.ContainsKey("respectsDaylightSaving"))
        t.RespectsDaylightSaving = Convert.ToBoolean(dictionary["respectsDaylightSaving"]);
      return t;
    }

  }
}
