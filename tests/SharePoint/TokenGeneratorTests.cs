using System.Collections.Generic;
using System.Linq;
using System.Net;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using ESRI.ArcGIS.Mapping.Tests.Client;
using Microsoft.SharePoint;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    /// <summary>The token generators against the portal of the map services stand-in, reached over https.</summary>
    [Collection("farm")]
    public class TokenGeneratorTests
    {
        static readonly string Portal = StandIn.Server.Url.TrimEnd('/');

        /// <summary>A site whose portal is the stand-in, with these credentials stored under a custom key.</summary>
        static SPSite SiteWithCredentials(Dictionary<string, string> credentials)
        {
            SPSite site = TestSite.WithSettings(Portal);
            TestSite.SetSetting(site, "UseSSS", "False");
            CustomKeyEncryptionManager.Default.SetKey(site, "key");
            credentials.Add("ArcGISConnection", Portal);
            CredentialsManager.SetCredentials(site, credentials);
            return site;
        }

        // A user's token is granted for the right password and bound to the site as its referer, then exchanged
        // for a server's token; the portal's error for a wrong one leaves no token.
        [Fact]
        public void UserTokenIsGrantedForTheRightPasswordAndExchangedForAServerToken()
        {
            SPSite site = SiteWithCredentials(new Dictionary<string, string> { { "UserName", "jane" }, { "Password", "moonlight" } });
            string token = TokenProvider.GetToken(site);
            Assert.Matches("^[0-9a-f]{32}$", token);
            var request = StandIn.Requests("/sharing/rest/generateToken", "referer", site.Url).Single();
            Assert.Equal(new[] { "https", "jane", "20160" }, new[] { request.Scheme, request.Parameters["username"], request.Parameters["expiration"] });

            string serverToken = TokenProvider.GetServerToken(site, StandIn.Services + "Sample/MapServer");
            Assert.Matches("^[0-9a-f]{32}$", serverToken);
            Assert.NotEqual(token, serverToken);
            Assert.Single(StandIn.Requests("/sharing/rest/generateToken", "token", token));

            SPSite refused = SiteWithCredentials(new Dictionary<string, string> { { "UserName", "jane" }, { "Password", "sunlight" } });
            Assert.Equal("", TokenProvider.GetToken(refused));
        }

        // The app's token comes from its id and secret; a wrong secret is refused with a failing status, which is
        // thrown, and a server token that rests on it comes back as none.
        [Fact]
        public void AppTokenIsGrantedForItsSecretAndAWrongOneThrows()
        {
            SPSite site = SiteWithCredentials(new Dictionary<string, string> { { "UserName", "owner" }, { "AppId", "maps-app" }, { "AppSecret", "app-secret" } });
            Assert.Matches("^[0-9a-f]{32}$", TokenProvider.GetToken(site));

            site = SiteWithCredentials(new Dictionary<string, string> { { "UserName", "owner" }, { "AppId", "maps-app" }, { "AppSecret", "shh" } });
            var error = Assert.Throws<WebException>(() => TokenProvider.GetToken(site));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
            Assert.Null(TokenProvider.GetServerToken(site, StandIn.Services + "Sample/MapServer"));
            Assert.Equal(2, StandIn.Requests("/sharing/oauth2/token", "client_secret", "shh").Length);
        }
    }
}
