/*
 * Runs the program's web-API jobs (sign-in, token refresh, clash-set publishing, workflow fields,
 * export, bug reports, remote titles, the version gate and feature entitlement) against an
 * in-process server that one collection fixture starts on the port of the client's configured base
 * address. Each test signs in through Global, works through the returned ApiClient, and checks
 * both what the client returns and what the server recorded, such as its title modifications and
 * bug reports. Tests that change the shared server's settings put them back in finally blocks.
 * Global's session is process-wide, so the collection runs without parallelism.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.LocalAi.Storage;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Helper;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using LorleVan.WebApiStandIn;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>The web API stand-in, started in-process at the address the client is set to (ApiEndpoints.BaseUrl).</summary>
    public sealed class WebApiFixture : IDisposable
    {
        /// <summary>
        /// The server is built with these credentials and SignInAsync uses them, so the
        /// wrong-password test only needs a different password.
        /// </summary>
        public const string Email = "coordinator@example.com", Password = "secret";
        /// <summary>
        /// The port comes from ApiEndpoints.BaseUrl, so the server listens exactly where ApiClient
        /// sends its calls.
        /// </summary>
        public WebApiServer Server { get; } = new WebApiServer(new Uri(ApiEndpoints.BaseUrl).Port, Email, Password, "Pat Coordinator");
        /// <summary>
        /// xUnit builds this once for the whole "WebApi" collection, so every test class in it
        /// shares one running server until Dispose stops it.
        /// </summary>
        public WebApiFixture() => Server.Start();
        public void Dispose() => Server.Stop();

        /// <summary>Signs the test account in through Global, as the program's login does.</summary>
        public static async Task<ApiClient> SignInAsync()
        {
            // Clearing first makes every test start from a fresh login instead of a session left
            // by an earlier test.
            Global.ClearSession();
            var result = await Global.LoginInteractivelyAsync(Email, Password, "");
            // Passing the result's message means a failed login shows the client's reason in the
            // test output.
            Assert.True(result.Success, result.Message);
            // Returns the client the login set up on Global rather than a new one, so the tests
            // exercise the same session the program uses.
            return Global.ApiClient;
        }
    }

    // Global's session is process-wide, so these run alone.
    [CollectionDefinition("WebApi", DisableParallelization = true)]
    public class WebApiCollection : ICollectionFixture<WebApiFixture> { }

    /// <summary>The jobs that rest on the web API, through Global and ApiClient as the program joins them.</summary>
    [Collection("WebApi")]
    public class WebApiJobTests
    {
        /// <summary>
        /// Tests use this shared server both to change its behaviour and to read what it recorded.
        /// </summary>
        private readonly WebApiServer _server;

        public WebApiJobTests(WebApiFixture fixture) => _server = fixture.Server;

        /// <summary>
        /// Builds one NavClash per guid, titled "Clash " plus the guid; for example "e-1" and "e-2"
        /// give "Clash e-1" and "Clash e-2", the titles the export test looks for in the CSV.
        /// </summary>
        private static CreateClashSetDto ClashSet(string name, params string[] guids) => new CreateClashSetDto
        {
            Name = name,
            Clashes = guids.Select(g => new NavClash { ClashGuid = g, ClashTitle = "Clash " + g, ClashTest = "MEP vs STR", ClashDistance = -0.05 }).ToList()
        };

        /// <summary>
        /// Each call uses a new request key, so two publishes are never merged; it fails the test
        /// unless the start is accepted.
        /// </summary>
        private static async Task<string> PublishAsync(ApiClient client, string name, params string[] guids)
        {
            var outcome = await client.StartCreateClashSetReliableAsync(ClashSet(name, guids), Guid.NewGuid(), CancellationToken.None);
            Assert.True(outcome.Accepted, outcome.FailureDetail);
            return outcome.ClashSetId;
        }

        [Fact]
        public async Task TitleModificationIsAppendedLookedUpAndSyncedToTheServer()
        {
            await WebApiFixture.SignInAsync();
            var guid = Guid.NewGuid().ToString();
            // The two entries form a chain: the second one's original title is the first one's new
            // title.
            await ModificationSyncBootstrap.AppendAuditAsync(new TitleAuditEntry { OriginalGuid = guid, OriginalClashTitle = "Clash1", Title = "Pipe vs Beam" });
            // A short pause keeps the two appends apart in time; the lookup below expects the
            // first original title, "Clash1", not the intermediate "Pipe vs Beam".
            await Task.Delay(20);
            await ModificationSyncBootstrap.AppendAuditAsync(new TitleAuditEntry { OriginalGuid = guid, OriginalClashTitle = "Pipe vs Beam", Title = "Pipe vs Beam at L2" });
            Assert.Equal("Clash1", await ModificationSyncBootstrap.LookupOriginalTitleAsync(guid));

            // After the sync, the server must hold both entries for this guid, and the local
            // repository must hold none of them as pending (read up to 100).
            await ModificationSyncBootstrap.SyncPendingAsync();
            Assert.Equal(2, _server.TitleModifications.Count(m => (string)m["OriginalGuid"] == guid));
            Assert.DoesNotContain(await new ModificationRepository().GetPendingUploadAsync(100), r => r.OriginalGuid == guid);
        }

        [Fact]
        public async Task SignInRefusesAWrongPasswordThenSignsInAndOut()
        {
            // Cleared so the refused login is checked with no session present; IsLoggedIn must
            // stay false afterwards.
            Global.ClearSession();
            var refused = await Global.LoginInteractivelyAsync(WebApiFixture.Email, "wrong", "");
            Assert.False(refused.Success);
            Assert.Equal("The e-mail address or password is incorrect.", refused.Message);
            Assert.False(Global.IsLoggedIn);

            var client = await WebApiFixture.SignInAsync();
            Assert.True(Global.IsLoggedIn);
            Assert.Equal(_server.UserId, Global.UserId);
            Assert.Equal("Pat Coordinator", Global.UserFullName);
            // Login sets the client's organization identity from the server, and logout clears it
            // to null again.
            Assert.Equal(_server.OrganizationId, client.CurrentMappingOrganizationIdentity);

            await client.LogoutAsync();
            Assert.False(Global.IsLoggedIn);
            Assert.Null(client.CurrentMappingOrganizationIdentity);
        }

        [Fact]
        public async Task AnExpiredSessionIsRefreshedAndTheCallGoesThrough()
        {
            // With a one-second lifetime, the 1500 ms wait below ensures the token has expired
            // before CreateProjectAsync; the finally block restores one hour for the other tests.
            _server.AccessTokenLifetime = TimeSpan.FromSeconds(1);
            try
            {
                var client = await WebApiFixture.SignInAsync();
                await Task.Delay(1500);
                var created = await client.CreateProjectAsync("Tower B " + Guid.NewGuid());
                Assert.True(created.Success, created.Error);
                Assert.Contains(await client.GetProjectsAsync(), p => p.Id == created.Project.Id);
            }
            finally { _server.AccessTokenLifetime = TimeSpan.FromHours(1); }
        }

        [Fact]
        public async Task ARefusedTokenIsRefreshedOnceAndTheCallRepeated()
        {
            var client = await WebApiFixture.SignInAsync();
            var created = await client.CreateProjectAsync("Tower A " + Guid.NewGuid());
            // Tokens are revoked only on the server, so the client still sends a token it thinks
            // is valid.
            _server.RevokeAccessTokens();
            // The token still looks valid to the client; the server's 401 makes it refresh and repeat the call.
            Assert.Contains(await client.GetProjectsAsync(), p => p.Id == created.Project.Id);
            Assert.True(Global.IsLoggedIn);
        }

        [Fact]
        public async Task PublishedClashSetIsListedAndARepeatedRequestKeyIsNotPublishedTwice()
        {
            var client = await WebApiFixture.SignInAsync();
            var key = Guid.NewGuid();
            // The same key is sent twice; the second start must return the same ClashSetId, and
            // the listing must hold exactly one set of this name with two clashes.
            var outcome = await client.StartCreateClashSetReliableAsync(ClashSet("Level 1 MEP", "p-1", "p-2"), key, CancellationToken.None);
            Assert.True(outcome.Accepted, outcome.FailureDetail);
            // Polls the status address taken from the start outcome; the server reports the
            // creation as "Completed".
            var (status, polled) = await client.GetClashSetCreationStatusAsync(outcome.StatusQueryGetUri);
            Assert.True(polled);
            Assert.Equal("Completed", status.RuntimeStatus);

            var again = await client.StartCreateClashSetReliableAsync(ClashSet("Level 1 MEP", "p-1", "p-2"), key, CancellationToken.None);
            Assert.Equal(outcome.ClashSetId, again.ClashSetId);
            var (sets, listed) = await client.GetAllClashSetsAsync();
            Assert.True(listed);
            var set = Assert.Single(sets, s => s.Name == "Level 1 MEP");
            Assert.Equal(2, set.ClashCount);

            // A start whose result is unknown is not sent again when its lookup fails.
            int sent = 0;
            // The start delegate counts its sends and answers Ambiguous, and the lookup delegate
            // fails with an HTTP error; the coordinator must keep the outcome ambiguous after
            // exactly one send.
            var unknown = await new ClashPublishReliableStartCoordinator(TimeSpan.Zero).StartAsync(key, new ClashPublishCapabilities { SupportsIdempotentCreation = true },
                (k, t) => { sent++; return Task.FromResult(new ClashPublishStartOutcome { Ambiguous = true, RequestKey = k }); },
                (k, t) => Task.FromException<ClashPublishStartOutcome>(new HttpRequestException("HTTP 503")), CancellationToken.None);
            Assert.True(unknown.Ambiguous);
            Assert.Equal(1, sent);
            // A lookup the server refuses (here after sign-out) is not read as "nothing stored".
            await client.LogoutAsync();
            // After sign-out, the lookup must throw rather than return an empty result that would
            // look like "no request stored".
            await Assert.ThrowsAsync<HttpRequestException>(() => client.LookupClashSetCreationRequestAsync(key, CancellationToken.None));
        }

        [Fact]
        public async Task WorkflowFieldsOfAClashAreSetAndReadBack()
        {
            var client = await WebApiFixture.SignInAsync();
            var setId = await PublishAsync(client, "Workflow set", "w-1");
            // includeUnanalyzed is true so the newly published, not yet analyzed clash is listed.
            var (analysis, read) = await client.GetAnalyzedClashesForClashSetAsync(setId, includeUnanalyzed: true);
            Assert.True(read);
            var clash = Assert.Single(analysis.AnalyzedClashes);
            // The status id is found by name among the statuses the server offers for this set.
            var approved = analysis.AvailableStatuses.Single(s => s.Name == "Approved");

            var status = await client.SetRecommendedStatusAsync(setId, clash.ClashId, approved.Id);
            Assert.True(status.Success);
            Assert.Equal("Approved", status.RecommendedStatus.Name);
            var due = await client.SetDueDateAsync(setId, clash.ClashId, new DateTimeOffset(2030, 1, 15, 0, 0, 0, TimeSpan.Zero));
            Assert.True(due.DueDateKnown);
            Assert.Equal(new DateTimeOffset(2030, 1, 15, 0, 0, 0, TimeSpan.Zero), due.DueDate);
            // A priority id the server does not know makes the call fail instead of being stored.
            Assert.False((await client.SetRecommendedPriorityAsync(setId, clash.ClashId, "no-such-priority")).Success);

            // Reading the set again confirms that the status change was kept on the server, not
            // just echoed back.
            var (after, _) = await client.GetAnalyzedClashesForClashSetAsync(setId, includeUnanalyzed: true);
            Assert.Equal("Approved", after.AnalyzedClashes[0].RecommendedStatus.Name);
        }

        [Fact]
        public async Task ExportReturnsACsvOfTheChosenClashes()
        {
            var client = await WebApiFixture.SignInAsync();
            var setId = await PublishAsync(client, "Export set", "e-1", "e-2");
            // ClashNumbers {2} selects only the second clash, so the CSV must contain "Clash e-2"
            // and not "Clash e-1"; the expected file name is the set name with its space turned
            // into an underscore.
            var export = await client.ExportClashesAsync(setId, new ClashExportRequestDto { Format = "csv", ClashNumbers = { 2 } });
            Assert.True(export.Success, export.Error);
            Assert.Equal("Export_set.csv", export.FileName);
            var csv = Encoding.UTF8.GetString(export.Bytes);
            Assert.Contains("Clash e-2", csv);
            Assert.DoesNotContain("Clash e-1", csv);

            // Any format other than csv is refused, with an error that mentions CSV.
            var refused = await client.ExportClashesAsync(setId, new ClashExportRequestDto { Format = "xlsx" });
            Assert.False(refused.Success);
            Assert.Contains("CSV", refused.Error);
        }

        [Fact]
        public async Task BugReportIsUploadedWithItsFilesAndTheSignedInAccount()
        {
            var client = await WebApiFixture.SignInAsync();
            // The form BugReportWindow builds, posted the way it posts it for a signed-in user.
            using (var form = new MultipartFormDataContent())
            {
                // The field names reportFile, userDescription and appVersion are the ones the
                // server reads from the form.
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("2030-01-15 ERROR publish failed")), "reportFile", "AppLog.Log");
                form.Add(new StringContent("Publishing stops at 40 %"), "userDescription");
                form.Add(new StringContent("1.0.0.0"), "appVersion");
                var response = await client.PostAsync("diagnostics/bug-reports/upload", form);
                Assert.True(response.IsSuccessStatusCode);
            }
            // The server attaches the signed-in account's e-mail to the report, taken from the
            // session rather than from the form.
            var report = _server.BugReports.Last();
            Assert.Equal(WebApiFixture.Email, (string)report["email"]);
            Assert.Equal("Publishing stops at 40 %", (string)report["userDescription"]);
            Assert.Equal("AppLog.Log", (string)report["files"][0]["name"]);
        }

        [Fact]
        public async Task RemoteTitleIsBuiltFromTheClashData()
        {
            await WebApiFixture.SignInAsync();
            // The provider is built on the signed-in client, so the title comes from the server.
            var provider = new RemoteClashTitleProvider(Global.ApiClient);
            var title = await provider.GetTitleAsync(new ClashTitleRequest
            {
                ClashData = new ClashModel
                {
                    GridLocation = "C-4",
                    ClashModelItems = { new ClashModelItem { Category = "Duct", Discipline = "Mechanical" }, new ClashModelItem { Category = "Beam", Discipline = "Structural" } }
                },
                Guid = Guid.NewGuid()
            }, CancellationToken.None);
            // The title lists each item as category (discipline), joins them with "vs", and ends
            // with "at" and the grid location.
            Assert.Equal("Duct (Mechanical) vs Beam (Structural) at C-4", title.Title);
        }

        [Fact]
        public async Task VersionRefusalIsRaisedAndTheCallFails()
        {
            var client = await WebApiFixture.SignInAsync();
            // The handler is attached to a static event and detached in finally so it does not
            // outlive this test.
            VersionBlockInfo seen = null;
            Action<VersionBlockInfo> handler = info => seen = info;
            VersionGateHandler.ClientVersionBlocked += handler;
            _server.MinimumClientVersion = "99.0";
            try
            {
                // While the version is blocked, GetProjectsAsync returns an empty list instead of
                // throwing, and the event carries the server's minimum version.
                Assert.Empty(await client.GetProjectsAsync());
                Assert.Equal("99.0", seen?.MinVersion);
            }
            finally
            {
                _server.MinimumClientVersion = null;
                VersionGateHandler.ClientVersionBlocked -= handler;
            }
        }

        [Fact]
        public async Task UnpaidFeatureIsDeniedUntilTheTestMarksItPaid()
        {
            var client = await WebApiFixture.SignInAsync();
            // Until the feature is marked paid, the check is Denied with no token; afterwards it
            // is Confirmed with a token, while another feature stays Denied. The finally block
            // unmarks the feature for the other tests.
            var refused = await client.CheckFeatureSubscriptionResilient(FeatureName.ListAndUpdate);
            Assert.Equal(EntitlementOutcome.Denied, refused.Outcome);
            Assert.Null(refused.EntitlementToken);

            _server.SetFeaturePaid("ListAndUpdate");
            try
            {
                var allowed = await client.CheckFeatureSubscriptionResilient(FeatureName.ListAndUpdate);
                Assert.Equal(EntitlementOutcome.Confirmed, allowed.Outcome);
                Assert.NotNull(allowed.EntitlementToken);
                Assert.Equal(EntitlementOutcome.Denied, (await client.CheckFeatureSubscriptionResilient(FeatureName.CoordinationSetup)).Outcome);
            }
            finally { _server.SetFeaturePaid("ListAndUpdate", false); }
        }
    }
}
