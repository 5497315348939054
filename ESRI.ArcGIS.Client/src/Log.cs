using System;
using System.Diagnostics;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Writes the library's failure messages to the trace listeners (System.Diagnostics.Trace).
    /// </summary>
    internal static class Log
    {
        private const string Category = "ESRI.ArcGIS.Client";

        public static void Write(string message)
        {
            Trace.WriteLine(message, Category);
        }

        public static void Write(string message, Exception error)
        {
            Trace.WriteLine(error == null ? message : message + Environment.NewLine + error, Category);
        }
    }
}
