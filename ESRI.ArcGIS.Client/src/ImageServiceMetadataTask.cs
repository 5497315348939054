/*
 * Fetches an image service's color map and histograms over REST and turns the JSON into typed
 * results. Each Get...Async method checks Url, appends "/colormap" or "/histograms", and packs the
 * caller's callback and user token into an object array that the matching completion handler
 * unpacks by position. A transport error or service error JSON becomes the result's Error with
 * null data. Otherwise the JSON is deserialized, and the callback, if given, receives the result
 * together with the user token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Web;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    internal class ImageServiceMetadataTask : TaskBase
	{
        public ImageServiceMetadataTask(string url) : base (url)
        { }

        /// <summary>
        /// Throws before any request is sent when Url is null or empty.
        /// </summary>
        private void validation()
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Properties.Resources.Generic_UrlNotSet); 
        }

        public void GetColorMapAsync(Action<ColorMapResult,object> onCompleted, object userToken = null)
        {
            this.validation();
            // The UserState layout is fixed, index 0 the callback and index 1 the token, and
            // onComplete reads it in that order.
            SubmitRequest(Url + "/colormap", null, onComplete, new object[] { onCompleted, userToken });
        }

        private void onComplete(object sender, WebRequest.RequestEventArgs e)
        {
            var onComplete = ((object[])e.UserState)[0] as Action<ColorMapResult, object>;
            var userToken = ((object[])e.UserState)[1];
            ColorMapResult colorMapResult = null;
            // A transport error takes precedence; otherwise a non-null result from parsing the
            // body as a service error marks the request as failed.
            var te = e.Error != null ? e.Error : ServiceException.CreateFromJSON(e.Result);
            if (te == null)
            {
                colorMapResult = new ColorMapResult(deserializeColorMap(e.Result), null);
            }
            else
            {
                colorMapResult = new ColorMapResult(null, te);
            }
            if (onComplete != null)
                onComplete(colorMapResult, userToken);
        }

        /// <summary>
        /// Reads the "colormap" array, where each entry is a list [value, r, g, b] and alpha is
        /// forced opaque. Each channel keeps only the first byte of BitConverter's array, the low
        /// byte on little-endian systems, so 300 becomes 44. Returns null when the key is missing
        /// or the array is empty, and a repeated value makes Dictionary.Add throw.
        /// </summary>
        IDictionary<int, Color> deserializeColorMap(string json)
        {
            IDictionary<int, Color> colorMap = null;
            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.DeserializeObject(json) as IDictionary<string, object>;
            if (data != null && data.ContainsKey("colormap"))
            {
                var colormap = data["colormap"] as IList<object>;
                if (colormap != null)
                {
                    foreach (var entry in colormap)
                    {
                        if (colorMap == null)
                            colorMap = new Dictionary<int, Color>();

                        var val = (int)((IList<object>)entry)[0];
                        var color = new Color() 
                        {
                            // alpha is always 255 
                            A = Byte.MaxValue,
                            // r, g, b maps to elements [1, 2, 3] respectively
                            R = BitConverter.GetBytes((int)((IList<object>)entry)[1])[0],
                            G = BitConverter.GetBytes((int)((IList<object>)entry)[2])[0],
                            B = BitConverter.GetBytes((int)((IList<object>)entry)[3])[0]
                        };

                        colorMap.Add(val, color);
                    }
                }
            }
            return colorMap;
        } 

        public void GetHistogramsAsync(Action<HistogramsResult, object> onCompleted, object userToken = null)
        {
            this.validation();
            SubmitRequest(Url + "/histograms", null, onHistogramsCompleted, new object[] { onCompleted, userToken });
        }

        private void onHistogramsCompleted(object sender, WebRequest.RequestEventArgs e)
        {
            var onComplete = ((object[])e.UserState)[0] as Action<HistogramsResult, object>;
            var userToken = ((object[])e.UserState)[1];
            HistogramsResult histogramsResult = null;
            var te = e.Error != null ? e.Error : ServiceException.CreateFromJSON(e.Result);
            if (te == null)
            {
                histogramsResult = new HistogramsResult(deserializeHistograms(e.Result), null);
            }
            else
            {
                histogramsResult = new HistogramsResult(null, te);
            }
            if (onComplete != null)
                onComplete(histogramsResult, userToken);
        }

        internal static List<Histogram> deserializeHistograms(string json)
        {
            List<Histogram> histograms = null;
            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.DeserializeObject(json) as IDictionary<string, object>;
            if (data != null && data.ContainsKey("histograms"))
            {
                var hists = data["histograms"] as IList<object>;
                if (hists != null)
                {
                    foreach (IDictionary<string, object> h in hists)
                    {
                        if (histograms == null)
                            histograms = new List<Histogram>();

                        var histogram = new Histogram();
                        histogram.Size = h.ContainsKey("size") ? (int)h["size"] : 0;
                        histogram.Min = h.ContainsKey("min") ? Convert.ToDouble(h["min"]) : Double.NaN;
                        histogram.Max = h.ContainsKey("max") ? Convert.ToDouble(h["max"]) : Double.NaN;

                        var counts = h.ContainsKey("counts") ? (IList<object>)h["counts"] : null;
                        histogram.Counts = counts != null ? new List<int>(counts.Cast<int>()) : null;
                        histograms.Add(histogram);
                    }
                }
            }
            return histograms;
        } 
	}

    /// <summary>
    /// Error is set only on failure; on success ColorMap can still be null when the service
    /// returned no entries, so callers check both.
    /// </summary>
    public sealed class ColorMapResult
    {
        internal ColorMapResult(IDictionary<int ,Color> colomap, Exception error)
		{
			ColorMap = colomap;
            Error = error;
		}
         
		public IDictionary<int ,Color> ColorMap { get; internal set; }
        public Exception Error { get; internal set; }
    }

    /// <summary>
    /// Follows the same pattern as ColorMapResult: Error is set only on failure, and Histograms may
    /// be null on success when the response had none.
    /// </summary>
    public sealed class HistogramsResult
    {
        internal HistogramsResult(List<Histogram> histograms, Exception error)
        {
            Histograms = histograms;
            Error = error;
        }

        public List<Histogram> Histograms { get; internal set; }
        public Exception Error { get; internal set; }
    }

    public sealed class Histogram
    { 
        public int Size { get; internal set; }
        public double Min { get; internal set; }
        public double Max { get; internal set; } 
        public List<int> Counts { get; internal set; } 
    }
}
