/*
 * Exercises the plugin's update and ribbon wiring. A feed file is read through AutoUpdater and its
 * answer is turned into an UpdatePrompt. A 426 refusal passing through VersionGateHandler is
 * routed into an UpdatePromptCoordinator. Download URLs are filtered through UpdateUrl, and the
 * ribbon attributes on IxlaZo.MainApplication are checked against the en-US layout and strings
 * files. AutoUpdater.CheckForUpdateEvent and VersionGateHandler.ClientVersionBlocked are static
 * events, so each test attaches its handler in a try and detaches it in finally, keeping callbacks
 * from leaking into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using AutoUpdaterDotNET;
using Autodesk.Navisworks.Api.Plugins;
using IxlaZo.Shared;
using LorleVan.Shared;
using Xunit;

namespace LorleVan.Tests
{
    public class MainApplicationTests
    {
        /// <summary>Reads a feed through the AutoUpdater stand-in and turns its answer into a prompt, as MainApplication does.</summary>
        private static async Task<UpdatePrompt> PromptFromFeed(Version version, bool mandatory)
        {
            // A fresh GUID file name keeps repeated or parallel calls from sharing one feed file,
            // and finally deletes it again.
            var feed = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The bool is interpolated with bool.ToString, so the mandatory element holds "True"
            // or "False".
            File.WriteAllText(feed, $"<item><version>{version}</version><url>https://example.com/IxlaZo-{version}.msi</url><mandatory>{mandatory}</mandatory></item>");
            // The TaskCompletionSource turns the event callback into something awaitable, and
            // TrySetResult ignores any second raise instead of throwing.
            var answer = new TaskCompletionSource<UpdateInfoEventArgs>();
            CheckForUpdateEventHandler handler = args => answer.TrySetResult(args);
            // The handler is attached before Start, so an answer raised during Start itself is
            // still caught.
            AutoUpdater.CheckForUpdateEvent += handler;
            try
            {
                // The temp path becomes a file URI, and the plugin assembly is passed so
                // AutoUpdater compares the feed version with that assembly's version.
                AutoUpdater.Start(new Uri(feed).AbsoluteUri, typeof(UpdatePrompt).Assembly);
                var result = await answer.Task;
                Assert.Null(result.Error);
                // Comparing Mandatory with true maps a missing (null) flag to not mandatory.
                return UpdatePrompt.FromFeed(result.IsUpdateAvailable, result.Mandatory == true, result.CurrentVersion, result.DownloadURL);
            }
            finally { AutoUpdater.CheckForUpdateEvent -= handler; File.Delete(feed); }
        }

        [Fact]
        public async Task FeedWithNewerVersionGivesPromptOfItsSeverityAndSameVersionNone()
        {
            var current = typeof(UpdatePrompt).Assembly.GetName().Version;
            var newer = new Version(current.Major, current.Minor + 1, 0, 0);
            var required = await PromptFromFeed(newer, true);
            Assert.Equal(UpdatePromptSeverity.Required, required.Severity);
            Assert.Equal(newer.ToString(), required.Version);
            Assert.Equal(UpdatePromptSeverity.Optional, (await PromptFromFeed(newer, false)).Severity);
            // A feed naming the installed version yields no prompt at all, even when marked
            // mandatory.
            Assert.Null(await PromptFromFeed(current, true));
        }

        /// <summary>
        /// Never touches the network: every request gets status 426 with a JSON body naming
        /// client_version_blocked, minimum version 9.0, a download URL and a message.
        /// </summary>
        private sealed class RefusingHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
                => Task.FromResult(new HttpResponseMessage((HttpStatusCode)426)
                {
                    Content = new StringContent("{\"error\":\"client_version_blocked\",\"minVersion\":\"9.0\",\"downloadUrl\":\"https://example.com/IxlaZo-9.0.msi\",\"message\":\"Install 9.0\"}", Encoding.UTF8, "application/json")
                });
        }

        [Fact]
        public async Task VersionBlockGivesRequiredPromptAndASecondPromptWhileOneIsShownIsDropped()
        {
            var shown = new List<UpdatePrompt>();
            // Declared before assignment so the lambda below can capture it and call TryPresent on
            // it.
            UpdatePromptCoordinator coordinator = null;
            var optional = UpdatePrompt.FromFeed(true, false, "2.0", "https://example.com/2.0.msi");
            // The first delegate runs the show action inline, so presenting happens synchronously
            // inside TryPresent. While the optional prompt is being shown, a mandatory 3.0 prompt
            // must be refused.
            coordinator = new UpdatePromptCoordinator(show => show(), prompt =>
            {
                shown.Add(prompt);
                if (prompt == optional) Assert.False(coordinator.TryPresent(UpdatePrompt.FromFeed(true, true, "3.0", "https://example.com/3.0.msi")));
            });
            // As MainApplication.OnClientVersionBlocked turns the server's refusal into a prompt.
            Action<VersionBlockInfo> blocked = info => coordinator.TryPresent(new UpdatePrompt(UpdatePromptSeverity.Required, info?.MinVersion, info?.DownloadUrl, info?.Message));
            VersionGateHandler.ClientVersionBlocked += blocked;
            try
            {
                Assert.True(coordinator.TryPresent(optional));
                // VersionGateHandler wraps RefusingHandler, so the 426 reply raises
                // ClientVersionBlocked. By then the optional prompt's show has returned, so the
                // 9.0 prompt is accepted.
                await new HttpClient(new VersionGateHandler(new RefusingHandler())).GetAsync("http://127.0.0.1/projects");
            }
            finally { VersionGateHandler.ClientVersionBlocked -= blocked; }
            // 3.0 is absent because it was refused while 2.0 was still showing.
            Assert.Equal(new[] { "2.0", "9.0" }, shown.Select(p => p.Version));
            Assert.Equal(UpdatePromptSeverity.Required, shown[1].Severity);
            // The server's message field is carried unchanged into the prompt.
            Assert.Equal("Install 9.0", shown[1].Message);
        }

        [Fact]
        public void OnlyAbsoluteHttpAndHttpsDownloadUrlsPass()
        {
            Assert.True(UpdateUrl.TryGetHttpUri("https://example.com/IxlaZo.msi", out var uri));
            Assert.Equal("https://example.com/IxlaZo.msi", uri.AbsoluteUri);
            // Plain http also passes, including a loopback host with an explicit port.
            Assert.True(UpdateUrl.TryGetHttpUri("http://127.0.0.1:5080/updates/IxlaZo-2.0.msi", out _));
            // Null, empty, bare file names, rooted paths, and the file, ftp and javascript schemes
            // are all refused, and each refusal must also leave uri null.
            foreach (var bad in new[] { null, "", "IxlaZo.msi", "/tmp/IxlaZo.msi", "file:///C:/setup.exe", "ftp://example.com/a.msi", "javascript:alert(1)" })
            {
                Assert.False(UpdateUrl.TryGetHttpUri(bad, out uri), bad);
                Assert.Null(uri);
            }
        }

        [Fact]
        public void EveryRibbonCommandIsInTheRibbonLayoutAndNamedInTheStringsFile()
        {
            var plugin = typeof(IxlaZo.MainApplication);
            // The resource files are resolved from the en-US folder beside the test binaries.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "en-US");
            // Collects every element's Id attribute. Elements without one add null entries, which
            // do not affect the Contains checks.
            var layoutIds = XDocument.Load(Path.Combine(folder, plugin.GetCustomAttribute<RibbonLayoutAttribute>().File))
                .Descendants().Select(e => (string)e.Attribute("Id")).ToList();
            Assert.Contains(plugin.GetCustomAttribute<RibbonTabAttribute>().Id, layoutIds);
            // Lines are split at the first '=' only, so values may contain '='. Lines without '='
            // are dropped, and a duplicate key would make ToDictionary throw.
            var strings = File.ReadAllLines(Path.Combine(folder, plugin.GetCustomAttribute<StringsAttribute>().File))
                .Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            var commands = plugin.GetCustomAttributes<CommandAttribute>().ToList();
            // Pins the command count, so adding or removing a command means updating this number.
            Assert.Equal(24, commands.Count);
            foreach (var command in commands)
            {
                Assert.Contains(command.Id, layoutIds);
                // A command the attribute leaves unnamed takes its name and tooltip from the strings file.
                if (command.DisplayName == null)
                {
                    Assert.True(strings.ContainsKey(command.Id + ".DisplayName") && strings.ContainsKey(command.Id + ".ToolTip"), command.Id);
                }
                // Every command needs a LargeIcon key, otherwise the indexer throws. Backslashes
                // are turned into '/' so the relative icon path resolves with either separator.
                Assert.True(File.Exists(Path.Combine(folder, strings[command.Id + ".LargeIcon"].Replace('\\', '/'))), command.Id);
            }
        }
    }
}
