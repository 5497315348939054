using System;
using System.IO;
using System.Linq;

namespace ESRI.ArcGIS.Mapping.EUEI
{
    /// <summary>
    /// Where the user-experience log of an application version is kept, and the anonymous user id
    /// it carries.
    /// </summary>
    public static class EueiUtils
    {
        /// <summary>
        /// The events of the SharePoint pages.
        /// </summary>
        public enum SPUserExperienceEvent
        {
            SetCredentials
        }

        /// <summary>
        /// {local application data}/ESRI/EUEI/{appName}/{appVersion}/{appName}.log, its folder
        /// created; null when the folder cannot be made.
        /// </summary>
        public static string GetLogfilePath(string appName, string appVersion)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ESRI", "EUEI", appName, appVersion);
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, appName + ".log");
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The user id in the log's first line ("UserId\t{id}"); a new id when there is no log yet.
        /// </summary>
        public static string GetUserIdFromLogfile(string logFilePath)
        {
            string firstLine = File.Exists(logFilePath) ? File.ReadLines(logFilePath).FirstOrDefault() : null;
            if (firstLine != null && firstLine.StartsWith(UserExperienceLog.UserIdPrefix, StringComparison.Ordinal))
                return firstLine.Substring(UserExperienceLog.UserIdPrefix.Length);
            return Guid.NewGuid().ToString("N");
        }
    }
}
