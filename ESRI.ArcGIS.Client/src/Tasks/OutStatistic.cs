using System;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// An OutStatistic contains 3 pieces of information:<br />
    /// * statisticType: define the type of statistic (sum, min, max, etc.)<br />
    /// * onStatisticField: which field to get the statistics on<br />
    /// * outStatisticFieldName: defines an optional field that will be used to return the summary value it is
    /// assigned to. If this isn’t specified, the summary value will not be returned. Use the output
    /// outStatisticFieldName to retrieve the summary value when the query returns.<br />
    /// To use the output of an OutStatistics Query Task in a Cascading Stats query, set the
    /// statisticType to be the same, set onStatisticField to outStatisticFieldName of the first query, 
    /// and define an outStatisticFieldName of the current query.
    /// </summary>
    public sealed class OutStatistic
    {
        public OutStatistic() { }

        public OutStatistic(string OnField, string OutField, StatisticType StatisticType)
        {
            this.OnStatisticField = OnField;
            this.OutStatisticFieldName = OutField;
            this.StatisticType = StatisticType;
        }

        /// <summary>
        /// Gets or sets the Statistic Type.
        /// </summary>
        public StatisticType StatisticType { get; set; }

        /// <summary>
        /// Gets or sets the field used when returning a set of statistics. 
        /// </summary>
        /// <value>The on statistic field.</value>
        public string OnStatisticField { get; set; }

        /// <summary>
        /// Gets or sets the name that is used to return a statistic. 
        /// You use the name to look up the value on graphic features from the 
        /// QueryTask's Attributes property in the complete event handler. 
        /// </summary>
        public string OutStatisticFieldName { get; set; }

        /// <summary>
        /// Writes statisticType, then onStatisticField and outStatisticFieldName. For example:
        /// {"statisticType":"avg","onStatisticField":"POP","outStatisticFieldName":"AVG_POP"}.
        /// </summary>
        internal string ToJson()
        {
            StringBuilder json = new StringBuilder();
            System.IO.StringWriter sw = new System.IO.StringWriter(json);
            JsonWriter writer = new JsonWriter(sw);
            writer.StartObject();
                writer.WriteProperty("statisticType", ToJson(StatisticType));
                writer.AppendProperty("onStatisticField", OnStatisticField, true);
                writer.AppendProperty("outStatisticFieldName", OutStatisticFieldName, true);
            writer.EndObject();
            sw.Flush();
            return json.ToString();
        }

        /// <summary>
        /// Maps each enum value to the token the service expects.
        /// </summary>
        internal string ToJson(StatisticType statType)
        {
            switch (statType)
            {
                case StatisticType.Average:
                    return "avg";
                case StatisticType.Count:
                    return "count";
                case StatisticType.Max:
                    return "max";
                case StatisticType.Min:
                    return "min";
                case StatisticType.StandardDeviation:
                    return "stddev";
                case StatisticType.Sum:
                    return "sum";
                case StatisticType.Variance:
                    return "var";
                // Any unmapped value is sent as "sum" instead of failing.
                default:
                    return "sum"; //Default
            }
        }

    }
}
