using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Defines the way that a polygon is filled with color. Abstract base class for other fill symbols. 
    /// </summary>
    [KnownType(typeof(SimpleFillSymbol))]
    [KnownType(typeof(PictureFillSymbol))]
    public class FillSymbol : Symbol
    {
        /// <summary>
        /// Creates a new instance of the FillSymbol class.
        /// </summary>
        public FillSymbol()
        {
            // Border defaults to black, so a new symbol shows an outline even before a brush is
            // chosen.
            this.BorderBrush = new SolidColorBrush(Colors.Black);
            // A SolidColorBrush built without a color has the default Color, which is fully
            // transparent, so the interior is not painted until Fill is set.
            this.Fill = new SolidColorBrush();

            // Assign the control template from the shared resource dictionary.
            this.ControlTemplate = ResourceData.Dictionary["FillSymbol"] as ControlTemplate;
        }

        #region BorderThickness

        /// <summary>
        /// Identifies the <see cref="BorderThickness"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BorderThicknessProperty =
            DependencyProperty.Register("BorderThickness", typeof(double), typeof(FillSymbol), new PropertyMetadata((double)1, OnBorderThicknessPropertyChanged));

        /// <summary>
        /// Gets or sets the border stroke width in device independent units (1/96th inch).
        /// </summary>
        public double BorderThickness
        {
            get { return (double)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

        /// <summary>
        /// BorderThicknessProperty property changed handler.
        /// </summary>
        /// <param name="d">FillSymbol that changed BorderThickness.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnBorderThicknessPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This handler is registered only on FillSymbol, so the cast cannot come back null in
            // practice; OnPropertyChanged forwards the change to listeners of the symbol.
            FillSymbol source = d as FillSymbol;
            source.OnPropertyChanged("BorderThickness");
        }

        #endregion

        #region BorderBrush

        /// <summary>
        /// Identifies the <see cref="BorderBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(FillSymbol), new PropertyMetadata(OnBorderBrushPropertyChanged));

        /// <summary>
        /// Gets or sets the brush that will be used to paint the border.
        /// </summary>
        public Brush BorderBrush
        {
            get { return GetValue(BorderBrushProperty) as Brush; }
            set { SetValue(BorderBrushProperty, value); }
        }

        /// <summary>
        /// BorderBrushProperty property changed handler.
        /// </summary>
        /// <param name="d">FillSymbol that changed BorderBrush.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnBorderBrushPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FillSymbol source = d as FillSymbol;
            source.OnPropertyChanged("BorderBrush");
        }

        #endregion

        #region Fill

        /// <summary>
        /// Identifies the <see cref="Fill"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(FillSymbol), new PropertyMetadata(OnFillPropertyChanged));

        /// <summary>
        /// Gets or sets the Brush that specifies how the interior of the shape is painted.
        /// </summary>
        public Brush Fill
        {
            get { return GetValue(FillProperty) as Brush; }
            set { SetValue(FillProperty, value); }
        }

        /// <summary>
        /// FillProperty property changed handler.
        /// </summary>
        /// <param name="d">FillSymbol that changed Fill.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnFillPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FillSymbol source = d as FillSymbol;
            source.OnPropertyChanged("Fill");
        }

        #endregion
    }
}
