using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Resources;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Utils;
using System.Windows;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Represents an exception thrown while accessing a service.
  /// </summary>
  public sealed class ServiceException : Exception
  {
    private List<string> details = new List<string>();

    internal ServiceException(int code, string message)
      : base(message)
    {
      Code = code;
    }

    /// <summary>
    /// Parses the JSON and attempt to transforms it into an exception with error message.
    /// </summary>
    /// <param name="json">The JSON to parse in order to retrieve the exception with error message.</param>
    /// <returns>A new instance of a ServiceException, or null if the json text did not describe 
    /// an error.</returns>
    public static ServiceException FromJson(string json)
    {
      return CreateFromJSON(json);
    }

    /// <summary>
    /// Returns null for empty text or when no error object is found; the error marker is looked for
    /// only in the first 50 characters.
    /// </summary>
    internal static ServiceException CreateFromJSON(string json)
    {
      if (string.IsNullOrEmpty(json))
        return null;
      int pos = Math.Min(50, json.Length);
      // A match at index 0 is not accepted, which is fine because valid JSON begins with a brace
      // before the "error" key.
      if (json.Substring(0, pos).IndexOf("\"error\":", StringComparison.Ordinal) > 0)
      {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        IDictionary<string, object> obj2 = serializer.DeserializeObject(json) as IDictionary<string, object>;
        if (obj2 != null && obj2.ContainsKey("error"))
        {
          IDictionary<string, object> error = obj2["error"] as IDictionary<string, object>;
          if (error != null)
          {
            // Code defaults to 500 and the message to empty when the reply leaves them out.
            int code = 500;
            string errMessage = "";
            if (error.ContainsKey("message"))
              errMessage = error["message"] as string;
            if (error.ContainsKey("code"))
              code = Convert.ToInt32(error["code"]);
            ServiceException exz = new ServiceException(code, errMessage);
            if (error.ContainsKey("details") &&
                error["details"] is IEnumerable)
            {
              // Non-string detail items are added as null.
              foreach (object item in error["details"] as IEnumerable)
                exz.Details.Add(item as string);
            }
            return exz;
          }
        }
      }
      return null;
    }

    /// <summary>Gets the Message for this exception.</summary>
    public override string Message
    {
      get 
      {
        // An empty message is replaced by the error code followed by each detail on its own line.
        if (base.Message != String.Empty)
          return base.Message;
        
        StringBuilder msg = new StringBuilder();
        msg.AppendFormat(Properties.Resources.ServiceError_ErrorCode, this.Code);
        foreach (string detail in details)
          msg.AppendFormat("\n{0}", detail);

        return msg.ToString();
      }
    }

    /// <summary>
    /// Gets or sets the error code.
    /// </summary>
    public int Code
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets a list of the specific details of this error.
    /// </summary>
    public List<string> Details
    {
      get { return details; }
    }

    /// <summary>
    /// Returns the details of this service exception.
    /// </summary>
    /// <returns>The Error Messages of the exception.</returns>
    public override string ToString()
    {
      // With no message of its own, Message already carries the code and details, so it is
      // returned as it is.
      if (base.Message == string.Empty)
        return Message;
      
      StringBuilder msg = new StringBuilder();
      msg.AppendFormat(Properties.Resources.ServiceError_ErrorCodeWithMessage, this.Code, this.Message);
      foreach (string detail in Details)
        msg.AppendFormat("\n{0}", detail);

      return msg.ToString();
    }

  }
}
