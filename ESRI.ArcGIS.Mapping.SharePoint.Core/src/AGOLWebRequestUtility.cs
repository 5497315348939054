/*
 * Supplies a WebRequest creator that adds forStorage=true to each request's query and sends the
 * request with the referer from SPConstants. The geocoder registers it for a locator URL prefix
 * with WebRequest.RegisterPrefix. From then on, requests to that prefix are built by
 * MyHttpRequestCreator.Create. The creator instance is made on first use and reused afterwards.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.ApplicationRuntime;
    using System;
    using System.Linq;

    public static class AGOLWebRequestUtility
    {
        private static System.Net.IWebRequestCreate agolWebRequestCreator;

        public static System.Net.IWebRequestCreate AGOLWebRequestCreator
        {
            get
            {
                if (agolWebRequestCreator == null)
                {
                    agolWebRequestCreator = new MyHttpRequestCreator();
                }
                return agolWebRequestCreator;
            }
        }

        private class MyHttpRequestCreator : System.Net.IWebRequestCreate
        {
            public System.Net.WebRequest Create(Uri uri)
            {
                UriBuilder ub = new UriBuilder(uri);
                var query = System.Web.HttpUtility.ParseQueryString((ub.Query != null && ub.Query.Length > 1) ? ub.Query : string.Empty);
                query.Add("forStorage", "true");
                // ParseQueryString puts values that have no name, such as a bare flag, under a
                // null key, and those values are dropped here.
                if (query.AllKeys.Contains(null))
                {
                    query.Remove(null);
                }
                // Rebuilds the query with every value of every key URL-encoded, so a repeated key
                // keeps one pair per value: a=1&a=2 stays as two pairs, followed by
                // forStorage=true.
                ub.Query = string.Join("&", query.AllKeys.SelectMany(key => query.GetValues(key), (key, value) => System.Web.HttpUtility.UrlEncode(key) + "=" + System.Web.HttpUtility.UrlEncode(value)));
                // Builds the HttpWebRequest through its non-public (Uri, ServicePoint) constructor
                // rather than WebRequest.Create, because Create for a registered prefix would
                // route back to this same creator.
                var constructor = typeof (System.Net.HttpWebRequest).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] {typeof (Uri), typeof (System.Net.ServicePoint)}, null);
                var request = constructor.Invoke(new object[] {ub.Uri, null}) as System.Net.HttpWebRequest;
                if (request != null)
                {
                    request.Referer = SPConstants.ESRI_MAPS_FOR_SHAREPOINT_REFERER;
                }
                return request;
            }
        }
    }
}
