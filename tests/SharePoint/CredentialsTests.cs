using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Web;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using Microsoft.SharePoint;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class CredentialsTests
    {
        static readonly string[] Fields = { "UserName", "Password" };

        // With a custom passphrase the credentials are stored encrypted and read back. The configure page
        // refuses a wrong old passphrase and re-encrypts them under a new one given the right one; a key set
        // without that reads nothing of them.
        [Fact]
        public void CredentialsAreStoredEncryptedAndAWrongPassphraseIsRefused()
        {
            SPSite site = TestSite.WithSettings();
            TestSite.SetSetting(site, "UseSSS", "False");
            var encryption = new CustomKeyEncryptionManager();
            encryption.SetKey(site, "first secret");
            CredentialsManager.SetCredentials(site, new Dictionary<string, string> { { "UserName", "jane" }, { "Password", "p@ss word" } });

            SPFolder settings = site.RootWeb.Lists[ListConstants.ConfigurationSettingList].RootFolder;
            string stored = (string)settings.Properties[SPConstants.ConfigSettingsListPropertyAppName];
            Assert.DoesNotContain("jane", stored);
            Assert.Equal("p@ss word", CredentialsManager.GetCredentials(site, Fields)["Password"]);

            // Under Mono a JavaScriptSerializer made inside a request reads a web configuration, which a test's request lacks.
            RuntimeHelpers.RunClassConstructor(typeof(AppConfigurationHelper).TypeHandle);
            using (TestSite.Request(site))
            {
                var refused = Assert.Throws<Exception>(() => AppConfigurationHelper.SetEncryptionKey(HttpUtility.UrlEncode("{\"oldPassPhrase\":\"wrong\",\"passPhrase\":\"second secret\"}")));
                Assert.Equal(Strings.PassPhraseNotMatchMessage, refused.Message);
                Assert.Equal(stored, settings.Properties[SPConstants.ConfigSettingsListPropertyAppName]);

                AppConfigurationHelper.SetEncryptionKey(HttpUtility.UrlEncode("{\"oldPassPhrase\":\"first secret\",\"passPhrase\":\"second secret\"}"));
            }
            Assert.True(encryption.ValidatePassPhrase("second secret", site));
            Assert.Equal("jane", CredentialsManager.GetCredentials(site, Fields)["UserName"]);

            encryption.SetKey(site, "third secret");
            Assert.Empty(CredentialsManager.GetCredentials(site, Fields));
        }
    }
}
