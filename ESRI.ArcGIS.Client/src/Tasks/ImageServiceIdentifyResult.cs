using System;
using System.Collections.Generic;
using System.Linq;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Utils;
using JSON = ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Result of an ImageService Identify task.
	/// </summary>
	public sealed class ImageServiceIdentifyResult
	{
		/// <summary>
		/// Identifies the pixel objectID of the identified pixel at the location,
		/// within time, and/or additional restrictions from the definition query for the service.
		/// </summary>
		/// <remarks>Single pixel value.</remarks>
		public int ObjectID { get; private set; }

		/// <summary>
		/// Provides the name of the identified feature. 
		/// This value may be null. 
		/// Useful for cases where there are multiple raster 
		/// layers within the service (less common).
		/// </summary>
		/// <remarks>Single pixel value.</remarks>
		public string Name { get; private set; }
		/// <summary>
		/// Value of the identified pixel.
		/// This provides the cell values in the unit of measure for the layer. 
		/// The value is NoData if the location is outside the image. 
		/// The statistical value of NoData on the pixel values is returned
		/// if there are multiple rasters are part of the service, 
		/// as only one pixel will be returned and not each pixel's value.
		/// </summary>
		/// <remarks>Single pixel value.</remarks>
		public string Value { get; private set; }
		/// <summary>
		/// A MapPoint representing the center of the pixel being identified.  
		/// </summary>
		/// <remarks>Single pixel value.</remarks>
		public MapPoint Location { get; private set; }
		/// <summary>
		/// Dictionary of properties of the identified pixel.
		/// </summary>
		/// <remarks>Single pixel value.</remarks>
		public IDictionary<string, object> Properties { get; private set; }

		/// <summary>
		/// It is possible for ImageServices to int a Catalog service geometry.
		/// This contain information about those rasters in the catalog if the 
		/// map is zoomed in on specific image or images.
		/// </summary>
		/// <remarks> Multiple Rasters or Image Catalog.</remarks> 
		public FeatureSet CatalogItems { get; private set; }
		/// <summary>
		/// These items represent the identified pixel in the mosaic supporting the 
		/// values window in the ArcGIS client. This is a list of values 
		/// corresponding to the catalog items, which is in the client's order for the items.
		/// </summary>
		/// <remarks>Multiple Rasters or Image Catalog.</remarks> 
		public double[] CatalogItemVisibilities { get; private set; }

		/// <summary>
		/// Creates the object from the specified JSON stream.
		/// </summary>
		/// <param name="json">The JSON stream to deserialize from.</param>
		/// <returns>The object created from the stream.</returns>
		public static ImageServiceIdentifyResult deserializedJson(string json)
		{
			ImageServiceIdentifyResult result;
			try
			{
				result = new ImageServiceIdentifyResult();

				// The whole parse sits in one try block, so any missing or wrongly typed member
				// makes the method return null instead of a partial result.
				var ser = new JavaScriptSerializer();
				var obj = ser.DeserializeObject(json) as IDictionary<string, object>;

				// Service Mosaic Result				
				if (obj.ContainsKey("objectId"))
				{
					// The unboxing cast needs the parsed number to be an int; any other numeric
					// type throws and yields null.
					result.ObjectID = (int)obj["objectId"];
				}

				if (obj.ContainsKey("name") && obj["name"] != null)
				{
					result.Name = obj["name"].ToString();
				}

				if (obj.ContainsKey("value") && obj["value"] != null)
				{
					result.Value = obj["value"].ToString();
				}

				if (obj.ContainsKey("location"))
				{
					result.Location = JSON.ArcGISJsonReader.GetGeometry(obj["location"] as IDictionary<string, object>, GeometryType.Point, null) as MapPoint;
				}

				if (obj.ContainsKey("properties"))
				{
					result.Properties = obj["properties"] as IDictionary<string, object>;
				}

				// Catalog items are read only when they arrive as a JSON object; other shapes are
				// skipped.
				if (obj.ContainsKey("catalogItems") && obj["catalogItems"] is IDictionary<string, object>)
				{
					var features = obj["catalogItems"] as IDictionary<string, object>;
					result.CatalogItems = FeatureSet.FromDictionary(features);
				}

				if (obj.ContainsKey("catalogItemVisibilities") && obj["catalogItemVisibilities"] is System.Collections.IList)
				{
					var values = obj["catalogItemVisibilities"] as System.Collections.IList;
					double[] doubles = new double[values.Count];
					int index = 0;
					foreach (var item in values)
					{
						// Each entry is parsed from its ToString text under the current culture.
						doubles[index++] = double.Parse(item.ToString());
					}
					result.CatalogItemVisibilities = doubles;
				}
			}
			catch
			{
				result = null;
			}
			return result;
		}
	}
}
