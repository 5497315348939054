using System.ComponentModel;
using System.Windows;
using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The symbol, label and description of one class of a renderer; base class of
    /// <see cref="UniqueValueInfo"/> and <see cref="ClassBreakInfo"/>.
    /// </summary>
    public class RendererInfo : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the symbol of the class.
        /// </summary>
        public Symbol Symbol
        {
            get { return _symbol; }
            set
            {
                if (_symbol != value)
                {
                    // The old symbol travels with the event, so listeners can unhook from it.
                    Symbol oldSymbol = _symbol;
                    _symbol = value;
                    OnPropertyChanged(new PropertyChangedEventArgsEx("Symbol", oldSymbol));
                }
            }
        }
        private Symbol _symbol;

        /// <summary>
        /// Gets or sets the legend label of the class.
        /// </summary>
        public string Label
        {
            get { return _label; }
            set { if (_label != value) { _label = value; OnPropertyChanged("Label"); } }
        }
        private string _label;

        /// <summary>
        /// Gets or sets the legend description of the class.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } }
        }
        private string _description;

        /// <summary>
        /// Occurs when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the named property.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Property change data that also carries the value the property had before.
        /// </summary>
        internal class PropertyChangedEventArgsEx : PropertyChangedEventArgs
        {
            public PropertyChangedEventArgsEx(string propertyName, object oldValue)
                : base(propertyName)
            {
                OldValue = oldValue;
            }

            /// <summary>
            /// Gets the value the property had before the change.
            /// </summary>
            public object OldValue { get; private set; }
        }
    }
}
