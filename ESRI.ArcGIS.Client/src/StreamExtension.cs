using System.IO;
namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Extension methods for streams.
    /// </summary> 
    static class StreamExtension
    {
        /// <summary>
        /// Copies the contents of input to output. Doesn't close either stream.
        /// </summary> 
        public static void CopyTo(this Stream input, Stream output)
        {
            byte[] buffer = new byte[4096]; // Fairly arbitrary size
            int bytesRead;

            // Read may return fewer bytes than asked, so only bytesRead bytes are written; a
            // return of 0 marks the end of the input.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
