/*
 * A SharePoint feature receiver identified by its fixed Guid. On activation it passes the feature
 * properties to MapWebPartFeatureReceiverBase.FeatureActivated.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint
{
    [Guid("f44adae4-fbba-4f8d-a8b2-66e2ea059a0f")]
    public class MapWebPartFeatureReceiver : MapWebPartFeatureReceiverBase
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
            {
            base.FeatureActivated(properties);
            }
    }
}
