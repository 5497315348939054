/*
 * Builds a job record (identifier, status and messages) from a JSON string. FromJson reads the
 * optional jobId, jobStatus and messages members of a top-level JSON object and keeps defaults for
 * any that are absent. Parsing failures are swallowed, so callers get a JobInfo back even for
 * unreadable input.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Serialization.Json;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    public class JobInfo
    {
        public string JobId{ get; private set; }
        public esriJobStatus JobStatus { get; private set; }
        public List<GPMessage> Messages { get; private set; }

        internal JobInfo(string jobId, esriJobStatus status, List<GPMessage> messages)
        {
            JobId = jobId;
            JobStatus = status;
            Messages = messages;
        }

        internal static JobInfo FromJson(string json)
        {
            string jobId = "";
            // Defaults returned when a member is missing or parsing stops early: empty id,
            // esriJobNew status, no messages.
            esriJobStatus jobStatus = esriJobStatus.esriJobNew;
            List<GPMessage> messages = new List<GPMessage>();

            try
            {
                var serializer = new JavaScriptSerializer();
                var obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
                if (obj != null)
                {
                    if (obj.ContainsKey("jobId"))
                    {
                        jobId = obj["jobId"] as string;
                    }

                    if (obj.ContainsKey("jobStatus"))
                    {
                        // Matches the status text to an esriJobStatus name ignoring case; text
                        // matching no name throws into the outer catch, which keeps the default
                        // status and skips the messages.
                        jobStatus = (esriJobStatus)Enum.Parse(typeof(esriJobStatus), (string)obj["jobStatus"], true);
                    }

                    if (obj.ContainsKey("messages"))
                    {
                        var objMessages = obj["messages"] as IEnumerable<object>;
                        foreach (Dictionary<string, object> m in objMessages)
                        {
                            // A message missing its description or type key is skipped while the
                            // remaining messages are still read.
                            try
                            {
                                messages.Add(new GPMessage(m["description"] as string, ArcGISJsonReader.GPMessageTypeFromString(m["type"] as string)));
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            return new JobInfo(jobId, jobStatus, messages);
        }
    }
}
