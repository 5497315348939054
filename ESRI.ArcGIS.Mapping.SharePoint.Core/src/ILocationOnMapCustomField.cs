/*
 * Contract for a field holding a settable LocationFieldConfiguration, an Update method and a Guid
 * Id.
 */
using System;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public interface ILocationOnMapCustomField
    {
        LocationFieldConfiguration LocationFieldConfiguration { get; set; }
        void Update();

        Guid Id { get; }
    }
}
