using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A class breaks renderer symbolizes each graphic by the class its numeric attribute value
    /// falls in, for example population ranges drawn in deepening colors. The value can first be
    /// normalized by another field, by a total, or by its logarithm.
    /// </summary>
    [ContentProperty("Classes")]
    public sealed class ClassBreaksRenderer : DependencyObject, IRenderer, INotifyPropertyChanged, ILegendSupport, IJsonSerializable
    {
        /// <summary>
        /// Identifies the Classes dependency property.
        /// </summary>
        private static readonly DependencyProperty ClassesProperty =
            DependencyProperty.Register("Classes", typeof(ObservableCollection<ClassBreakInfo>),
            typeof(ClassBreaksRenderer), null);

        /// <summary>
        /// Initializes a new instance of the <see cref="ClassBreaksRenderer"/> class.
        /// </summary>
        public ClassBreaksRenderer()
        {
            this.SetValue(ClassesProperty, new RendererInfoCollection<ClassBreakInfo>(OnLegendChanged));
            this.Classes.CollectionChanged += (o, e) => OnPropertyChanged("Classes.Count");
            NormalizationTotal = double.NaN;
        }

        /// <summary>
        /// Gets the class breaks, tried in order.
        /// </summary>
        public ObservableCollection<ClassBreakInfo> Classes
        {
            get { return (ObservableCollection<ClassBreakInfo>)GetValue(ClassesProperty); }
        }

        /// <summary>
        /// Gets or sets the numeric field whose value is classified.
        /// </summary>
        public string Field
        {
            get { return _field; }
            set { if (_field != value) { _field = value; OnPropertyChanged("Field"); } }
        }
        private string _field;

        /// <summary>
        /// Gets or sets the symbol of graphics that fall in no class.
        /// </summary>
        public Symbol DefaultSymbol
        {
            get { return defaultSymbol; }
            set
            {
                if (defaultSymbol != value)
                {
                    if (defaultSymbol != null)
                        defaultSymbol.PropertyChanged -= Symbol_PropertyChanged;
                    defaultSymbol = value;
                    if (defaultSymbol != null)
                        defaultSymbol.PropertyChanged += Symbol_PropertyChanged;
                    OnPropertyChanged("DefaultSymbol");
                    OnLegendChanged();
                }
            }
        }
        private Symbol defaultSymbol;

        /// <summary>
        /// Gets or sets how the value is normalized before it is classified.
        /// </summary>
        public NormalizationType NormalizationType
        {
            get { return normalizationType; }
            set { if (normalizationType != value) { normalizationType = value; OnPropertyChanged("NormalizationType"); } }
        }
        private NormalizationType normalizationType;

        /// <summary>
        /// Gets or sets the field the value is divided by, when <see cref="NormalizationType"/> is Field.
        /// </summary>
        public string NormalizationField
        {
            get { return normalizationField; }
            set { if (normalizationField != value) { normalizationField = value; OnPropertyChanged("NormalizationField"); } }
        }
        private string normalizationField;

        /// <summary>
        /// Gets or sets the total the value is a percentage of, when <see cref="NormalizationType"/>
        /// is PercentOfTotal. NaN when not given.
        /// </summary>
        public double NormalizationTotal
        {
            get { return normalizationTotal; }
            set { if (!normalizationTotal.Equals(value)) { normalizationTotal = value; OnPropertyChanged("NormalizationTotal"); } }
        }
        private double normalizationTotal;

        /// <summary>
        /// Gets the symbol of the first class whose range holds the graphic's (normalized) value;
        /// a range includes both its minimum and its maximum. A missing or non-numeric value, or
        /// one that cannot be normalized, gets <see cref="DefaultSymbol"/>.
        /// </summary>
        /// <param name="graphic">The graphic to symbolize.</param>
        public Symbol GetSymbol(Graphic graphic)
        {
            double value;
            if (graphic == null || !TryGetValue(graphic.Attributes, Field, out value))
                return DefaultSymbol;

            switch (NormalizationType)
            {
                case NormalizationType.Field:
                    double divisor;
                    if (!TryGetValue(graphic.Attributes, NormalizationField, out divisor) || divisor == 0)
                        return DefaultSymbol;
                    value /= divisor;
                    break;
                case NormalizationType.Log:
                    if (value <= 0)
                        return DefaultSymbol;
                    value = Math.Log10(value);
                    break;
                case NormalizationType.PercentOfTotal:
                    if (double.IsNaN(NormalizationTotal) || NormalizationTotal == 0)
                        return DefaultSymbol;
                    value = value / NormalizationTotal * 100;
                    break;
            }

            foreach (ClassBreakInfo info in Classes)
            {
                if (info != null && value >= info.MinimumValue && value <= info.MaximumValue)
                    return info.Symbol;
            }
            return DefaultSymbol;
        }

        private static bool TryGetValue(IDictionary<string, object> attributes, string name, out double value)
        {
            value = double.NaN;
            if (name == null || attributes == null || !attributes.ContainsKey(name) || !(attributes[name] is IConvertible))
                return false;
            try
            {
                value = Convert.ToDouble(attributes[name], CultureInfo.InvariantCulture);
            }
            catch
            {
                // Strings that are no number, and dates, have no class.
                return false;
            }
            return !double.IsNaN(value);
        }

        #region ILegendSupport Members

        /// <summary>
        /// Queries the legend infos: the default symbol first, when set, then one item a class,
        /// labeled "minimum - maximum" when the class has no label.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="errorCallback">The error callback.</param>
        public void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            List<LegendItemInfo> legendItemInfos = new List<LegendItemInfo>();
            WaitSymbols waitSymbols = new WaitSymbols();

            if (DefaultSymbol != null)
            {
                var defaultLegendItemInfo = new LegendItemInfo();
                waitSymbols.Add(defaultLegendItemInfo, DefaultSymbol);
                legendItemInfos.Add(defaultLegendItemInfo);
            }

            foreach (ClassBreakInfo info in Classes)
            {
                var legendItemInfo = new LegendItemInfo
                {
                    Description = info.Description,
                    Label = string.IsNullOrEmpty(info.Label)
                        ? string.Format(CultureInfo.CurrentCulture, "{0} - {1}", info.MinimumValue, info.MaximumValue)
                        : info.Label
                };
                waitSymbols.Add(legendItemInfo, info.Symbol);
                legendItemInfos.Add(legendItemInfo);
            }

            var layerLegendInfo = new LayerLegendInfo
            {
                LegendItemInfos = legendItemInfos
            };

            waitSymbols.Wait(() =>
                {
                    if (callback != null)
                        callback(layerLegendInfo);
                });
        }

        /// <summary>
        /// Occurs when the legend has changed.
        /// </summary>
        public event EventHandler<EventArgs> LegendChanged;

        private void OnLegendChanged()
        {
            var legendChanged = LegendChanged;
            if (legendChanged != null)
                legendChanged(this, EventArgs.Empty);
        }

        private void Symbol_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnLegendChanged();
        }

        #endregion

        /// <summary>
        /// Occurs when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the JSON representation of the class breaks renderer.
        /// </summary>
        public string ToJson()
        {
            StringBuilder json = new StringBuilder();
            // Symbols here serialize at once, so nothing is left pending.
            var pendingImages = 0;
            using (JsonWriter writer = new JsonWriter(new StringWriter(json)))
            {
                writer.StartObject();

                writer.WriteProperty("type", "classBreaks");
                writer.AppendProperty("field", Field, true);
                writer.AppendProperty("minValue", Classes.Count > 0 ? Classes[0].MinimumValue : 0, true);
                if (NormalizationType != NormalizationType.None)
                {
                    writer.AppendProperty("normalizationType", "esriNormalizeBy" + NormalizationType, true);
                    if (NormalizationType == NormalizationType.Field)
                        writer.AppendProperty("normalizationField", NormalizationField, true);
                    if (!double.IsNaN(NormalizationTotal))
                        writer.AppendProperty("normalizationTotal", NormalizationTotal, true);
                }

                var defaultSymbolJson = JsonSerializableExtensions.SerializeToJson(DefaultSymbol, null, ref pendingImages);
                if (!string.IsNullOrEmpty(defaultSymbolJson))
                {
                    writer.StartAppendProperty("defaultSymbol");
                    writer.WriteJsonValue(defaultSymbolJson);
                }

                if (Classes.Count > 0)
                {
                    writer.StartAppendProperty("classBreakInfos");
                    writer.WriteJsonArrayValue(Classes.Select(a => a.ToJsonInternal(null, ref pendingImages)).ToList());
                }

                writer.EndObject();
            }
            return json.ToString();
        }
    }
}
