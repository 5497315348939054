/*
 * Builds the time settings of a feature service layer from a parsed JSON dictionary.
 * FromDictionary reads the field names and the interval itself. It turns the two-element
 * "timeExtent" array into a TimeExtent, and it passes the nested "timeReference" and
 * "exportOptions" objects to the FromDictionary methods of TimeReference and ExportOptions. Any
 * key that is absent leaves its property at the default.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.FeatureService
{
  [DataContract]
  internal class TimeInfo {

    [DataMember(Name = "startTimeField")]
    public string StartTimeField { get; set; }

    [DataMember(Name = "endTimeField")]
    public string EndTimeField { get; set; }

    [DataMember(Name = "trackIdField")]
    public string TrackIdField { get; set; }

    [DataMember(Name = "timeExtent")]
    public TimeExtent TimeExtent { get; set; }

    [DataMember(Name = "timeReference")]
    public TimeReference TimeReference { get; set; }

    [DataMember(Name = "timeInterval")]
    public int TimeInterval { get; set; }

    [DataMember(Name = "timeIntervalUnits")]
    public string TimeIntervalUnits { get; set; }

    [DataMember(Name = "exportOptions")]
    public ExportOptions ExportOptions { get; set; }

    internal static TimeInfo FromDictionary(IDictionary<string, object> dictionary) {
      if (dictionary == null)
        return null;
      var t = new TimeInfo();
      if (dictionary.ContainsKey("startTimeField"))
        t.StartTimeField = dictionary["startTimeField"] as string;
      if (dictionary.ContainsKey("endTimeField"))
        t.EndTimeField = dictionary["endTimeField"] as string;
      if (dictionary.ContainsKey("trackIdField"))
        t.TrackIdField = dictionary["trackIdField"] as string;
      if (dictionary.ContainsKey("timeIntervalUnits"))
        t.TimeIntervalUnits = dictionary["timeIntervalUnits"] as string;
      // The value must be a boxed int. A long or double stored here makes the unboxing cast throw.
      if (dictionary.ContainsKey("timeInterval"))
        t.TimeInterval = (int)dictionary["timeInterval"];

      // The extent arrives as a list of millisecond offsets from Services.MapService.Epoch.
      if (dictionary.ContainsKey("timeExtent") && dictionary["timeExtent"] is IEnumerable) {
        var items = dictionary["timeExtent"] as IEnumerable;
        var extent = new TimeExtent();
        int i = 0;
        bool break2 = false;
        // The first item sets Start and the second sets End. TimeExtent is assigned only after
        // both are read, and the loop then stops, so later items are ignored. With fewer than two
        // items, TimeExtent stays null. Example: [1000, 5000] gives Start = Epoch + 1 s and End =
        // Epoch + 5 s.
        foreach (var item in items) {
          // The invariant culture lets a numeric string convert the same way on every machine
          // locale.
          var time = Services.MapService.Epoch.AddMilliseconds(Convert.ToInt64(item, CultureInfo.InvariantCulture));
          if (i == 0) {
            extent.Start = time;
            i++;
          }
          else if (i == 1) {
            extent.End = time;
            i++;
          }
          if (i == 2) {
            t.TimeExtent = extent;
            break2 = true;
          }
          if (break2)
            break;
        }
      }

      // If a nested value is not a dictionary, the "as" cast passes null, so the property ends up
      // null.
      if (dictionary.ContainsKey("timeReference"))
        t.TimeReference = TimeReference.FromDictionary(dictionary["timeReference"] as IDictionary<string, object>);
      if (dictionary.ContainsKey("exportOptions"))
        t.ExportOptions = ExportOptions.FromDictionary(dictionary["exportOptions"] as IDictionary<string, object>);
      return t;
    }

  }
}
