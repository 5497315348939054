using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Specifies break values, unit, and color/size information for placing 
    /// symbols to represent aging data.
    /// </summary>
    [ContentProperty("TimeClasses")]
    public class TimeClassBreaksAger : DependencyObject, ISymbolInterpolator, IJsonSerializable
    {
        #region TimeClasses DependencyProperty
        /// <summary>
        /// Identifies the read-only <see cref="TimeClasses"/> dependency property.
        /// </summary>
        private static readonly DependencyProperty TimeClassesProperty = 
            DependencyProperty.Register("TimeClasses", typeof(ObservableCollection<TimeClassBreakInfo>), typeof(TimeClassBreaksAger), null);

        /// <summary>
        /// Gets the TimeClassBreakInfos that will update the symbols for the Graphics.
        /// </summary>
        public ObservableCollection<TimeClassBreakInfo> TimeClasses
        {
            get
            {
              // The collection is created once in the constructor and there is no public setter,
              // so callers change its contents but never replace it.
              return (ObservableCollection<TimeClassBreakInfo>)GetValue(TimeClassesProperty);
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeClassBreaksAger"/> class.
        /// </summary>
        public TimeClassBreaksAger()
        {
            // Create the read-only TimeClassBreakInfos
            SetValue(TimeClassesProperty, new ObservableCollection<TimeClassBreakInfo>());

            // Default values
            Unit = TimeUnit.Days; 
        }

        /// <summary>
        /// Gets or sets the TimeUnit used to calculate the age of the graphic.
        /// </summary>
        public TimeUnit Unit { get; set; }

        #region Interpolation

        /// <summary>
        /// Returns an interpolated Symbol.
        /// </summary>
        /// <param name="symbol">The template Symbol.</param>
        /// <param name="graphic">The Graphic that holds the end attribute values.</param>
        /// <param name="startValue">The current date/time, stored as a ticks value, 
        /// against which the age of the Graphic is measured.</param>
        /// <param name="endValue">Not used.</param>
        /// <param name="objectValue">Encodes the date/time value for the Graphic, stored as 
        /// the number of ticks (100 nanosecond intervals) since 12:00:00 midnight, January 1, 0001 A.D. 
        /// (C.E.) Greenwich Mean Time (GMT) in the Gregorian calendar.</param>
        /// <returns>An interpolated Symbol.</returns>
        public Symbol GetInterpolatedSymbol(Symbol symbol, Graphic graphic, double startValue, double endValue, double objectValue)
        {
            if (symbol != null && SymbolInterpolatorUtility.IsSupportedSymbol(symbol))
            {
                // Both values are tick counts, and they are truncated to long when the DateTimes
                // are built.
                DateTime now = new DateTime((long)startValue), then = new DateTime((long)objectValue);

                double age = GetTimeUnit(then, now, Unit);
                foreach (TimeClassBreakInfo tc in this.TimeClasses)
                {
                    // Classes are checked in collection order and the first match wins, so
                    // overlapping ranges depend on that order. The range is [MinimumAge,
                    // MaximumAge); the extra equality test still matches MinimumAge when it equals
                    // MaximumAge.
                    if (age == tc.MinimumAge || (age >= tc.MinimumAge && age < tc.MaximumAge))
                    {
                        Brush b = null;
                        double opacity = double.NaN;

                        // A fully transparent black color means "not set", and the template
                        // symbol's own brush is kept.
                        if (tc.Color != Color.FromArgb(0, 0, 0, 0))
                        {
                            b = new SolidColorBrush(tc.Color);
                        }
                        else
                        {
                            b = SymbolInterpolatorUtility.GetSymbolBrush(symbol);
                        }

                        double size = SymbolInterpolatorUtility.GetSymbolSize(symbol);
                        if (!double.IsNaN(tc.Size))
                        {
                            size = tc.Size;
                        }
                        // Opacity is applied only when it is below 1 and a brush exists; otherwise
                        // NaN is passed, meaning no change.
                        if (tc.Opacity < 1 && b != null)
                        {
                            opacity = tc.Opacity;
                        }
                        return SymbolInterpolatorUtility.GetInterpolatedSymbol(symbol, b, size, opacity);
                    }
                }
            }
            // The template symbol is returned unchanged when it is null, unsupported, or its age
            // matches no class.
            return symbol;
        }

        /// <summary>
        /// Calculates the age of the Graphic.
        /// </summary>
        /// <param name="start">DateTime of the graphics current date attribute.</param>
        /// <param name="end">DateTime of now.</param>
        /// <param name="Unit">Base age unit.</param>
        /// <returns>Time unit value for the Graphic.</returns>
        private static double GetTimeUnit(DateTime start, DateTime end, TimeUnit Unit)
        {
            TimeSpan age = end - start;
            switch (Unit)
            {
                case TimeUnit.Days:
                    return age.TotalDays;
                case TimeUnit.Hours:
                    return age.TotalHours;
                case TimeUnit.Milliseconds:
                    return age.TotalMilliseconds;
                case TimeUnit.Minutes:
                    return age.TotalMinutes;
                case TimeUnit.Seconds:
                    return age.TotalSeconds;
                case TimeUnit.Weeks:
                    // Weeks are derived from days, for example 10.5 days gives 1.5 weeks.
                    return age.TotalDays / 7;
            }
            // Total difference in years, months and days
            int years = end.Year - start.Year;
            int months = end.Month - start.Month;
            int days = end.DayOfYear - start.DayOfYear;

            if (Unit == TimeUnit.Years) {
                // Years are approximate, for example from March 1, 2020 to March 31, 2021 gives 1
                // + 30/365, about 1.08. A negative DayOfYear difference lowers the result.
                return (double)years + (double)days / 365;
            }

            if (Unit == TimeUnit.Months)
            {
                // Months are approximate: whole month and year differences plus a day fraction,
                // for example Jan 10 to Mar 25 gives 2 + 15/30.4, about 2.49.
                return (double)months + (double)(years * 12) + (end.Day - start.Day) / 30.4;                        
            }

            // This is reached only for units not handled above, and returns the raw tick count.
            return age.Ticks;
        }
        #endregion

        #region IJsonSerializable Members

        /// <summary>
        /// Returns a JSON representation of this item.
        /// </summary>
        /// <returns>JSON formatted string of this object.</returns>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter json = new JsonWriter(sw))
            {
                json.StartObject();

                // The unit is written as an enum name with a prefix, for example Days becomes
                // "esriTimeUnitDays".
                json.WriteProperty("ageUnits", string.Format("esriTimeUnit{0}", this.Unit));

                if (this.TimeClasses != null && this.TimeClasses.Count > 0)
                {
                    json.StartAppendProperty("agerClassBreakInfos");
                    json.WriteJsonArrayValue(this.TimeClasses.Select((a) => { return a.ToJson(); }));
                }

                json.EndObject();
            }
            return sb.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Represents a TimeClassBreakInfo that applies to 
    /// a TimeClassBreaksAger.
    /// </summary>
    public class TimeClassBreakInfo : IJsonSerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TimeClassBreakInfo"/> class.
        /// </summary>
        public TimeClassBreakInfo()
        {
            this.Opacity = 1;
            this.Size = double.NaN;
            // MaximumAge set to MaxValue means the class has no upper bound; ToJson then leaves
            // out "oldestAge".
            this.MaximumAge = Double.MaxValue;
            // Transparent black means "no color change", and both the ager and ToJson test for
            // this exact value.
            this.Color = Color.FromArgb(0, 0, 0, 0);
        }

        /// <summary>
        /// Gets or sets the lower bounds of the age break. Graphic's age that fall
        /// between MinimumAge and MaximumAge are drawn with the current TimeInfo.
        /// </summary>
        public double MinimumAge { get; set; }

        /// <summary>
        /// Gets or sets the upper bounds of the age break. Graphic's age that fall
        /// between MinimumAge and MaximumAge are drawn with the current TimeInfo.
        /// </summary>
        public double MaximumAge { get; set; }

        /// <summary>
        /// Gets or sets the Color shift to indicate age.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Gets or sets the Size change to indicate age.
        /// </summary>
        public double Size { get; set; }

        /// <summary>
        /// Gets or sets the Opacity change to indicate age.
        /// </summary>
        public double Opacity { get; set; }

        /// <summary>
        /// The JSON string to be serialized.
        /// </summary>
        /// <returns>A JSON string.</returns>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter json = new JsonWriter(sw))
            {
                json.StartObject();

                // Only set values are written; the defaults from the constructor are left out,
                // except "alpha", which is always written.
                if(this.MaximumAge != Double.MaxValue)
                {
                    json.WriteProperty("oldestAge", this.MaximumAge);
                }
                if(this.Color != Color.FromArgb(0, 0, 0, 0))
                {
                    json.AppendProperty("color", ArcGISJsonWriter.ColorToJsonColor(this.Color), false);
                }
                if(!double.IsNaN(this.Size))
                {
                    json.AppendProperty("size", ArcGISJsonWriter.FromPixelsToPoints(this.Size));
                }
                json.AppendProperty("alpha", this.Opacity);
                json.EndObject();
            }
            return sb.ToString();
        }
    }
}
