using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ESRI.ArcGIS.Mapping.EUEI
{
    /// <summary>
    /// Where the logs of an application are uploaded to.
    /// </summary>
    public class AmazonInfo
    {
        public string bucketName;
    }

    public enum esriUserExperienceEvent
    {
        esriUEE_Ot_FunctionalityEvent,
        EUEI_EVENT_SITE_COLUMN_CREATE
    }

    /// <summary>
    /// The process's user-experience log, a text file of tab-separated lines: first "UserId\t{id}",
    /// then a "Session" line each time logging begins (time, application, version, host version,
    /// upload bucket, upload frequency in days, days to wait, and the extra properties) and an
    /// "Event" line per event (time, event, values). A log that holds maxLogSize events is moved
    /// aside as {name}.{time}.log for upload, and a new one begun.
    /// </summary>
    public static class UserExperienceLog
    {
        internal const string UserIdPrefix = "UserId\t";
        private static readonly object sync = new object();
        private static string logFilePath;
        private static string userId;
        private static int maxLogSize;
        private static int eventCount;

        public static void BeginEueiLogging(string appName, string appVersion, string logFilePath, string userId, int uploadFrequency, int maxLogSize, int waitDays, AmazonInfo amazonInfo, string hostVersion, IDictionary<string, string> properties = null)
        {
            lock (sync)
            {
                UserExperienceLog.logFilePath = logFilePath;
                UserExperienceLog.userId = userId;
                UserExperienceLog.maxLogSize = maxLogSize;
                eventCount = File.Exists(logFilePath) ? File.ReadLines(logFilePath).Count(line => line.StartsWith("Event\t", StringComparison.Ordinal)) : 0;
                List<string> values = new List<string> { appName, appVersion, hostVersion, amazonInfo != null ? amazonInfo.bucketName : null, uploadFrequency.ToString(CultureInfo.InvariantCulture), waitDays.ToString(CultureInfo.InvariantCulture) };
                if (properties != null)
                    values.AddRange(properties.Select(property => property.Key + "=" + property.Value));
                Append("Session", values);
            }
        }

        /// <summary>
        /// Does nothing until logging has begun in this process.
        /// </summary>
        public static void LogEueiEvent(Enum userExperienceEvent, params string[] values)
        {
            lock (sync)
            {
                if (logFilePath == null)
                    return;
                if (maxLogSize > 0 && eventCount >= maxLogSize)
                {
                    File.Move(logFilePath, Path.ChangeExtension(logFilePath, DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".log"));
                    eventCount = 0;
                }
                Append("Event", new[] { userExperienceEvent.ToString() }.Concat(values));
                eventCount++;
            }
        }

        private static void Append(string kind, IEnumerable<string> values)
        {
            string header = File.Exists(logFilePath) ? "" : UserIdPrefix + userId + Environment.NewLine;
            string line = string.Join("\t", new[] { kind, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }.Concat(values.Select(value => (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
            File.AppendAllText(logFilePath, header + line + Environment.NewLine);
        }
    }
}
