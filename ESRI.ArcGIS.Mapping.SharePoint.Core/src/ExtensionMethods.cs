using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Helpers on SPList for event receivers and root folder properties.
    /// </summary>
    public static class SPListExtensions
    {
        /// <summary>
        /// Adds the event receiver.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="assemblyFullName">Full name of the assembly.</param>
        /// <param name="receiverClassName">Name of the receiver class.</param>
        /// <param name="sequenceNumber">The sequence number.</param>
        /// <param name="type">The type.</param>
        public static void AddEventReceiver(this SPList list, string assemblyFullName, string receiverClassName, short sequenceNumber, SPEventReceiverType type, SPEventHostType hostype)
        {
            
            SPEventReceiverDefinition myEventReceiver = list.EventReceivers.Add();
            myEventReceiver.Assembly = assemblyFullName;
            myEventReceiver.Class = receiverClassName;
            // Synchronous, so the receiver runs inside the list operation that triggers it.
            myEventReceiver.Synchronization = SPEventReceiverSynchronization.Synchronous;
            myEventReceiver.SequenceNumber = sequenceNumber;
            myEventReceiver.Type = type;
            myEventReceiver.Update();
            list.Update();
        }

        /// <summary>
        /// Returns null for an absent key, so a missing key and one stored as null look the same.
        /// </summary>
        public static Object GetRootFolderProperty(this SPList list, string Key)
        {
            if (list.RootFolder.Properties[Key] != null)
            {
                return list.RootFolder.Properties[Key];
            }
            else
            {
                return null;
            }
        }

    }
    public static class SPWebExtensions
    {
        /// <summary>
        /// Checks if the SPWeb contains a list with the specified ID
        /// </summary>
        /// <param name="web">the SPWeb where the SPList is located</param>
        /// <param name="ID">the ID to be checked</param>
        /// <returns>
        /// 	<c>true</c> if the SPWeb contains a list with the specified ID; otherwise, <c>false</c>.
        /// </returns>
        public static bool ListExists(this SPWeb web, Guid ID)
        {
            // Both overloads scan every list in the web, so each call is linear in the list count.
            return web.Lists.Cast<SPList>().Any(list => list.ID == ID);
        }

        /// <summary>
        /// Checks if the SPWeb contains a list with the specified name
        /// </summary>
        /// <param name="web">the SPWeb where the SPList is located</param>
        /// <param name="title">the name to be checked</param>
        /// <returns>
        /// 	<c>true</c> if the SPWeb contains a list with the specified name; otherwise, <c>false</c>.
        /// </returns>
        public static bool ListExists(this SPWeb web, string title)
        {
            // An exact, case-sensitive title match: "tasks" does not find a list titled "Tasks".
            return web.Lists.Cast<SPList>().Any(list => list.Title == title);
        }

    }
}
