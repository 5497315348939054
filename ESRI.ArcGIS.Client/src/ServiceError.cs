using System;
using System.Collections.Generic;
using System.Text;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// ArcGIS Server error based in the Error JSON object.
    /// </summary>
    /// <remarks>
    /// ESRI.ArcGIS.Client.Tasks.TaskFailedEventArgs will return ServiceError class as an inner exception 
    /// to the TaskFailedEventArgs for the Task with the ArcGIS Server error in the response.
    /// </remarks>
    /// <example>Get error details from TaskFailedEventArgs for the FindTask
    /// <code>
    /// void FindTask_TaskFailed(object sender, TaskFailedEventArgs args)
    /// {
    ///     ServiceError err = args.Error.InnerException as ServiceError;
    ///     if (err != null)
    ///         System.Diagnostics.Debug.WriteLine(string.Format("Details of ServiceError: \r\nError Code: {0} \r\nError Message: {1}",err.Code,err.Message));
    /// }
    /// </code>
    /// </example>
    internal class ServiceError : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the ServiceError class.
        /// </summary>
        internal ServiceError(int code, string message)
            : base(message)
        {
            Code = code;
        }

        internal static ServiceError CreateFromJSON(string json)
        {
            // Only the first 50 characters after leading whitespace are searched for "error"; a
            // key found further in is not treated as a service error.
            json = json.TrimStart();
            int fistRead = Math.Min(50, json.Length);
            // Requiring an index above 0 means "error" must come after some leading character such
            // as "{"; a string starting with it is not matched.
            if (json.Substring(0, fistRead).IndexOf(@"""error""", StringComparison.Ordinal) > 0)
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                System.Collections.Generic.IDictionary<string, object> jsonResult = ser.DeserializeObject(json) as
                                                                                    System.Collections.Generic.
                                                                                        IDictionary<string, object>;
                if (jsonResult != null && jsonResult.ContainsKey("error"))
                {
                    System.Collections.Generic.IDictionary<string, object> jsonError =
                        jsonResult["error"] as System.Collections.Generic.IDictionary<string, object>;
                    if (jsonError != null)
                    {
                        // 500 is used when the server omits a code; an empty message makes Message
                        // build a text from the code and details.
                        int code = 500;
                        string message = "";
                        if (jsonError.ContainsKey("message"))
                            message = jsonError["message"] as string;
                        if (jsonError.ContainsKey("code"))
                            code = System.Convert.ToInt32(jsonError["code"]);

                        ServiceError error = new ServiceError(code, message);
                        if (jsonError.ContainsKey("details") && jsonError["details"] is System.Collections.IEnumerable)
                        {
                            System.Collections.IEnumerable details = jsonError["details"] as System.Collections.IEnumerable;
                            foreach (var item in details)
                            {
                                // Non-string detail entries are added as null.
                                error.Details.Add(item as string);
                            }
                        }
                        return error;
                    }
                }
            }
            // Null means the text is not a recognised error object, so callers go on treating it
            // as a normal response.
            return null;
        }

        /// <summary>
        /// Gets the ArcGIS Server error message 
        /// </summary>
        /// <value>The ArcGIS Server error message.</value>
        /// <remarks>The messages and details are also flatten in this message.</remarks>
        public override string Message
        {
            get 
            { 
                // When the server sent a message it is returned alone; the code and details are
                // added only when it is empty.
                if (base.Message != string.Empty) 
                    return base.Message;

                StringBuilder buf = new StringBuilder();
                buf.AppendFormat(ESRI.ArcGIS.Client.Properties.Resources.ServiceError_ErrorCode, Code);
                foreach (string item in details)
                {
                    buf.AppendFormat("\n{0}", item);
                }
                return buf.ToString();
            }
        }

        /// <summary>
        /// Gets the ArcGIS Server error code 
        /// </summary>
        /// <value>The code value from ArcGIS Server.</value>
        /// <remarks>if ArcGIS Server error doesn't define the error code then assume 500 as a error code</remarks>
        public int Code { get; private set; }


        /// <summary>
        /// Gets the ArcGIS Server error details 
        /// </summary>
        /// <value>The ArcGIS Server error details.</value>
        public System.Collections.Generic.List<string> Details 
        {
            get { return details; }
        }

        private System.Collections.Generic.List<string> details = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Returns a string that represents the current ArcGIS Server error..
        /// </summary>
        /// <returns>A string that represents the current ArcGIS Server error..</returns>
        public override string ToString()
        {
            // With an empty message, Message already holds the code and details, so it is returned
            // as is to avoid listing them twice.
            if (base.Message == string.Empty)
                return Message;

            StringBuilder buf = new StringBuilder();
            buf.AppendFormat(ESRI.ArcGIS.Client.Properties.Resources.ServiceError_ErrorCodeWithMessage, Code, Message);
            foreach (string item in Details)
            {
                buf.AppendFormat("\n{0}", item);
            }
            return buf.ToString();
        }
    }
}
