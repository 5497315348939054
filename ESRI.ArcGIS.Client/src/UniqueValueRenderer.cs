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
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// While a simple renderer applies one symbol to all
    /// graphics within a feature layer, a unique value renderer allows you to 
    /// render or symbolize different graphics with different symbols based on
    /// attribute values. For example, you may want to display all the agricultural 
    /// regions in California using the same color based on a type attribute.
    /// </summary>
    [ContentProperty("Infos")]
    public sealed class UniqueValueRenderer : DependencyObject, IRenderer, INotifyPropertyChanged, ILegendSupport, IJsonSerializable
    { 
        /// <summary>
        /// Identifies the Infos dependency property.    
        /// </summary>
        private static readonly DependencyProperty InfosProperty =
            DependencyProperty.Register("Infos", typeof(ObservableCollection<UniqueValueInfo>), 
            typeof(UniqueValueRenderer), null);

        /// <summary>
        /// Initializes a new instance of the <see cref="UniqueValueRenderer"/> class.
        /// </summary>
        public UniqueValueRenderer()
        {
            // The collection is given OnLegendChanged to call back. Infos has no setter, so this
            // instance stays in place for the renderer's lifetime.
            this.SetValue(InfosProperty, new RendererInfoCollection<UniqueValueInfo>(OnLegendChanged));

            // Item adds and removes raise a property change named "Infos.Count" rather than
            // "Infos", because the collection reference itself never changes.
            this.Infos.CollectionChanged += (o, e) => OnPropertyChanged("Infos.Count");
        }

        /// <summary>
        /// Gets the infos.
        /// </summary>
        public ObservableCollection<UniqueValueInfo> Infos
        {
            get { return (ObservableCollection<UniqueValueInfo>)GetValue(InfosProperty); }
        }

        /// <summary>
        /// Gets or sets the field.
        /// </summary>
        /// <value>The field.</value>
        public string Field
        {
            get { return field; }
            set {
                if (field != value)
                {
                    field = value;
                    OnPropertyChanged("Field");
                    // A change to Field also raises "Attribute", so listeners bound to that name
                    // refresh as well.
                    OnPropertyChanged("Attribute");
                }
            }
        }
        private string field;

        /// <summary>
        /// Gets or sets the default symbol.
        /// </summary>
        /// <value>The default symbol.</value>
        public Symbol DefaultSymbol
        {
            get { return defaultSymbol; }
            set
            {
                if (defaultSymbol != value)
                {
                    // Unhook the old symbol before replacing it, so its later changes no longer
                    // raise LegendChanged for this renderer.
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
        /// Gets or sets the default label.
        /// </summary>
        /// <value>The default label.</value>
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
        /// Gets the symbol.
        /// </summary>
        /// <param name="graphic">The graphic to symbolize.</param>
        /// <returns></returns>
          public Symbol GetSymbol(Graphic graphic)
        {
            // A null graphic, a null Field or a missing attribute key all fall back to
            // DefaultSymbol, which may itself be null.
            if (graphic == null || Field == null || !graphic.Attributes.ContainsKey(Field))
                return DefaultSymbol;

            object objValue = graphic.Attributes[Field];
            // Infos are tried in collection order and the first match wins. Null entries are
            // skipped.
            foreach(UniqueValueInfo info in Infos)
            {
                if (info != null)
                {
                    // If they are the same object or if they share hash codes, return this symbol
                    if (info.Value == objValue || (objValue != null && info.Value != null && objValue.GetHashCode() == info.Value.GetHashCode()))
                        return info.Symbol; // Exact match found

                    // Value can be different type (e.g. Value = 1 and ObjValue = "1") here, compare intenal 
                    if (AreEqual(objValue, info.Value))
                        return info.Symbol; // Match found
                }
            }
            return DefaultSymbol;         
        }

          /// <summary>
          /// Converts infoValue to the runtime type of objValue before comparing. Only string,
          /// double, float, int and short are handled; any other type returns false. For example,
          /// attribute "1" with info Value 1 gives Convert.ToString(1) = "1", which matches.
          /// Attribute int 3 with info "3.5" makes the conversion throw, so the result is false.
          /// </summary>
          internal static bool AreEqual(object objValue, object infoValue)
          {
              // A null attribute value or a non-IConvertible info value never matches here.
              if (objValue == null || !(infoValue is IConvertible)) return false;

              object newObjValue = null;

              if (objValue.GetType() == typeof(string))
              {
                  try
                  {
                      // The invariant culture makes "1.5" parse the same way whatever the thread
                      // culture is.
                      newObjValue = Convert.ToString(infoValue, CultureInfo.InvariantCulture);
                  }
                  catch
                  {
                  }
              }
              else if (objValue.GetType() == typeof(double))
              {
                  try
                  {
                      newObjValue = Convert.ToDouble(infoValue, CultureInfo.InvariantCulture);
                  }
                  catch
                  {
                  }
              }
              else if (objValue.GetType() == typeof(float))
              {
                  try
                  {
                      newObjValue = Convert.ToSingle(infoValue, CultureInfo.InvariantCulture);
                  }
                  catch
                  {
                  }
              }
              else if (objValue.GetType() == typeof(int))
              {
                  try
                  {
                      newObjValue = Convert.ToInt32(infoValue, CultureInfo.InvariantCulture);
                  }
                  catch
                  {
                  }
              }
              else if (objValue.GetType() == typeof(short))
              {
                  try
                  {
                      newObjValue = Convert.ToInt16(infoValue, CultureInfo.InvariantCulture);
                  }
                  catch
                  {
                  }
              }

              return newObjValue != null && objValue.GetHashCode() == newObjValue.GetHashCode();
          }

        #region ILegendSupport Members

        /// <summary>
        /// Queries the legend infos.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="errorCallback">The error callback.</param>
        public void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            List<LegendItemInfo> legendItemInfos = new List<LegendItemInfo>();
            WaitSymbols waitSymbols = new WaitSymbols();

            // The default entry, when present, comes first in the legend.
            if (DefaultSymbol != null)
            {
                var defaultLegendItemInfo = new LegendItemInfo
                {
                    Label = DefaultLabel,
                };

                waitSymbols.Add(defaultLegendItemInfo, DefaultSymbol);
                legendItemInfos.Add(defaultLegendItemInfo);
            }

            foreach (UniqueValueInfo info in Infos)
            {
                var legendItemInfo = new LegendItemInfo
                {
                    Description = info.Description,                    
                };

                waitSymbols.Add(legendItemInfo, info.Symbol);
                
                var label = info.Label;
                // An empty or null Label falls back to the text of Value. If Value is also null,
                // the label stays empty.
                if (string.IsNullOrEmpty(label) && info.Value != null)
                    label = info.Value.ToString();

                legendItemInfo.Label = label;

                legendItemInfos.Add(legendItemInfo);
            }

            var layerLegendInfo = new LayerLegendInfo
            {
                LegendItemInfos = legendItemInfos
            };

            // The callback runs only from the WaitSymbols.Wait continuation, not directly from
            // this method.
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

        /// <summary>
        /// Called when the legend has changed.
        /// </summary>
        private void OnLegendChanged()
        {
            // Copy the event to a local first, so a handler removed between the null check and the
            // call cannot cause a null invocation.
            var legendChanged = LegendChanged;
            if (legendChanged != null)
                legendChanged(this, EventArgs.Empty);
        }

        private void Symbol_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnLegendChanged();
        }

        /// <summary>
        /// Occurs when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when a property has a new value. 
        /// This method generates the property changed event.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion // ILegendSupport Members

        /// <summary>
        /// Gets or sets the (optional) comma-delimited list of attribute names that concatenated will determine unique symbol.
        /// </summary>
        /// <value>The field delimeter.</value>
        internal string FieldDelimeter { get; set; }

        /// <summary>
        /// Returns the JSON representation of the unique value renderer.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            bool dataPending;
            return ToJsonInternal(null, out dataPending);
        }

        private string ToJsonInternal(Action jsonReady, out bool dataPending)
        {
            StringBuilder json = new StringBuilder();
            // The writer fills the json builder. The builder is read only after the JsonWriter is
            // disposed, so all output is in place.
            StringWriter sw = new StringWriter(json);
            var pendingImages = 0;
            // jsonReady fires only when the count of pending images drops back to zero. With no
            // jsonReady there is nothing to notify, so null is passed on.
            var allJsonReady = jsonReady == null ? null : (Action)(() =>
                {
                    pendingImages--;
                    if (pendingImages == 0)
                        jsonReady();
            });
            using (JsonWriter writer = new JsonWriter(sw))
            {
                writer.StartObject();

                writer.WriteProperty("type", "uniqueValue");
                writer.AppendProperty("field1", Field, true);
                // field2 and field3 are always written as null.
                writer.AppendProperty("field2", null, false); // Only supporting 1 attribute field at this time
                writer.AppendProperty("field3", null, false); // Only supporting 1 attribute field at this time
                writer.AppendProperty("fieldDelimiter", FieldDelimeter, false);

                var defaultSymbolJson = JsonSerializableExtensions.SerializeToJson(DefaultSymbol, allJsonReady, ref pendingImages);
                // defaultSymbol is left out of the output when the symbol serializes to null or
                // empty.
                if (!string.IsNullOrEmpty(defaultSymbolJson))
                {
                    writer.StartAppendProperty("defaultSymbol");
                    writer.WriteJsonValue(defaultSymbolJson);
                }

                writer.AppendProperty("defaultLabel", DefaultLabel, true);

                // uniqueValueInfos is left out entirely when there are no infos.
                if (Infos != null && Infos.Count > 0)
                {
                    writer.StartAppendProperty("uniqueValueInfos");
                    writer.WriteJsonArrayValue(Infos.Select(a => JsonSerializableExtensions.SerializeToJson(a, allJsonReady, ref pendingImages)));
                }

                writer.EndObject();
            }
            // This reports whether any images the serializations counted through pendingImages are
            // still outstanding.
            dataPending = pendingImages > 0;
            return json.ToString();
        }
    }

    /// <summary>
    /// Info for a unique value renderer.
    /// </summary>
    public class UniqueValueInfo : RendererInfo, IJsonSerializable
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public object Value
        {
            get { return _value; }
            set
            {
                // Compares references, so assigning an equal but separately boxed value still
                // raises Value.
                if( _value != value )
                {
					_value = value;
					OnPropertyChanged("Value");
                }
            }
        }
        private object _value;

        /// <summary>
        /// Returns the JSON representation of the unique value info
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            bool dataPending;
            return ToJsonInternal(null, out dataPending);
        }

        private string ToJsonInternal(Action jsonReady, out bool dataPending)
        {
            dataPending = false;
            StringBuilder json = new StringBuilder();
            StringWriter sw = new StringWriter(json);
            using (JsonWriter writer = new JsonWriter(sw))
            {
                writer.StartObject();

                // "value" is written first with WriteProperty; the later properties are appended
                // after it.
                writer.WriteProperty("value", Value);
                writer.AppendProperty("label", Label, true);
                writer.AppendProperty("description", Description, true);

                // dataPending comes only from the symbol's serialization.
                var outputJson = JsonSerializableExtensions.SerializeToJson(this.Symbol, jsonReady, out dataPending);
                if (!string.IsNullOrEmpty(outputJson))
                {
                    writer.StartAppendProperty("symbol");
                    writer.WriteJsonValue(outputJson);
                }

                writer.EndObject();
            }
            return json.ToString();
        }
    }
}
