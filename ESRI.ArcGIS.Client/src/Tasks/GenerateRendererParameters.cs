using System.Collections.Generic;
using System.IO;
using System.Text;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Input parameters of a <see cref="GenerateRendererTask"/>: how to classify the features, and
    /// which features.
    /// </summary>
    public sealed class GenerateRendererParameters
    {
        /// <summary>
        /// Gets or sets how the features are classified into the renderer's classes.
        /// </summary>
        public ClassificationDefinition ClassificationDefinition { get; set; }

        /// <summary>
        /// Gets or sets a where clause that limits the features classified.
        /// </summary>
        public string Where { get; set; }

        /// <summary>
        /// Gets or sets the source of a dynamic layer to classify; null classifies the layer at the
        /// task's URL.
        /// </summary>
        public LayerSource Source { get; set; }
    }

    /// <summary>
    /// Base class of the classification definitions, sent as the classificationDef parameter.
    /// </summary>
    public abstract class ClassificationDefinition
    {
        internal ClassificationDefinition() { }

        /// <summary>
        /// Returns the definition as the JSON the generateRenderer operation reads.
        /// </summary>
        public abstract string ToJson();

        /// <summary>
        /// Writes the object with its "type" first, the subclass's properties after it.
        /// </summary>
        internal static string ToJson(string type, System.Action<JsonWriter> writeProperties)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter jw = new JsonWriter(new StringWriter(sb)))
            {
                jw.StartObject();
                jw.WriteProperty("type", type);
                writeProperties(jw);
                jw.EndObject();
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The classification method of a <see cref="ClassBreaksDefinition"/>; sent as esriClassify
    /// followed by the name.
    /// </summary>
    public enum ClassificationMethod
    {
        NaturalBreaks,
        EqualInterval,
        Quantile,
        StandardDeviation,
        GeometricalInterval
    }

    /// <summary>
    /// Classifies a numeric field into class breaks, for a class breaks renderer.
    /// </summary>
    public sealed class ClassBreaksDefinition : ClassificationDefinition
    {
        /// <summary>
        /// Gets or sets the numeric field classified.
        /// </summary>
        public string ClassificationField { get; set; }

        /// <summary>
        /// Gets or sets how the breaks are placed.
        /// </summary>
        public ClassificationMethod ClassificationMethod { get; set; }

        /// <summary>
        /// Gets or sets the number of classes; the standard deviation method takes
        /// StandardDeviationInterval instead.
        /// </summary>
        public int BreakCount { get; set; }

        /// <summary>
        /// Gets or sets how the field's values are normalized before they are classified.
        /// </summary>
        public NormalizationType NormalizationType { get; set; }

        /// <summary>
        /// Gets or sets the field the values are divided by, when NormalizationType is Field.
        /// </summary>
        public string NormalizationField { get; set; }

        /// <summary>
        /// Gets or sets the width of a class, in standard deviations, for the standard deviation
        /// method.
        /// </summary>
        public StandardDeviationInterval StandardDeviationInterval { get; set; }

        /// <summary>
        /// For example {"type":"classBreaksDef","classificationField":"POP","classificationMethod":"esriClassifyQuantile","breakCount":5}.
        /// </summary>
        public override string ToJson()
        {
            return ToJson("classBreaksDef", jw =>
            {
                jw.WriteProperty("classificationField", ClassificationField);
                jw.WriteProperty("classificationMethod", "esriClassify" + ClassificationMethod);
                if (ClassificationMethod == ClassificationMethod.StandardDeviation)
                    jw.WriteProperty("standardDeviationInterval", new[] { 1, 0.5, 0.33, 0.25 }[(int)StandardDeviationInterval]);
                else
                    jw.WriteProperty("breakCount", BreakCount);
                if (NormalizationType != NormalizationType.None)
                    jw.WriteProperty("normalizationType", "esriNormalizeBy" + NormalizationType);
                if (NormalizationType == NormalizationType.Field)
                    jw.WriteProperty("normalizationField", NormalizationField);
            });
        }
    }

    /// <summary>
    /// Classifies features by the unique values of one or more fields, for a unique value
    /// renderer.
    /// </summary>
    public sealed class UniqueValueDefinition : ClassificationDefinition
    {
        /// <summary>
        /// Gets or sets the fields whose values, joined by FieldDelimiter, make a class.
        /// </summary>
        public IEnumerable<string> Fields { get; set; }

        /// <summary>
        /// Gets or sets the text that joins the values of several fields.
        /// </summary>
        public string FieldDelimiter { get; set; }

        /// <summary>
        /// For example {"type":"uniqueValueDef","uniqueValueFields":["STATE","TYPE"],"fieldDelimiter":","}.
        /// </summary>
        public override string ToJson()
        {
            return ToJson("uniqueValueDef", jw =>
            {
                jw.WriteProperty("uniqueValueFields", Fields);
                if (!string.IsNullOrEmpty(FieldDelimiter))
                    jw.WriteProperty("fieldDelimiter", FieldDelimiter);
            });
        }
    }
}
