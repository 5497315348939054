using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Adds, updates and deletes the rasters of an image service: the add, update and delete
    /// operations of "{ImageServer}". The rasters to add come as uploaded item IDs (see
    /// <see cref="UploadTask"/>) or as the URL of another service.
    /// </summary>
    public sealed class ImageServiceEditTask : TaskBase
    {
        /// <summary>
        /// Initializes a task for the image service at url.
        /// </summary>
        /// <param name="url">The URL of the image service, such as http://server/arcgis/rest/services/Imagery/ImageServer.</param>
        public ImageServiceEditTask(string url) : base(url) { }

        /// <summary>
        /// Adds rasters of the given raster type; AddRastersCompleted gives the new raster IDs.
        /// </summary>
        public void AddRastersAsync(ImageServiceAddParameters parameters, object userToken)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            Dictionary<string, string> p = GetParameters(parameters);
            p.Add("rasterType", parameters.RasterType);
            Submit("add", p, () => AddRastersCompleted, userToken);
        }

        /// <summary>
        /// Updates the raster with the given ID; UpdateRasterCompleted gives the result.
        /// </summary>
        public void UpdateRasterAsync(ImageServiceUpdateParameters parameters, object userToken)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            Dictionary<string, string> p = GetParameters(parameters);
            p.Add("rasterId", parameters.RasterID.ToString(CultureInfo.InvariantCulture));
            if (parameters.Footprint != null)
                p.Add("footprint", ArcGISJsonWriter.GeometryToJson(parameters.Footprint));
            Submit("update", p, () => UpdateRasterCompleted, userToken);
        }

        /// <summary>
        /// Deletes the rasters with the given IDs; DeleteRastersCompleted gives the result of each.
        /// </summary>
        public void DeleteRastersAsync(IEnumerable<int> rasterIds, object userToken)
        {
            if (rasterIds == null)
                throw new ArgumentNullException("rasterIds", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            Submit("delete", new Dictionary<string, string> { { "rasterIds", rasterIds.Join() } }, () => DeleteRastersCompleted, userToken);
        }

        /// <summary>
        /// Occurs when rasters have been added.
        /// </summary>
        public event EventHandler<ImageServiceEditEventArgs> AddRastersCompleted;

        /// <summary>
        /// Occurs when a raster has been updated.
        /// </summary>
        public event EventHandler<ImageServiceEditEventArgs> UpdateRasterCompleted;

        /// <summary>
        /// Occurs when rasters have been deleted.
        /// </summary>
        public event EventHandler<ImageServiceEditEventArgs> DeleteRastersCompleted;

        /// <summary>
        /// The parameters add and update share. Only what is set is sent: cell size factors that
        /// are NaN and false flags are left to the service's defaults.
        /// </summary>
        private static Dictionary<string, string> GetParameters(ImageServiceEditBaseParameters parameters)
        {
            var p = new Dictionary<string, string>();
            if (parameters.ItemIds != null)
                p.Add("itemIds", parameters.ItemIds.Join());
            if (parameters.ServiceUrl != null)
                p.Add("serviceUrl", parameters.ServiceUrl.ToString());
            if (parameters.ComputeStatistics)
                p.Add("computeStatistics", "true");
            if (parameters.BuildPyramids)
                p.Add("buildPyramids", "true");
            if (parameters.BuildThumbnail)
                p.Add("buildThumbnail", "true");
            if (!double.IsNaN(parameters.MinimumCellSizeFactor))
                p.Add("minimumCellSizeFactor", parameters.MinimumCellSizeFactor.ToString(CultureInfo.InvariantCulture));
            if (!double.IsNaN(parameters.MaximumCellSizeFactor))
                p.Add("maximumCellSizeFactor", parameters.MaximumCellSizeFactor.ToString(CultureInfo.InvariantCulture));
            if (parameters.Attributes != null)
            {
                var sb = new StringBuilder();
                using (var jw = new JsonWriter(new StringWriter(sb)))
                    jw.WriteValue(parameters.Attributes);
                p.Add("attributes", sb.ToString());
            }
            if (parameters.GeodataTransformations != null)
            {
                p.Add("geodataTransforms", parameters.GeodataTransformations.ToJson());
                p.Add("geodataTransformApplyMethod", "esriGeodataTransformApply" + parameters.GeodataTransformApplyMethod);
            }
            return p;
        }

        private void Submit(string operation, Dictionary<string, string> parameters, Func<EventHandler<ImageServiceEditEventArgs>> completed, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            SubmitRequest(Url + "/" + operation, parameters, (sender, e) =>
            {
                if (e.Error != null)
                {
                    OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                    return;
                }
                if (CheckForServiceError(e, e.UserState))
                    return;

                ImageServiceEditResults results;
                try
                {
                    results = ImageServiceEditResults.FromString(e.Result);
                }
                catch (Exception ex)
                {
                    OnTaskFailed(new TaskFailedEventArgs(ex, e.UserState));
                    return;
                }
                EventHandler<ImageServiceEditEventArgs> handler = completed();
                if (handler != null)
                    handler(this, new ImageServiceEditEventArgs(results, e.UserState));
            }, userToken, true);
        }
    }
}
