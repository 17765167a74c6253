/*
 * Tests the entitlement gate against an HttpListener bound to the API base URL. The subscription
 * check allows or denies each feature, and once the listener stops the gate reports offline and
 * refuses. A WebApiServer then issues sign-ins to show that the stored token follows the last
 * sign-in. The listener loop runs on a discarded background task and stops once IsListening is
 * false.
 */
using System;
using System.Threading.Tasks;
using LorleVan.Shared.Entitlement;
using Xunit;

namespace LorleVan.Tests
{
    public class ServicesEntitlementTests
    {
        [Fact]
        public async Task EntitlementGateAllowsOnlyWhatTheServerConfirms()
        {
            var baseUrl = IxlaZo.Shared.ApiEndpoints.BaseUrl;
            // A GUID file name keeps this store from sharing state with any other store.
            var store = new EntitlementStore(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".dat"));
            using (var server = new System.Net.HttpListener())
            {
                server.Prefixes.Add(baseUrl);
                server.Start();
                _ = Task.Run(async () =>
                {
                    while (server.IsListening)
                    {
                        var ctx = await server.GetContextAsync();
                        var body = new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd();
                        // Only the subscription check answers; the session refresh is "busy".
                        bool check = ctx.Request.Url.AbsolutePath.EndsWith("subscription/check");
                        var reply = !check ? "" : body.Contains("AIClashTitleUpdate")
                            ? "{\"hasValidSubscription\":true}" : "{\"hasValidSubscription\":false,\"message\":\"Upgrade to Workflow.\"}";
                        ctx.Response.StatusCode = check ? 200 : 503;
                        var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
                var gate = EntitlementGateFactory.Create(new IxlaZo.Shared.ApiClient(), store);
                var confirmed = await gate.EvaluateAsync("AIClashTitleUpdate");
                Assert.True(confirmed.Allowed && !confirmed.IsOffline);
                var denied = await gate.EvaluateAsync("ListAndUpdate");
                Assert.False(denied.Allowed);
                // The server's message is passed through as the user-facing text.
                Assert.Equal("Upgrade to Workflow.", EntitlementMessages.ForDecision(denied));
                server.Stop();
            }
            // Although the same feature was confirmed moments before with the same store, the
            // stopped listener makes the gate report offline and refuse.
            var offline = await EntitlementGateFactory.Create(new IxlaZo.Shared.ApiClient(), store).EvaluateAsync("AIClashTitleUpdate");
            Assert.False(offline.Allowed);
            Assert.True(offline.IsOffline);

            // The stored token is always the last sign-in's: a sign-in after the subscription lapsed
            // clears it, and so does signing out, so an unreachable server then refuses.
            var issuer = new LorleVan.WebApiStandIn.WebApiServer(new Uri(baseUrl).Port, "pat@example.com", "secret");
            issuer.Start();
            async Task SignIn(bool paid)
            {
                // The paid flag is set before each sign-in so the issued token reflects it.
                issuer.SetFeaturePaid("AIClashTitleUpdate", paid);
                Assert.True((await IxlaZo.Shared.Global.LoginInteractivelyAsync("pat@example.com", "secret", "")).Success);
            }
            await SignIn(true);
            await SignIn(false);
            // A sign-in while unpaid leaves no token in the default store.
            Assert.Null(new EntitlementStore().LoadToken());
            await SignIn(true);
            issuer.Stop();
            // With the server stopped, the token from the last paid sign-in still allows the
            // feature.
            Assert.True((await EntitlementGateFactory.Create(IxlaZo.Shared.Global.ApiClient).EvaluateAsync("AIClashTitleUpdate")).Allowed);
            IxlaZo.Shared.Global.ClearSession();
            // After ClearSession the same unreachable server leads to a refusal.
            Assert.False((await EntitlementGateFactory.Create(IxlaZo.Shared.Global.ApiClient).EvaluateAsync("AIClashTitleUpdate")).Allowed);
        }
    }
}
