using System.Collections.Generic;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// The colours of a map web part's client application, by name; the server only carries them,
    /// as a JSON object of names and colour values.
    /// </summary>
    public class ApplicationColorSet : Dictionary<string, string>
    {
    }
}
