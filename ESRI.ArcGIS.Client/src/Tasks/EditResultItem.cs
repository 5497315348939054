using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    ///  Represents an online service edit result item
    /// </summary>
    /// <since>2.0</since>
    public sealed class EditResultItem
    {
        /// <summary>
        /// Instances come only from FromDictionary.
        /// </summary>
        private EditResultItem()
        {
        }

        /// <summary>
        /// Gets the object Id of the graphic that was updated
        /// </summary>
        /// <since>2.0</since>
        public object ObjectID { get; private set; }
		/// <summary>
		/// Gets the global Id of the graphic that was updated.
		/// </summary>
		/// <since>2.0</since>
		public object GlobalID { get; private set; }
		/// <summary>
		/// Gets a value indicating whether the edit succeeded.
		/// </summary>
		/// <since>2.0</since>
        public bool Success { get; private set; }
		/// <summary>
		/// Gets the code if there is an error returned.
		/// </summary>
		/// <since>2.0</since>
        public int ErrorCode { get; private set; }
		/// <summary>
		/// Gets the description of the error if there is one.
		/// </summary>
		/// <since>2.0</since>
        public string ErrorDescription { get; private set; }

        internal static EditResultItem FromDictionary(IDictionary<string, object> dictionary)
        {
            EditResultItem r = new EditResultItem();
            if (dictionary.ContainsKey("objectId") && dictionary["objectId"] != null)
                r.ObjectID = dictionary["objectId"];
            if (dictionary.ContainsKey("globalId") && dictionary["globalId"] != null)
                r.GlobalID = dictionary["globalId"];
            // Missing or null keys leave the defaults: Success false, ErrorCode 0, and null ids
            // and description.
            if (dictionary.ContainsKey("success") && dictionary["success"] != null)
                r.Success = Convert.ToBoolean(dictionary["success"]);
            if (dictionary.ContainsKey("error") && dictionary["error"] != null)
            {
                var errorDictionary = dictionary["error"] as IDictionary<string, object>;
                if (errorDictionary != null)
                {
                    if (errorDictionary.ContainsKey("description") &&
                        errorDictionary["description"] != null)
                        r.ErrorDescription = errorDictionary["description"].ToString();
                    // Convert.ToInt32 accepts the numeric types a JSON parser returns. A
                    // fractional value is rounded, so 12.6 becomes 13.
                    if (errorDictionary.ContainsKey("code") &&
                        errorDictionary["code"] != null)
                        r.ErrorCode = Convert.ToInt32(errorDictionary["code"]);
                    // "message" overwrites any "description" read above. "details" is then
                    // appended on a new line, or on its own if there is no text yet. For example,
                    // message "A" with details "B" gives "A", a line break, then "B".
                    if (errorDictionary.ContainsKey("message"))
                        r.ErrorDescription = errorDictionary["message"].ToString();
                    if (errorDictionary.ContainsKey("details"))
                        r.ErrorDescription += string.Format("{0}{1}", !string.IsNullOrEmpty(r.ErrorDescription) ? System.Environment.NewLine : string.Empty, errorDictionary["details"]);
                }
            }
            return r;
        }
    }
}
