using System.Collections.Generic;
using System.Net;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using Microsoft.SharePoint;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    /// <summary>The token generators against a portal that answers with an error JSON and a failing status.</summary>
    [Collection("farm")]
    public class TokenGeneratorTests
    {
        const string PortalError = "{\"error\":{\"code\":400,\"error\":\"invalid_request\",\"message\":\"Unable to generate token.\",\"details\":[\"Invalid username or password.\"]}}";

        /// <summary>A site whose portal is the local one, with these credentials stored under a custom key.</summary>
        static SPSite SiteWithCredentials(LocalPortal portal, Dictionary<string, string> credentials)
        {
            SPSite site = TestSite.WithSettings(portal.Url);
            TestSite.SetSetting(site, "UseSSS", "False");
            CustomKeyEncryptionManager.Default.SetKey(site, "key");
            credentials.Add("ArcGISConnection", portal.Url);
            CredentialsManager.SetCredentials(site, credentials);
            return site;
        }

        [Fact]
        public void UserTokenGenerationThrowsThePortalsError()
        {
            using (var portal = new LocalPortal(400, PortalError))
            {
                SPSite site = SiteWithCredentials(portal, new Dictionary<string, string> { { "UserName", "jane" }, { "Password", "secret" } });

                var error = Assert.Throws<WebException>(() => TokenProvider.GetToken(site));

                Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
                Assert.StartsWith("POST /sharing/rest/generateToken?username=jane&password=secret&f=json", Assert.Single(portal.Requests));
            }
        }

        // The app's token request fails alike; a server token that rests on it comes back as none.
        [Fact]
        public void AppTokenGenerationThrowsAndAServerTokenIsNone()
        {
            using (var portal = new LocalPortal(400, PortalError))
            {
                SPSite site = SiteWithCredentials(portal, new Dictionary<string, string> { { "UserName", "owner" }, { "AppId", "app" }, { "AppSecret", "shh" } });

                Assert.Throws<WebException>(() => TokenProvider.GetToken(site));
                Assert.Null(TokenProvider.GetServerToken(site, portal.Url + "/arcgis/rest/services"));

                Assert.Equal(2, portal.Requests.Count);
                Assert.All(portal.Requests, request => Assert.Equal("POST /sharing/oauth2/token\nclient_id=app&client_secret=shh&grant_type=client_credentials", request));
            }
        }
    }
}
