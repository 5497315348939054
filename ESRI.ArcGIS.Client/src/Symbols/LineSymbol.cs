using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Defines the way that polylines are drawn: a stroke of a given color and width. Base class of
    /// the other line symbols.
    /// </summary>
    [KnownType(typeof(SimpleLineSymbol))]
    [KnownType(typeof(CartographicLineSymbol))]
    public class LineSymbol : Symbol
    {
        /// <summary>
        /// Creates a new instance of the LineSymbol class: a solid black line 1 pixel wide.
        /// </summary>
        public LineSymbol()
        {
            this.Color = new SolidColorBrush(Colors.Black);
            this.Width = 1;
            // A plain line symbol draws as a solid line until a derived symbol or the caller sets
            // another template.
            this.ControlTemplate = ResourceData.Dictionary["SimpleLineSymbol_Solid"] as ControlTemplate;
        }

        #region Color

        /// <summary>
        /// Identifies the <see cref="Color"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Brush), typeof(LineSymbol), new PropertyMetadata(OnColorPropertyChanged));

        /// <summary>
        /// Gets or sets the brush of the line.
        /// </summary>
        public Brush Color
        {
            get { return (Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        private static void OnColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LineSymbol)d).OnPropertyChanged("Color");
        }

        #endregion

        #region Width

        /// <summary>
        /// Identifies the <see cref="Width"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(LineSymbol), new PropertyMetadata(1.0, OnWidthPropertyChanged));

        /// <summary>
        /// Gets or sets the stroke width in device independent units (1/96th inch).
        /// </summary>
        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        private static void OnWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LineSymbol)d).OnPropertyChanged("Width");
        }

        #endregion
    }
}
