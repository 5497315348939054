using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.FeatureService
{
	/// <summary>
	/// The OwnershipBasedAccessControl class. 
	/// </summary>
	[DataContract]
	public sealed class OwnershipBasedAccessControl
	{
		/// <summary>
		/// Specifies whether others can update the feature.
		/// </summary>
		/// <value>The allow others to update.</value>
		[DataMember(Name = "allowOthersToUpdate")]
        public bool AllowOthersToUpdate { get; private set; }

		/// <summary>
		/// Specifies whether others can delete the feature.
		/// </summary>
		/// <value>The allow others to delete.</value>
		[DataMember(Name = "allowOthersToDelete")]
        public bool AllowOthersToDelete { get; private set; }

		/// <summary>
		/// Returns null for a null dictionary. Missing keys leave both permissions false.
		/// Convert.ToBoolean also accepts strings such as "true", and it throws on values it cannot
		/// convert.
		/// </summary>
		internal static OwnershipBasedAccessControl FromDictionary(IDictionary<string, object> dictionary)
		{
			if (dictionary == null)
				return null;

			OwnershipBasedAccessControl ret = new OwnershipBasedAccessControl();
			if (dictionary.ContainsKey("allowOthersToUpdate"))
				ret.AllowOthersToUpdate = Convert.ToBoolean(dictionary["allowOthersToUpdate"]);
			if (dictionary.ContainsKey("allowOthersToDelete"))
				ret.AllowOthersToDelete = Convert.ToBoolean(dictionary["allowOthersToDelete"]);

			return ret;
		}
	}
}
