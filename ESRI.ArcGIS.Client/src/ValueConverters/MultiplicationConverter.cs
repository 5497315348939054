/*
 * Binding converter that multiplies the bound value by the converter parameter, parsing both with
 * the invariant culture, and returns the product as the binding's target type.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.ComponentModel;

namespace ESRI.ArcGIS.Client.ValueConverters
{
  /// <summary>
  /// Multiplies the bound value by the converter parameter.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public sealed class MultiplicationConverter : IValueConverter
  {
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
      if (targetType == typeof(double))
      {
        double val = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        double param = System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        return val * param;
      }
      if (targetType == typeof(float))
      {
        float val = System.Convert.ToSingle(value, CultureInfo.InvariantCulture);
        float param = System.Convert.ToSingle(parameter, CultureInfo.InvariantCulture);
        return val * param;
      }
      if (targetType == typeof(int))
      {
        double val = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        double param = System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        // The int case multiplies in double, then rounds with midpoint-to-even rounding. So 3 ×
        // 0.5 gives 2, and 5 × 0.5 (2.5) also gives 2.
        return (int)Math.Round(val * param);
      }

      // Any other target type, including nullable double, throws here. ConvertBack always throws,
      // so a binding that writes back to its source would fail.
      throw new NotSupportedException(string.Format(ESRI.ArcGIS.Client.Properties.Resources.MultiplicationConverter_TypeNotSupported, targetType));
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
