using System.IO;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represent the parameters to use for uploading a file.
    /// </summary>
	public class UploadParameters
	{
        /// <summary>
        /// Get/Set the file stream to be uploaded.
        /// </summary>
		public Stream FileStream { get; set; }

        /// <summary>
        /// Get/Set the name of the file to be uploaded.
        /// </summary>
		public string FileName { get; set; }
	}
}
