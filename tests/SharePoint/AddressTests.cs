/*
 * Builds a list with three text columns, fills two of them, and maps four address parts onto the
 * columns. It then compares the geocoder's address with the place-name lookup's location data for
 * the same item and configuration.
 */
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class AddressTests
    {
        // The address sent to the locator joins the mapped columns' values, trimmed, skipping the unmapped
        // and empty ones; the place-name lookup's location data joins every mapped column.
        [Fact]
        public void TheAddressJoinsTheMappedColumnsOfTheItem()
        {
            SPWeb web = TestSite.Create().RootWeb;
            SPList list = web.Lists[web.Lists.Add("Stores", "", SPListTemplateType.GenericList)];
            list.Fields.Add("Street", SPFieldType.Text, false);
            list.Fields.Add("Town", SPFieldType.Note, false);
            list.Fields.Add("Zip", SPFieldType.Text, false);
            SPListItem item = list.Items.Add();
            item["Street"] = "380 New York St ";
            item["Town"] = "Redlands";
            item.Update();
            var configuration = new LocationFieldConfiguration
            {
                LocatorInfo = new LocatorInfo { Url = "http://127.0.0.1:1/GeocodeServer" },
                AddressFieldsMapping = new AddressFieldsMapping { { "Address", "Street" }, { "City", "Town" }, { "Postal", "Zip" }, { SPConstants.None, "Street" } }
            };

            // Traced: Street "380 New York St " is trimmed, Town "Redlands" is kept, Zip is empty
            // and dropped, and the None entry is left out, which gives "380 New York St,Redlands".
            Assert.Equal("380 New York St,Redlands", new SharePointListItemGeocoder().GetAddressForItem(item, configuration));
            // Traced: Street untrimmed, Redlands, an empty Zip, then Street again for the None
            // entry, which gives four values and three commas.
            Assert.Equal("380 New York St ,Redlands,,380 New York St ", new ListItemPlaceNameLookup(item, null, null) { configuration = configuration }.CurrentLocationData);
        }
    }
}
