using System;
using System.Windows;
using System.Windows.Data;

namespace ESRI.ArcGIS.Client.FeatureService.Symbols
{
    /// <summary>
    /// Converts a PictureFillSymbol to a Rect
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class RectConverter : IValueConverter
    {
        #region IValueConverter Members
        /// <summary>
        /// Converts a <see cref="PictureFillSymbol"/> to a <see cref="Rect"/>
        /// <param name="targetType">Target type</param>
        /// <param name="value">Value</param>
        /// <param name="parameter">Binding parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>The converted value</returns>
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way conversion, only to Rect. The rectangle starts at 0,0 and takes the symbol's
            // Width and Height. Any other target type or value, including null, throws.
            if (targetType == typeof(Rect))
            {
                if (value is PictureFillSymbol)
                {
                    PictureFillSymbol m =  value as PictureFillSymbol;
                    return new Rect(0.0, 0.0, m.Width, m.Height);
                }
                else
                {
                    throw new NotSupportedException("RectConverter expects a PictureFillSymbol");
                }
            }
            else
            {
                throw new NotSupportedException(string.Format("RectConverter does not support type {0}", targetType));
            }
        }

        /// <summary>
        /// Converts a <see cref="Rect"/> to a <see cref="PictureFillSymbol"/>
        /// <param name="targetType">Target type</param>
        /// <param name="value">Value</param>
        /// <param name="parameter">Binding parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>The converted value</returns>
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Binding back from a Rect is never supported.
            throw new NotSupportedException();
        }
        #endregion
    }
}
