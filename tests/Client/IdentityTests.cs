using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ESRI.ArcGIS.Client;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>C13: signing in to a server on this machine that tells its token service from rest/info and gives tokens for the right password.</summary>
    public class IdentityTests : IDisposable
    {
        readonly LocalServer server;
        // The client each token request named: client, clientid or none.
        readonly List<string> clients = new List<string>();

        public IdentityTests()
        {
            server = new LocalServer(Answer);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        string Answer(LocalServer.Request r)
        {
            var json = new JavaScriptSerializer();
            var p = r.Parameters;
            if (r.Path == "/arcgis/rest/info")
                return json.Serialize(new { currentVersion = 10.51, authInfo = new { isTokenBasedSecurity = true, tokenServicesUrl = server.Url + "arcgis/tokens/" } });
            if (r.Path != "/arcgis/tokens/" || r.Method != "POST" || p["request"] != "getToken")
                return json.Serialize(new { error = new { code = 404, message = "Not found" } });
            lock (clients)
                clients.Add(p["client"] ?? p["clientid"]);
            if (p["password"] != "secret")
                return json.Serialize(new { error = new { code = 400, message = "Unable to generate token.", details = new[] { "Invalid username or password." } } });
            return json.Serialize(new { token = "token-for-" + p["username"], expires = 1893456000000 });
        }

        Task<Tuple<IdentityManager.Credential, Exception>> Generate(string password, IdentityManager.GenerateTokenOptions options = null)
        {
            var done = new TaskCompletionSource<Tuple<IdentityManager.Credential, Exception>>();
            IdentityManager.Current.GenerateCredentialAsync(server.Url + "arcgis/rest/services/Secure/MapServer", "ann", password,
                (credential, error) => done.SetResult(Tuple.Create(credential, error)), options);
            return LocalServer.Within(done.Task);
        }

        [Fact]
        public async Task IdentityManagerGetsATokenAndRefusesAWrongPassword()
        {
            var result = await Generate("secret");
            Assert.Null(result.Item2);
            Assert.Equal("token-for-ann", result.Item1.Token);
            Assert.Equal(new DateTime(2030, 1, 1), result.Item1.ExpirationDate);
            Assert.Equal(server.Url + "arcgis/tokens/", IdentityManager.Current.FindServerInfo(server.Url + "arcgis/rest/services/Other/MapServer").TokenServiceUrl);

            // A refused request without a client is tried once more as the requesting address.
            result = await Generate("wrong");
            Assert.Null(result.Item1);
            Assert.Equal("Unable to generate token.Invalid username or password.", result.Item2.Message);

            result = await Generate("secret", new IdentityManager.GenerateTokenOptions { Referer = "http://app" });
            Assert.Equal("token-for-ann", result.Item1.Token);
            Assert.Equal(new[] { null, null, "requestip", "ref.http://app" }, clients);
        }
    }
}
