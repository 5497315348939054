/*
 * Reads and creates the hidden "Esri Maps Connections" list, which maps connection names to URLs
 * and types. GetAllConnections turns each item into a Connection, taking the name from the Title
 * column or, failing that, from the name column, and mapping the choice text to a ConnectionType.
 * AddConnectionsList builds and seeds the list only when it does not exist, and hides it in both
 * cases. Both methods use the three type strings "ArcGIS Server", "SharePoint" and "Spatial Data
 * Service", in opposite directions.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Provides methods to create the connections list.
    /// </summary>
    public static class ConnectionsListHelper
    
    {
        /// <summary>
        /// Indexing Lists by title throws when the list is absent, so the list must exist first,
        /// for example via AddConnectionsList. Title is preferred for the name when both name
        /// columns exist.
        /// </summary>
        public static List<Connection> GetAllConnections(SPWeb web)
        {
            SPList connectionsList = web.Lists["Esri Maps Connections"];
            List<Connection> connections = new List<Connection>();
            foreach(SPListItem item in connectionsList.Items)
            {
                Connection con = new Connection();
                // get the Name
                if (connectionsList.Fields.ContainsField(ListConstants.Title))
                    con.Name = item[ListConstants.Title] as string;
                else if (connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_Name))
                    con.Name = item[ListConstants.ConnectionsList_Name] as string;
                // get the URL
                if (connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_Url))
                {
                    SPFieldUrlValue urlValue = new SPFieldUrlValue(item[ListConstants.ConnectionsList_Url] as string);
                    if (urlValue != null)
                    {
                        con.Url = urlValue.Url;
                    }
                }
                // get the Type
                String conType = "ArcGIS Server";
                // Without a type column every connection counts as ArcGIS Server. Unknown text or
                // an empty cell (null) falls through to the default case and stays Unset.
                if (connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_ConnectionType))
                    conType = item[ListConstants.ConnectionsList_ConnectionType] as string;
                ConnectionType contype = ConnectionType.Unset;
                switch (conType)
                {
                    case "ArcGIS Server":
                        contype = ConnectionType.ArcGISServer;
                        break;
                    case "SharePoint":
                        contype = ConnectionType.SharePoint;
                        break;
                    case "Spatial Data Service":
                        contype = ConnectionType.SDSService;
                        break;
                    default:
                        break;
                }
                con.ConnectionType = contype;
                connections.Add(con);
            }

            return connections;
        }
        /// <summary>
        /// Creates the connections list and fills it with the given connections.
        /// </summary>
        /// <param name="web">SPWeb object.</param>
        /// <param name="connections">The connections to add.</param>
        public static void AddConnectionsList(SPWeb web, List<Connection> connections)
        {

            // Creation, columns, view and items happen only when the list is absent; for an
            // existing list the connections argument is ignored and its items stay untouched.
            if (!web.ListExists("Esri Maps Connections"))
            {
                // Because a generic list comes with a Title column, the column check after
                // creation normally adds the name column too, and items then get the name written
                // into both.
                Guid connectionListInstanceId = web.Lists.Add
                    ("Esri Maps Connections",
                    Strings.ConnectionsListDescription,
                    SPListTemplateType.GenericList);

                // The connections list has been successfully created.
                SPList connectionsList = web.Lists[connectionListInstanceId];
                // Create the fields required for custom list.
                if (!connectionsList.Fields.ContainsField(ListConstants.Title) && !connectionsList.Fields.ContainsField(ListConstants.LinkTitle))
                    connectionsList.Fields.Add(ListConstants.Title, SPFieldType.Text, true);
                else if (!connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_Name)) // For 3.1 upgraded sites
                    connectionsList.Fields.Add(ListConstants.ConnectionsList_Name, SPFieldType.Text, true);

                // Field URL is a URL field for link to source.
                connectionsList.Fields.Add(ListConstants.ConnectionsList_Url,
                    SPFieldType.URL, true);

                // Field ConnectionType is for connection type
                StringCollection connectionTypes = new StringCollection();
                // These strings must match the switch in GetAllConnections; any other text reads
                // back as Unset.
                connectionTypes.AddRange(new string[] {"SharePoint", "ArcGIS Server", "Spatial Data Service"});
                connectionsList.Fields.Add(ListConstants.ConnectionsList_ConnectionType,
                    SPFieldType.Choice, false, true, connectionTypes);

                // Modify the view of the newly created list.
                // Get the default view and add view fields.
                SPView view = connectionsList.DefaultView;

                // Add view fields
                if (!view.ViewFields.Exists(ListConstants.Title) && !view.ViewFields.Exists(ListConstants.LinkTitle))
                    view.ViewFields.Add(ListConstants.Title);
                view.ViewFields.Add(ListConstants.ConnectionsList_Url);
                view.ViewFields.Add(ListConstants.ConnectionsList_ConnectionType);
                view.Update();
                // Add connections

                if (connections != null)
                {
                    SPListItemCollection connectionsCollection = connectionsList.Items;
                    foreach (var con in connections)
                    {
                        SPListItem item = connectionsCollection.Add();
                        if (connectionsList.Fields.ContainsField(ListConstants.Title))
                            item[ListConstants.Title] = con.Name;
                        if (connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_Name))
                            item[ListConstants.ConnectionsList_Name] = con.Name;
                        if (connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_ConnectionType))
                        {
                            // Every type other than ArcGISServer and SDSService, Unset included,
                            // is written as "SharePoint", so Unset reads back as SharePoint.
                            String type = "SharePoint";
                            if (con.ConnectionType == ConnectionType.ArcGISServer)
                                type = "ArcGIS Server";
                            else if (con.ConnectionType == ConnectionType.SDSService)
                                type = "Spatial Data Service";
                            item[ListConstants.ConnectionsList_ConnectionType] = type;
                        }
                        if (connectionsList.Fields.ContainsField(ListConstants.ConnectionsList_Url))
                        {
                            // Relative or malformed URLs are not written, leaving that item's URL
                            // cell empty.
                            if (Uri.IsWellFormedUriString(con.Url, UriKind.Absolute))
                                item[ListConstants.ConnectionsList_Url] = con.Url;
                        }

                        item.Update();
                    }
                }

                connectionsList.Update();
            }

            // Hide the list
            SPList hiddenList = web.Lists["Esri Maps Connections"];
            // Runs for both new and existing lists; Update is issued only when the flag changes.
            if (hiddenList.Hidden == false)
            {
                hiddenList.Hidden = true;
                hiddenList.Update();
            }
        }
    }
}
