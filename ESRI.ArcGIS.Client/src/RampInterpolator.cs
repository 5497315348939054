using System;
using System.Text;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// RampInterpolator uses ColorRange, SizeRange and OpacityRange to interpolate symbol
    /// </summary>
    public class RampInterpolator : ISymbolInterpolator, IJsonSerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RampInterpolator"/> class.
        /// </summary>
        public RampInterpolator()
        {
        }

        /// <summary>
        /// Gets or sets the size range used during interpolation.
        /// </summary>
        /// <value>The size range.</value>
        public SizeRange SizeRange
        { get; set; }

        /// <summary>
        /// Gets or sets the opacity range used during interpolation.
        /// </summary>
        /// <value>The opacity range.</value>
        public OpacityRange OpacityRange
        { get; set; }

        /// <summary>
        /// Gets or sets the color range used during interpolation.
        /// </summary>
        /// <value>The color range.</value>
        public ColorRange ColorRange
        { get; set; }

        #region ISymbolInterpolator Members

        /// <summary>
        /// Returns interpolated Symbol
        /// </summary>
        /// <param name="symbol">symbol to interpolate.</param>
        /// <param name="graphic">interpolated Graphic</param>
        /// <param name="startValue">The start value.</param>
        /// <param name="endValue">The end value.</param>
        /// <param name="objectValue">The data value.</param>
        /// <returns>An interpolated symbol for the data value specified.</returns>
        public Symbol GetInterpolatedSymbol(Symbol symbol,
                                            Graphic graphic,
                                            double startValue,
                                            double endValue,
                                            double objectValue)
        {
            // An unsupported or null symbol is returned as it is, with no change.
            if (symbol != null && SymbolInterpolatorUtility.IsSupportedSymbol(symbol))
            {
                // The data value is measured from startValue. For example, start 10, end 30 and
                // value 20 give 10/20, which is 0.5 along each range.
                double deltaValue = endValue - startValue;
                double interpolateValue = objectValue - startValue;
                Brush symbolColor = null;
                double symbolSize = SymbolInterpolatorUtility.GetSymbolSize(symbol);
                // NaN is passed on when opacity is not interpolated, so the utility can tell that
                // opacity was not set.
                double symbolOpacity = Double.NaN;
                if (ColorRange != null)
                {
                    // When both colours are equal, that colour is used directly, so no
                    // interpolation is done.
                    if (ColorRange.From != ColorRange.To)
                    {
                        symbolColor = InterpolateColor(interpolateValue, deltaValue,
                                                       ColorRange.From, ColorRange.To);
                    }
                    else
                    {
                        symbolColor = new SolidColorBrush(ColorRange.From);
                    }
                }
                else
                {
                    // With no colour range, the symbol's own brush is kept. If it is null, the
                    // opacity step below is skipped.
                    symbolColor = SymbolInterpolatorUtility.GetSymbolBrush(symbol);
                }
                if (SizeRange != null)
                {
                    symbolSize = InterpolateNumber(interpolateValue, deltaValue,
                                                   SizeRange.From, SizeRange.To);
                }
                // Opacity needs a brush to act on, so it is skipped when there is no colour.
                if (OpacityRange != null && symbolColor != null)
                {
                    symbolOpacity = InterpolateNumber(interpolateValue, deltaValue,
                                                     OpacityRange.From, OpacityRange.To);
                }
                return SymbolInterpolatorUtility.GetInterpolatedSymbol(symbol, symbolColor, symbolSize, symbolOpacity);
            }
            return symbol;
        }

        #endregion
        /// <summary>
        /// Unlike InterpolateColor, this result is not clamped. A value outside start..end
        /// extrapolates, for example 1.5 along size 10→1 gives -3.5. A zero span returns
        /// startNumber.
        /// </summary>
        private double InterpolateNumber(double value, double max, double startNumber, double endNumber)
        {
            if (max != 0)
            {
                double percentage = value / max;
                return percentage * (endNumber - startNumber) + startNumber;
            }
            return startNumber;
        }

        private static Brush InterpolateColor(double value, double max, System.Windows.Media.Color from, System.Windows.Media.Color to)
        {
            // A zero span, where start equals end, would divide by zero. The start colour is used
            // instead.
            if (max == 0)
            {// if max is 0, just return the start color
                return new SolidColorBrush(from);
            }
            else
            {
                double percentage = value / max;
                // The fraction is clamped to 0..1, so values outside the range get the end
                // colours.
                if (percentage >= 1)
                {
                    return new SolidColorBrush(to);
                }
                else if (percentage <= 0)
                {
                    return new SolidColorBrush(from);
                }
                // Each channel, alpha included, is blended on its own. For example, white to black
                // at 0.25 gives 191 for R, G and B.
                byte red = (byte)Math.Round(from.R * (1 - percentage) + to.R * percentage);
                byte green = (byte)Math.Round(from.G * (1 - percentage) + to.G * percentage);
                byte blue = (byte)Math.Round(from.B * (1 - percentage) + to.B * percentage);
                byte alpha = (byte)Math.Round(from.A * (1 - percentage) + to.A * percentage);
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, red, green, blue));
            }
        }

        /// <summary>
        /// To the json.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();

            using (System.IO.TextWriter textWriter = new System.IO.StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonWriter(textWriter))
                {
                    jsonWriter.StartObject();
                    if(ColorRange != null)
                    {
                        jsonWriter.StartAppendProperty("colorRange");
                        jsonWriter.WriteArrayValue(new object[] {ArcGISJsonWriter.ColorToJsonColor(ColorRange.From),
                        ArcGISJsonWriter.ColorToJsonColor(ColorRange.To)});
                    }
                    if(SizeRange != null)
                    {
                        jsonWriter.StartAppendProperty("sizeRange");
                        // The service expects sizes in points, while the ranges hold pixels.
                        jsonWriter.WriteArrayValue(new double[]{ArcGISJsonWriter.FromPixelsToPoints(SizeRange.From),
                        ArcGISJsonWriter.FromPixelsToPoints(SizeRange.To)});
                    }
                    if(OpacityRange != null)
                    {
                        jsonWriter.StartAppendProperty("alphaRange");
                        // This is written as the inverse of opacity scaled to 0–255. For example,
                        // opacity 1 gives 0 and opacity 0.2 gives 204.
                        jsonWriter.WriteArrayValue(new double[]{255 - OpacityRange.From * 255,
                        255 - OpacityRange.To * 255});
                    }
                    jsonWriter.EndObject();
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Represents the from range points and the to range points 
    /// to define the size of rendered symbols.
    /// </summary>
    public class SizeRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SizeRange"/> class.
        /// </summary>
        public SizeRange()
        {
            // By default, the lowest value gets the largest symbol.
            From = 10;
            To = 1;
        }
    
        /// <summary>
        /// Gets or sets the size in pixelWidth unit for lowest value.
        /// </summary>
        /// <value>The start value.</value>
        public double From
        { get; set; }

        /// <summary>
        /// Gets or sets the size in pixelWidth unit for max value.
        /// </summary>
        /// <value>The end value.</value>
        public double To
        { get; set; }
    }

    /// <summary>
    /// Represents the from range colors and the to range colors 
    /// to define the colors of rendered symbols.
    /// </summary>
    public class ColorRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ColorRange"/> class.
        /// </summary>
        public ColorRange()
        {
            From = Colors.White;
            To = Colors.Black;
        }
    
        /// <summary>
        /// Gets or sets the color for lowest value.
        /// </summary>
        /// <value>The start value.</value>
        public Color From
        { get; set; }

        /// <summary>
        /// Gets or sets the color for max value.
        /// </summary>
        /// <value>The end value.</value>
        public Color To
        { get; set; }
    }
    /// <summary>
    /// Represents the from range opacity and the to range opacity 
    /// to define the opacity of rendered symbols.
    /// </summary>
    public class OpacityRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpacityRange"/> class.
        /// </summary>
        public OpacityRange()
        {
            // To keeps its default of 0, so by default symbols fade from opaque to fully
            // transparent.
            From = 1;
        }
   
        /// <summary>
        /// Gets or sets the opacity between [0:1] for lowest value.
        /// </summary>
        /// <value>The start value.</value>
        public double From
        { get; set; }
    
        /// <summary>
        /// Gets or sets the opacity between [0:1] for max value.
        /// </summary>
        /// <value>The end value.</value>
        public double To
        { get; set; }
    }
}
