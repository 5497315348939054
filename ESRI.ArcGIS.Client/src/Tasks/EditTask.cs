using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Sends the adds, updates and deletes of a feature layer to its feature service's
    /// applyEdits operation, and gives the object IDs the service assigns to the added features.
    /// </summary>
    internal sealed class EditTask : TaskBase
    {
        private readonly string objectIdField;
        private readonly string globalIdField;

        /// <summary>
        /// Initializes a task for the feature service layer at url.
        /// </summary>
        /// <param name="url">The URL of the layer, such as http://server/arcgis/rest/services/Fire/FeatureServer/0.</param>
        /// <param name="objectIdField">The layer's object ID field, whose values identify the features deleted and updated.</param>
        /// <param name="globalIdField">The layer's global ID field, or null when it has none.</param>
        public EditTask(string url, string objectIdField, string globalIdField)
            : base(url)
        {
            this.objectIdField = objectIdField;
            this.globalIdField = globalIdField;
        }

        /// <summary>
        /// Starts applying the edits. Updates send only the changed attributes, with the object
        /// ID. When the service replies, the added graphics get their object and global IDs and
        /// EndApplyEdits is raised; Failed is raised when the request or the service fails.
        /// </summary>
        public void ApplyEdits(IList<Graphic> adds, IList<Graphic> deletes, IList<Graphic> updates, string gdbVersion)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            var parameters = new Dictionary<string, string>();
            if (adds != null && adds.Count > 0)
                parameters.Add("adds", ArcGISJsonWriter.GraphicsToFeatureServiceJson(adds, AutoNormalize, false));
            if (updates != null && updates.Count > 0)
                parameters.Add("updates", ArcGISJsonWriter.GraphicsToFeatureServiceJson(updates, AutoNormalize, true));
            if (deletes != null && deletes.Count > 0)
                parameters.Add("deletes", deletes.Select(g => g.Attributes[objectIdField]).Join());
            if (!string.IsNullOrEmpty(gdbVersion))
                parameters.Add("gdbVersion", gdbVersion);

            SubmitRequest(Url + "/applyEdits", parameters, request_Completed, adds, true);
        }

        private void request_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, null));
                return;
            }
            if (CheckForServiceError(e, null))
                return;

            EditResults results;
            try
            {
                results = EditResults.FromString(e.Result);
            }
            catch (Exception ex)
            {
                OnTaskFailed(new TaskFailedEventArgs(ex, null));
                return;
            }

            // The service answers the adds in the order they were sent.
            var adds = e.UserState as IList<Graphic>;
            if (adds != null && results.AddResults != null)
            {
                for (int i = 0; i < adds.Count && i < results.AddResults.Count; i++)
                {
                    EditResultItem item = results.AddResults[i];
                    if (!item.Success)
                        continue;
                    if (!string.IsNullOrEmpty(objectIdField) && item.ObjectID != null)
                        adds[i].Attributes[objectIdField] = item.ObjectID;
                    if (!string.IsNullOrEmpty(globalIdField) && item.GlobalID != null)
                        adds[i].Attributes[globalIdField] = item.GlobalID;
                }
            }

            bool success = new[] { results.AddResults, results.UpdateResults, results.DeleteResults }
                .Where(list => list != null).SelectMany(list => list).All(item => item.Success);
            if (EndApplyEdits != null)
                EndApplyEdits(this, new EndEditEventArgs(results, success));
        }

        /// <summary>
        /// Occurs when the service has applied the edits; Success is false when any edit failed.
        /// </summary>
        public event EventHandler<EndEditEventArgs> EndApplyEdits;
    }
}
