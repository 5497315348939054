using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Base class of all symbols. A symbol carries the <see cref="ControlTemplate"/> that draws a
    /// graphic; the template binds to the symbol's properties through Symbol.X paths, and every
    /// property change is reported through <see cref="PropertyChanged"/>.
    /// </summary>
    [KnownType(typeof(MarkerSymbol))]
    [KnownType(typeof(LineSymbol))]
    [KnownType(typeof(FillSymbol))]
    public abstract class Symbol : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Identifies the <see cref="ControlTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ControlTemplateProperty =
            DependencyProperty.Register("ControlTemplate", typeof(ControlTemplate), typeof(Symbol), new PropertyMetadata(OnControlTemplatePropertyChanged));

        /// <summary>
        /// Gets or sets the template that draws graphics with this symbol.
        /// </summary>
        public ControlTemplate ControlTemplate
        {
            get { return (ControlTemplate)GetValue(ControlTemplateProperty); }
            set { SetValue(ControlTemplateProperty, value); }
        }

        /// <summary>
        /// A graphic drawn with this symbol swaps its element's template when it hears this change.
        /// </summary>
        private static void OnControlTemplatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Symbol)d).OnPropertyChanged("ControlTemplate");
        }

        /// <summary>
        /// Occurs when a property of the symbol changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the named property.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
