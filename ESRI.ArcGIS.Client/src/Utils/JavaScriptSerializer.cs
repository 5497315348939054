namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Reads JSON text into plain objects: an object becomes a Dictionary&lt;string, object&gt;,
    /// an array an object[], a whole number an int (a long when it does not fit), any other
    /// number a decimal, and true, false and null their .NET values. The parsing is handed on
    /// to System.Web.Extensions' serializer, without limit on the length of the text.
    /// </summary>
    public class JavaScriptSerializer
    {
        /// <summary>
        /// Converts JSON text to an object graph.
        /// </summary>
        /// <param name="input">The JSON text.</param>
        /// <returns>The dictionary, array or value the text holds.</returns>
        public object DeserializeObject(string input)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The default limit of 2 MB of text is too small for large query results.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer.DeserializeObject(input);
        }
    }
}
