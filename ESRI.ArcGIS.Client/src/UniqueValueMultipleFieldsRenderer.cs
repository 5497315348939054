using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
    /// A unique value renderer over several fields: a graphic gets the symbol of the info whose
    /// values match its values of <see cref="Fields"/>, field by field.
    /// </summary>
    [ContentProperty("Infos")]
    public sealed class UniqueValueMultipleFieldsRenderer : DependencyObject, IRenderer, INotifyPropertyChanged, ILegendSupport, IJsonSerializable
    {
        /// <summary>
        /// Identifies the Infos dependency property.
        /// </summary>
        private static readonly DependencyProperty InfosProperty =
            DependencyProperty.Register("Infos", typeof(ObservableCollection<UniqueValueMultipleFieldsInfo>),
            typeof(UniqueValueMultipleFieldsRenderer), null);

        /// <summary>
        /// Initializes a new instance of the <see cref="UniqueValueMultipleFieldsRenderer"/> class.
        /// </summary>
        public UniqueValueMultipleFieldsRenderer()
        {
            this.SetValue(InfosProperty, new RendererInfoCollection<UniqueValueMultipleFieldsInfo>(OnLegendChanged));
            this.Infos.CollectionChanged += (o, e) => OnPropertyChanged("Infos.Count");
        }

        /// <summary>
        /// Gets the infos, tried in order.
        /// </summary>
        public ObservableCollection<UniqueValueMultipleFieldsInfo> Infos
        {
            get { return (ObservableCollection<UniqueValueMultipleFieldsInfo>)GetValue(InfosProperty); }
        }

        /// <summary>
        /// Gets or sets the fields whose values together select the symbol.
        /// </summary>
        public string[] Fields
        {
            get { return fields; }
            set { if (fields != value) { fields = value; OnPropertyChanged("Fields"); } }
        }
        private string[] fields;

        /// <summary>
        /// Gets or sets the text that joins the values of the fields in the service's value strings.
        /// </summary>
        public string FieldDelimiter
        {
            get { return fieldDelimiter; }
            set { if (fieldDelimiter != value) { fieldDelimiter = value; OnPropertyChanged("FieldDelimiter"); } }
        }
        private string fieldDelimiter;

        /// <summary>
        /// Gets or sets the symbol of graphics that match no info.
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
        /// Gets or sets the legend label of the default symbol.
        /// </summary>
        public string DefaultLabel
        {
            get { return defaultLabel; }
            set
            {
                if (defaultLabel != value)
                {
                    defaultLabel = value;
                    OnPropertyChanged("DefaultLabel");
                    OnLegendChanged();
                }
            }
        }
        private string defaultLabel;

        /// <summary>
        /// Gets the symbol of the first info whose values all match the graphic's values of the
        /// fields, compared as <see cref="UniqueValueRenderer"/> compares one value; otherwise
        /// <see cref="DefaultSymbol"/>.
        /// </summary>
        /// <param name="graphic">The graphic to symbolize.</param>
        public Symbol GetSymbol(Graphic graphic)
        {
            if (graphic == null || Fields == null || Fields.Length == 0)
                return DefaultSymbol;

            foreach (UniqueValueMultipleFieldsInfo info in Infos)
            {
                if (info != null && info.Values != null && info.Values.Length == Fields.Length && Matches(graphic.Attributes, info.Values))
                    return info.Symbol;
            }
            return DefaultSymbol;
        }

        private bool Matches(IDictionary<string, object> attributes, object[] values)
        {
            for (int i = 0; i < Fields.Length; i++)
            {
                if (!attributes.ContainsKey(Fields[i]))
                    return false;
                object objValue = attributes[Fields[i]];
                object value = values[i];
                bool equal = value == objValue
                    || (objValue != null && value != null && objValue.GetHashCode() == value.GetHashCode())
                    || UniqueValueRenderer.AreEqual(objValue, value);
                if (!equal)
                    return false;
            }
            return true;
        }

        #region ILegendSupport Members

        /// <summary>
        /// Queries the legend infos: the default symbol first, when set, then one item an info,
        /// labeled by its value string when it has no label.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="errorCallback">The error callback.</param>
        public void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            List<LegendItemInfo> legendItemInfos = new List<LegendItemInfo>();
            WaitSymbols waitSymbols = new WaitSymbols();

            if (DefaultSymbol != null)
            {
                var defaultLegendItemInfo = new LegendItemInfo { Label = DefaultLabel };
                waitSymbols.Add(defaultLegendItemInfo, DefaultSymbol);
                legendItemInfos.Add(defaultLegendItemInfo);
            }

            foreach (UniqueValueMultipleFieldsInfo info in Infos)
            {
                var legendItemInfo = new LegendItemInfo
                {
                    Description = info.Description,
                    Label = string.IsNullOrEmpty(info.Label) ? info.ValueString : info.Label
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
        /// Returns the JSON representation of the renderer: a uniqueValue renderer with up to three
        /// fields.
        /// </summary>
        public string ToJson()
        {
            StringBuilder json = new StringBuilder();
            var pendingImages = 0;
            using (JsonWriter writer = new JsonWriter(new StringWriter(json)))
            {
                writer.StartObject();

                writer.WriteProperty("type", "uniqueValue");
                for (int i = 0; i < 3; i++)
                    writer.AppendProperty("field" + (i + 1), Fields != null && i < Fields.Length ? Fields[i] : null, true);
                writer.AppendProperty("fieldDelimiter", FieldDelimiter, true);

                var defaultSymbolJson = JsonSerializableExtensions.SerializeToJson(DefaultSymbol, null, ref pendingImages);
                if (!string.IsNullOrEmpty(defaultSymbolJson))
                {
                    writer.StartAppendProperty("defaultSymbol");
                    writer.WriteJsonValue(defaultSymbolJson);
                }

                writer.AppendProperty("defaultLabel", DefaultLabel, true);

                if (Infos.Count > 0)
                {
                    writer.StartAppendProperty("uniqueValueInfos");
                    writer.WriteJsonArrayValue(Infos.Select(a => a.ToJson()).ToList());
                }

                writer.EndObject();
            }
            return json.ToString();
        }
    }

    /// <summary>
    /// Info for a unique value renderer over several fields.
    /// </summary>
    public class UniqueValueMultipleFieldsInfo : RendererInfo, IJsonSerializable
    {
        /// <summary>
        /// Gets or sets the values, one a field of the renderer, in the renderer's field order.
        /// </summary>
        public object[] Values
        {
            get { return _values; }
            set { if (_values != value) { _values = value; OnPropertyChanged("Values"); } }
        }
        private object[] _values;

        /// <summary>
        /// Gets or sets the values as the service wrote them, joined by the field delimiter.
        /// </summary>
        public string ValueString
        {
            get { return _valueString; }
            set { if (_valueString != value) { _valueString = value; OnPropertyChanged("ValueString"); } }
        }
        private string _valueString;

        /// <summary>
        /// Returns the JSON representation of the info.
        /// </summary>
        public string ToJson()
        {
            StringBuilder json = new StringBuilder();
            using (JsonWriter writer = new JsonWriter(new StringWriter(json)))
            {
                writer.StartObject();
                writer.WriteProperty("value", ValueString);
                writer.AppendProperty("label", Label, true);
                writer.AppendProperty("description", Description, true);
                bool dataPending;
                var symbolJson = JsonSerializableExtensions.SerializeToJson(Symbol, null, out dataPending);
                if (!string.IsNullOrEmpty(symbolJson))
                {
                    writer.StartAppendProperty("symbol");
                    writer.WriteJsonValue(symbolJson);
                }
                writer.EndObject();
            }
            return json.ToString();
        }
    }
}
