using System;
using System.Text;
using System.IO;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Specifies drawing information for features in a range of values.
    /// </summary>
    public class ClassBreakInfo : RendererInfo, IJsonSerializable
    {

        /// <summary>
        /// Gets or sets the minimum value to be represented by this class break.
        /// </summary>
        public double MinimumValue
        {
            get { return _minimumValue; }
            // Change notification is raised only when the value actually differs, so setting the
            // same value twice fires no event.
            set { if (_minimumValue != value) { _minimumValue = value; OnPropertyChanged("MinimumValue"); } }
        }
        private double _minimumValue = 0;

        /// <summary>
        /// Gets or sets the maximum value represented by this class break.
        /// </summary>
        public double MaximumValue
        {
            get { return _maximumValue; }
            set { if (_maximumValue != value) { _maximumValue = value; OnPropertyChanged("MaximumValue"); } }
        }
        private double _maximumValue = 0;

        /// <summary>
        /// Returns json representation.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            // The public overload passes no callback and ignores whether the symbol is still
            // pending.
            int dataPending = 0;
            return ToJsonInternal(null, ref dataPending);
        }

        /// <summary>
        /// Increments dataPending once if the symbol's serialization is still pending; jsonReady is
        /// passed on to the symbol for that case.
        /// </summary>
        internal string ToJsonInternal(Action jsonReady, ref int dataPending)
        {
            StringBuilder sb = new StringBuilder();
            using (TextWriter tr = new StringWriter(sb))
            using (JsonWriter writer = new JsonWriter(tr))
            {
                writer.StartObject();
                // The first property is written with WriteProperty and the rest are appended, so
                // this one has to stay first to keep the separators right.
                writer.WriteProperty("classMaxValue", MaximumValue);
                writer.AppendProperty("classMinValue", MinimumValue, true);
                writer.AppendProperty("label", Label, true);
                writer.AppendProperty("description", Description, true);
                bool pending;
                // A break with no symbol gives no symbol JSON, as the extension method takes null.
                string symbolJson = Symbol.SerializeToJson(jsonReady, out pending);
                if (pending)
                    dataPending++;
                // An empty symbol result leaves the "symbol" property out entirely rather than
                // writing an empty value.
                if (!string.IsNullOrEmpty(symbolJson))
                {
                    writer.StartAppendProperty("symbol");
                    writer.WriteJsonValue(symbolJson);
                }
                writer.EndObject();
            }

            return sb.ToString();
        }
    }
}
