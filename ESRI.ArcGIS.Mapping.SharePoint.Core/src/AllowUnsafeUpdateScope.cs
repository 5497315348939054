using System;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Allows unsafe updates on the web for the life of the scope, and restores the web's earlier
    /// setting when it is disposed.
    /// </summary>
    public sealed class AllowUnsafeUpdateScope : IDisposable
    {
        private readonly SPWeb web;
        private readonly bool allowUnsafeUpdates;

        public AllowUnsafeUpdateScope(SPWeb web)
        {
            this.web = web;
            allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
        }

        public void Dispose()
        {
            web.AllowUnsafeUpdates = allowUnsafeUpdates;
        }
    }
}
