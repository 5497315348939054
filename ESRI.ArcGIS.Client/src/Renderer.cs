using System.Collections.Generic;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Builds renderers from their ArcGIS JSON form.
    /// </summary>
    public static class Renderer
    {
        /// <summary>
        /// Reads a simple, unique value or class breaks renderer, with its symbols, from JSON such
        /// as a service's drawing info or a generateRenderer result. Any other JSON gives null.
        /// </summary>
        /// <param name="json">The renderer JSON.</param>
        public static IRenderer FromJson(string json)
        {
            var dictionary = new Utils.JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
            return ArcGISJsonReader.JsonDictionaryToRenderer(dictionary);
        }
    }
}
