/*
 * Signs in through IdentityManager against the StandIn server and checks the credential it
 * returns, then checks when a credential's auto-refresh timer is set to fire. Generate turns the
 * callback API into a task bounded by LocalServer.Within, so each step of the first test awaits
 * one token request in turn, and the request log read at the end depends on that order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ESRI.ArcGIS.Client;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>Signing in to the map services stand-in, which tells its token service from rest/info and gives tokens for the right password.</summary>
    public class IdentityTests
    {
        /// <summary>
        /// Item1 is the credential and Item2 the error passed to the callback; Within fails the
        /// test if no callback comes within ten seconds.
        /// </summary>
        static Task<Tuple<IdentityManager.Credential, Exception>> Generate(string password, IdentityManager.GenerateTokenOptions options = null)
        {
            var done = new TaskCompletionSource<Tuple<IdentityManager.Credential, Exception>>();
            IdentityManager.Current.GenerateCredentialAsync(StandIn.Services + "Secure/MapServer", "ann", password,
                (credential, error) => done.SetResult(Tuple.Create(credential, error)), options);
            return LocalServer.Within(done.Task);
        }

        [Fact]
        public async Task IdentityManagerGetsATokenAndRefusesAWrongPassword()
        {
            var result = await Generate("secret");
            Assert.Null(result.Item2);
            Assert.Matches("^[0-9a-f]{32}$", result.Item1.Token);
            Assert.InRange(result.Item1.ExpirationDate.Value, DateTime.Now, DateTime.Now.AddDays(15));
            // Other/MapServer was never signed in to, yet it resolves to the same token service,
            // so the lookup goes by server rather than by service.
            Assert.Equal(StandIn.Server.Url + "arcgis/tokens/", IdentityManager.Current.FindServerInfo(StandIn.Services + "Other/MapServer").TokenServiceUrl);

            // A refused request without a client is tried once more as the requesting address.
            result = await Generate("wrong");
            Assert.Null(result.Item1);
            Assert.Equal("Unable to generate token.Invalid username or password.", result.Item2.Message);

            result = await Generate("secret", new IdentityManager.GenerateTokenOptions { Referer = "http://app" });
            Assert.NotNull(result.Item1.Token);
            Assert.Equal(new[] { null, null, "requestip", "ref.http://app" },
                StandIn.Requests("/arcgis/tokens/", "username", "ann").Select(r => r.Parameters["client"] ?? r.Parameters["clientid"]));
        }

        [Fact]
        public void AutoRefreshFiresTwoMinutesBeforeTheTokenExpires()
        {
            var credential = new IdentityManager.Credential { ExpirationDate = DateTime.UtcNow.AddMinutes(60) };
            credential.AutoRefresh = true;
            // 60 minutes less the two-minute lead is 58; the lower bound leaves room for time
            // passing between UtcNow above and setting AutoRefresh.
            TimeSpan interval = Reflect.Field<DispatcherTimer>(credential, "_timer").Interval;
            credential.AutoRefresh = false;
            Assert.InRange(interval.TotalMinutes, 57.9, 58.0);
        }
    }
}
