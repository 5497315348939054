/*
 * Checks that CorrectDataTypes turns deserialized JSON values into the types their fields declare.
 * It must also raise ValueChanged only for the keys whose values it actually replaces.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Graphics;
using ESRI.ArcGIS.Client.Utils;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    public class FieldTypesTests
    {
        [Fact]
        public void CorrectDataTypesConvertsDatesAndIntegers()
        {
            var json = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                "{\"when\":86400000,\"count\":7.0,\"name\":\"x\",\"other\":2.5}");
            var attributes = new ObservableDictionary(json);
            var changed = new List<string>();
            attributes.ValueChanged += (sender, e) => changed.Add(e.Key);

            JavaScriptObjectDeserializer.CorrectDataTypes(attributes, new[]
            {
                new Field("when", Field.FieldType.Date, null, null, true, true, 0),
                new Field("count", Field.FieldType.Integer, null, null, true, true, 0),
                new Field("name", Field.FieldType.String, null, null, true, true, 50),
            });

            // 86400000 ms is 24 hours after the Unix epoch, hence 2 January 1970 UTC.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), attributes["when"]);
            // The Integer field turns the JSON number 7.0 into the int 7.
            Assert.Equal(7, attributes["count"]);
            // "other" has no field, so it is expected as the decimal the deserializer gave.
            Assert.Equal(2.5m, attributes["other"]);
            // The unchanged text raises no change event, so a feature is not marked as edited.
            Assert.Equal(new[] { "when", "count" }, changed);
        }
    }
}
