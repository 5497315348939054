using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Address and OutFields are get-only and created with the instance. Callers fill them in place
    /// instead of replacing them.
    /// </summary>
    public class AddressToLocationsParameters
    {
        /// <summary>
        /// Attributes of the address. The full list of potential
        /// fields in the address dictionary can be found on 
        /// the task's URL ("candidateFields" element of the JSON
        /// response). The string can represent text, dates, and 
        /// integer representations of esri.tasks.AddressField. 
        /// Each address attribute value will be converted to a 
        /// string and tokenized by commas (,) before being 
        /// passed to the geocoding service that you're working 
        /// with. To use single-line address searches, you can 
        /// pass the entire address as single string to the 
        /// Single Line Input field of the geocoding service. 
        /// </summary>
        public Dictionary<string, string> Address
        {
            // Never null. It starts empty, and every key/value pair added is sent as an address
            // attribute.
            get { return address; }
        }

        private Dictionary<string, string> address = new Dictionary<string, string>();

        /// <summary>
        /// An optional list of OutFields to use for storing extra 
        /// information about the address from the geocoding service. 
        /// Example: include the "Locale" address field to find out 
        /// what the first-level administrative division was for an 
        /// address (e.g. "CA"). This will be added as an attribute to 
        /// the resulting graphic returned by the find task. The full 
        /// list of out fields can be found on the REST web site. 
        /// </summary>
        public List<string> OutFields
        {
            // Never null, and empty by default.
            get { return outFields; }
        }

        private List<string> outFields = new List<string>();

        /// <summary>
        /// An optional SpatialReference to use for a given 
        /// geocode graphic geometry returned by the FindTask. If
        /// unspecified, the World Geodetic System1984 Spatial
        /// Reference will be used.
        /// </summary>
        public SpatialReference OutSpatialReference { get; set; }

        /// <summary>
        /// Gets or sets the search extent.
        /// </summary>
        /// <value>The search extent.</value>
        public Envelope SearchExtent { get; set; }
    }
}
