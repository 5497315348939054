/*
 * Writes exceptions to the SharePoint ULS trace log: LogError hands a non-null exception to
 * WriteMessage, which records its message and stack trace under its own category at Unexpected
 * severity. The optional site is passed along but never read.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// GlobalLogger
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public static void LogError(Exception ex, SPSite site = null)
        {
            // A null exception is ignored, so callers need no null check of their own.
            if (ex == null)
            {
                return;
            }
            WriteMessage(ex,site);
        }

        public static void LogError(string ex, SPSite site = null)
        {

        }

        /// <summary>
        /// Logs the specified message into the ULS logs
        /// </summary>
        /// <param name="ex"></param>
        private static void WriteMessage(Exception ex, SPSite site = null)
        {
             SPDiagnosticsService diagSvc = Microsoft.SharePoint.Administration.SPDiagnosticsService.Local;
             SPDiagnosticsCategory cdiagCategory = new SPDiagnosticsCategory("ArcGIS Maps for SharePoint", Microsoft.SharePoint.Administration.TraceSeverity.Unexpected, Microsoft.SharePoint.Administration.EventSeverity.Error);
             // The trace uses ID 0 and puts the message and stack trace on one line, separated by
             // a space.
             diagSvc.WriteTrace(0, cdiagCategory, Microsoft.SharePoint.Administration.TraceSeverity.Unexpected, "{0} {1}", new object[] { ex.Message, ex.StackTrace });

        }
    }//class
}//namespace
