using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Mapping.SharePoint;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    public class ContentEnrichmentTests
    {
        // Search's content enrichment turns an item's locations (EsriMultiLocation JSON, keys in any case, or
        // one EsriShape location) into the EsriShapeX and EsriShapeY coordinate lists, skipping a location without
        // both; malformed JSON gives nothing, and nothing is left over from the item before.
        [Fact]
        public void TurnsTheItemsLocationsIntoCoordinates()
        {
            var service = new EsriLocationContentProcessingService();

            ProcessedItem processed = service.ProcessItem(Item("[{\"x\":-117.25,\"y\":34.5},{\"X\":\"2\",\"Y\":3},{\"X\":9}]"));

            Assert.Equal(0, processed.ErrorCode);
            Assert.Equal(new[] { -117.25m, 2m }, Coordinates(processed, "EsriShapeX"));
            Assert.Equal(new[] { 34.5m, 3m }, Coordinates(processed, "EsriShapeY"));
            Assert.Empty(service.ProcessItem(Item("[{\"x\":")).ItemProperties);

            processed = service.ProcessItem(Item("{\"x\":5.5,\"y\":-1,\"spatialReference\":{\"wkid\":4326}}", "EsriShape"));
            Assert.Equal(new[] { 5.5m }, Coordinates(processed, "EsriShapeX"));
            Assert.Equal(new[] { -1m }, Coordinates(processed, "EsriShapeY"));
        }

        static Item Item(string locations, string name = "EsriMultiLocation")
        {
            return new Item { ItemProperties = new List<AbstractProperty> { new Property<string> { Name = name, Value = locations } } };
        }

        static List<decimal> Coordinates(ProcessedItem processed, string name)
        {
            return processed.ItemProperties.OfType<Property<List<decimal>>>().Single(p => p.Name == name).Value;
        }
    }
}
