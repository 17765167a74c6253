/*
 * Tests how the shared client reads server answers: sign-in refusals, responses that pass through
 * the version gate, concurrent token refresh, subscription checks, and publish and update replies.
 * Most checks pass a fixed status code and body straight into a static parser or classifier. The
 * gate test runs a real HttpClient whose innermost handler is StubHandler, so no request leaves
 * the process. SendThroughGate attaches to the static ClientVersionBlocked event for a single
 * request and detaches in finally, so handlers do not pile up across calls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Entitlement;
using Xunit;

namespace LorleVan.Tests
{
    public class IxlaZoSharedTests
    {
        [Fact]
        public void RefusedSignInIsReadIntoMfaChallengeOrReason()
        {
            // A 401 carrying the mfa_required code and a challenge token becomes an MFA challenge,
            // not a success.
            var mfa = LoginResultParser.Parse(401, "{\"error\":\"mfa_required\",\"challengeToken\":\"c1\"}");
            Assert.True(mfa.RequiresMfa);
            Assert.False(mfa.Success);
            Assert.Equal("c1", mfa.ChallengeToken);
            // When the refusal body carries a message, that text is what the caller gets.
            Assert.Equal("Account locked", LoginResultParser.Parse(403, "{\"error\":\"locked\",\"message\":\"Account locked\"}").Message);
            // A body that is not JSON still yields a message, and that message includes the status
            // code.
            var plain = LoginResultParser.Parse(503, "<html>busy</html>");
            Assert.False(plain.RequiresMfa);
            Assert.Contains("503", plain.Message);
            Assert.Equal("mfa_locked", LoginResultParser.ReadErrorCode("{\"error\":\"mfa_locked\"}"));
            // ReadErrorCode returns null rather than throwing when the body cannot be parsed.
            Assert.Null(LoginResultParser.ReadErrorCode("not json"));
        }

        /// <summary>
        /// Answers every request with the same status and body, labelled as UTF-8 JSON, and so ends
        /// the handler chain.
        /// </summary>
        private sealed class StubHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            private readonly string _body;
            public StubHandler(HttpStatusCode status, string body) { _status = status; _body = body; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
                => Task.FromResult(new HttpResponseMessage(_status) { Content = new StringContent(_body, Encoding.UTF8, "application/json") });
        }

        /// <summary>
        /// Sends one GET through a VersionGateHandler and returns what the blocked event reported
        /// (null if it was not raised) together with the response the caller received.
        /// </summary>
        private static async Task<(VersionBlockInfo Info, HttpResponseMessage Response)> SendThroughGate(int status, string body)
        {
            VersionBlockInfo seen = null;
            Action<VersionBlockInfo> handler = info => seen = info;
            VersionGateHandler.ClientVersionBlocked += handler;
            try
            {
                // The gate wraps the stub, so each response passes through the gate before
                // GetAsync returns it.
                var client = new HttpClient(new VersionGateHandler(new StubHandler((HttpStatusCode)status, body)));
                var response = await client.GetAsync("http://127.0.0.1/x");
                return (seen, response);
            }
            finally { VersionGateHandler.ClientVersionBlocked -= handler; }
        }

        [Fact]
        public async Task VersionRefusalRaisesBlockedAndOtherAnswersPass()
        {
            // A 426 whose body has the client_version_blocked code raises the event, with the
            // minimum version and download link read from that body.
            var blocked = await SendThroughGate(426, "{\"error\":\"client_version_blocked\",\"minVersion\":\"2.0\",\"downloadUrl\":\"http://127.0.0.1/dl\",\"message\":\"Update\"}");
            Assert.Equal("2.0", blocked.Info.MinVersion);
            Assert.Equal("http://127.0.0.1/dl", blocked.Info.DownloadUrl);
            // The blocked response still reaches the caller with its status, and its body can
            // still be read after the gate has looked at it.
            Assert.Equal(426, (int)blocked.Response.StatusCode);
            Assert.Contains("client_version_blocked", await blocked.Response.Content.ReadAsStringAsync());
            // A server that is too old also answers 426, without the code; that is not a block.
            Assert.Null((await SendThroughGate(426, "{\"detail\":\"upgrade the server\"}")).Info);
            // The code alone is not enough: with status 200 the event is not raised.
            Assert.Null((await SendThroughGate(200, "{\"error\":\"client_version_blocked\"}")).Info);
        }

        [Fact]
        public async Task TokenRefreshRunsOnceForConcurrentCallers()
        {
            var coordinator = new RefreshTokenCoordinator();
            string access = "a1", refresh = "r1";
            int runs = 0;
            var gate = new TaskCompletionSource<bool>();
            // Each run is counted and then waits on gate, so both callers below start while the
            // first refresh is still pending; on completion it swaps in a2 and r2.
            Func<Task<bool>> refreshCall = async () => { Interlocked.Increment(ref runs); await gate.Task; access = "a2"; refresh = "r2"; return true; };
            // Both callers pass the tokens they last saw, r1 and a1, with getters that read the
            // current ones.
            var first = coordinator.RunAsync("r1", "a1", () => refresh, () => access, refreshCall);
            var second = coordinator.RunAsync("r1", "a1", () => refresh, () => access, refreshCall);
            // Releasing the gate lets the pending refresh finish, and both awaits then complete
            // with true.
            gate.SetResult(true);
            Assert.True(await first);
            Assert.True(await second);
            // A caller that saw the old tokens learns they were replaced without spending the new refresh token.
            Assert.True(await coordinator.RunAsync("r1", "a1", () => refresh, () => access, refreshCall));
            Assert.Equal(1, runs);
            // With no tokens at all the coordinator answers false, and the refresh delegate is not
            // called.
            Assert.False(await coordinator.RunAsync(null, null, () => null, () => null, refreshCall));
            Assert.Equal(1, runs);
        }

        [Fact]
        public void SubscriptionAnswersAreClassified()
        {
            var confirmed = OnlineCheckClassifier.Classify(200, "{\"hasValidSubscription\":true,\"entitlementToken\":\"t\"}");
            Assert.Equal(EntitlementOutcome.Confirmed, confirmed.Outcome);
            Assert.Equal("t", confirmed.EntitlementToken);
            // A 200 is not always a confirmation: hasValidSubscription false is a denial.
            Assert.Equal(EntitlementOutcome.Denied, OnlineCheckClassifier.Classify(200, "{\"hasValidSubscription\":false,\"message\":\"no\"}").Outcome);
            Assert.Equal(EntitlementOutcome.Denied, OnlineCheckClassifier.Classify(403, "").Outcome);
            // 403 is read as a denial, whereas 503 means the server could not be reached.
            Assert.Equal(EntitlementOutcome.Unreachable, OnlineCheckClassifier.Classify(503, "").Outcome);
            // A 200 whose body is not JSON is InvalidResponse rather than a denial.
            Assert.Equal(EntitlementOutcome.InvalidResponse, OnlineCheckClassifier.Classify(200, "<html/>").Outcome);
        }

        [Fact]
        public void PublishRefusalsAndUpdateAnswersAreClassified()
        {
            var key = Guid.NewGuid();
            // A JSON detail field becomes the failure text; a plain-text body is used trimmed.
            Assert.Equal("Name taken", ClashPublishFailureParser.Parse(409, "{\"detail\":\"Name taken\"}", key).FailureDetail);
            Assert.Equal("quota exceeded", ClashPublishFailureParser.Parse(400, " quota exceeded ", key).FailureDetail);
            // An empty body falls back to a text that names the status, and the result is a
            // definite refusal, neither accepted nor ambiguous.
            var fallback = ClashPublishFailureParser.Parse(413, "", key);
            Assert.Contains("413", fallback.FailureDetail);
            Assert.False(fallback.Ambiguous || fallback.Accepted);

            // A 202 that comes with a job id and a status link counts as a queued acceptance.
            var queued = PreparedUpdateResponsePolicy.Classify(202, key, "s", "j", "http://127.0.0.1/status").Submission;
            Assert.True(queued.Accepted && !queued.Ambiguous);
            // A 202 with neither is ambiguous, since the job cannot be followed.
            Assert.True(PreparedUpdateResponsePolicy.Classify(202, key, "s", null, null).Submission.Ambiguous);
            Assert.True(PreparedUpdateResponsePolicy.Classify(200, key, "s", null, null).Submission.Accepted);
            // Status 0, meaning no HTTP answer arrived, is ambiguous, whereas 400 is a plain
            // refusal.
            Assert.True(PreparedUpdateResponsePolicy.Classify(0, key, "s", null, null).Submission.Ambiguous);
            var refused = PreparedUpdateResponsePolicy.Classify(400, key, "s", null, null).Submission;
            Assert.False(refused.Accepted || refused.Ambiguous);
        }
    }
}
