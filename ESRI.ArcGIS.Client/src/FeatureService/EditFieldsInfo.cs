using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.FeatureService
{
	/// <summary>
	/// Container for holding information about editing fields.
	/// </summary>
	[DataContract]
	public sealed class EditFieldsInfo
	{
		/// <summary>
		/// The name of the creation date field.
		/// </summary>
		/// <value>The name of the creation date field.</value>
		[DataMember(Name = "creationDateField")]
        public string CreationDateField { get; private set; }
		/// <summary>
		/// The name of the creator field.
		/// </summary>
		/// <value>The name of the creator field.</value>
		[DataMember(Name = "creatorField")]
        public string CreatorField { get; private set; }
		/// <summary>
		/// The name of the edit date field.
		/// </summary>
		/// <value>The name of the edit date field.</value>
		[DataMember(Name = "editDateField")]
        public string EditDateField { get; private set; }
		/// <summary>
		/// The name of the editor field.
		/// </summary>
		/// <value>The name of the editor field.</value>
		[DataMember(Name = "editorField")]
        public string EditorField { get; private set; }
		/// <summary>
		/// Gets or sets the realm.
		/// </summary>
		/// <value>
		/// The realm.
		/// </value>
		[DataMember(Name = "realm")]
		public string Realm { get; private set; }

		/// <summary>
		/// Returns null for a null dictionary. Keys that are absent or not strings leave the
		/// matching name null.
		/// </summary>
		internal static EditFieldsInfo FromDictionary(IDictionary<string, object> dictionary)
		{
			// Callers pass the result of an "as" cast, so a non-object editFieldsInfo value
			// arrives here as null.
			if (dictionary == null)
			{
				return null;
			}

			EditFieldsInfo ret = new EditFieldsInfo();
			if (dictionary.ContainsKey("creationDateField"))
			{
				ret.CreationDateField = dictionary["creationDateField"] as string;
			}
			if (dictionary.ContainsKey("creatorField"))
			{
				ret.CreatorField = dictionary["creatorField"] as string;
			}
			if (dictionary.ContainsKey("editDateField"))
			{
				ret.EditDateField = dictionary["editDateField"] as string;
			}
			if (dictionary.ContainsKey("editorField"))
			{
				ret.EditorField = dictionary["editorField"] as string;
			}
			if (dictionary.ContainsKey("realm"))
			{
				ret.Realm = dictionary["realm"] as string;
			}
			return ret;
		}
	}
}
