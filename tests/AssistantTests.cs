using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using LorleVan.WebApiStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>The chat's jobs below the window, against the web API stand-in (a clash set "Level 2" of three clashes).</summary>
    [Collection("WebApi")]
    public class AssistantTests : IDisposable
    {
        private readonly WebApiServer _server;
        /// <summary>
        /// Passed as a factory rather than a value, because the client is only signed in inside
        /// each test, after this field is built.
        /// </summary>
        private readonly AssistantTransport _transport = new AssistantTransport(() => Global.ApiClient);
        private static readonly CancellationToken None = CancellationToken.None;
        private ApiClient Api => Global.ApiClient;
        private string _setId;

        public AssistantTests(WebApiFixture fixture)
        {
            _server = fixture.Server;
            // The server is shared by every class in the "WebApi" collection, so the paid flag set
            // here is switched off again in Dispose.
            _server.SetFeaturePaid("AIClashAssistant");
        }

        public void Dispose() => _server.SetFeaturePaid("AIClashAssistant", false);

        /// <summary>
        /// Each call signs in and creates a fresh set of three clashes, "Duct vs beam 1" to "3"
        /// with new guids, so no test sees another's set.
        /// </summary>
        private async Task SignInWithClashSetAsync()
        {
            await WebApiFixture.SignInAsync();
            var set = new JObject
            {
                ["name"] = "Level 2",
                ["clashes"] = new JArray(Enumerable.Range(1, 3).Select(i => new JObject { ["clashGuid"] = Guid.NewGuid().ToString(), ["clashTitle"] = "Duct vs beam " + i }))
            };
            var created = await Api.PostAsync("clash-sets/start-creation", new StringContent(set.ToString(), Encoding.UTF8, "application/json"));
            // The set's id comes back in the "clashSetId" field of the creation response.
            _setId = (string)JObject.Parse(await created.Content.ReadAsStringAsync())["clashSetId"];
        }

        /// <summary>
        /// Actions run inline on the calling thread, so every presenter change has happened by the
        /// time an awaited call returns.
        /// </summary>
        private static ConversationPresenter NewPresenter() => new ConversationPresenter(a => a(), id => "web/" + id, true);

        /// <summary>
        /// Queries page 1 of the helper's set and returns the card list it adds. With pageSize 2
        /// that list holds clashes #1 and #2 of 3.
        /// </summary>
        private async Task<ClashCardListItem> ShowCardsAsync(ConversationPresenter presenter, int pageSize = 10)
        {
            await SignInWithClashSetAsync();
            presenter.OnClashPreview(await _transport.QueryClashCardsAsync(new JObject { ["clashSetId"] = _setId, ["page"] = 1, ["pageSize"] = pageSize }, None));
            return presenter.Items.OfType<ClashCardListItem>().Last();
        }

        [Fact]
        public async Task Turn_is_sent_answered_and_kept_with_the_conversation()
        {
            await SignInWithClashSetAsync();
            var presenter = NewPresenter();
            var coordinator = new AssistantTurnCoordinator(_transport, new ClientToolDispatcher(), presenter);
            TurnCompletedPayload completed = null;
            // Stays null if no turn completes, which the refused turn below relies on.
            presenter.TurnCompleted += p => completed = p;
            var session = Guid.NewGuid().ToString();
            var request = new AssistantTurnRequest { Message = "Show the clashes", PinnedClashSetId = _setId };

            // Unpaid: the server refuses the turn and the conversation shows an error answer.
            _server.SetFeaturePaid("AIClashAssistant", false);
            // Unpaid, exactly one assistant item exists and it is an error, and TurnCompleted is
            // not raised.
            await coordinator.RunTurnAsync(session, request, None);
            Assert.True(presenter.Items.OfType<AssistantChatItem>().Single().IsError);
            Assert.Null(completed);

            _server.SetFeaturePaid("AIClashAssistant");
            // BeginUserTurn marks the presenter busy, and the finished turn clears it.
            presenter.BeginUserTurn(request.Message, null, null);
            Assert.True(presenter.IsBusy);
            await coordinator.RunTurnAsync(session, request, None);
            Assert.False(presenter.IsBusy);
            // The answer opens with the helper's set name and its clash count.
            Assert.StartsWith("Level 2 has 3 clashes", presenter.Items.OfType<AssistantChatItem>().Last().Markdown);
            // Single: the refused turn added no card list.
            Assert.Equal(3, presenter.Items.OfType<ClashCardListItem>().Single().Cards.Count);
            // The title is taken from the turn's message.
            Assert.Equal("Show the clashes", completed.ConversationTitle);

            // Reopened from the server, the conversation shows the question, the answer and its cards again.
            var reopened = NewPresenter();
            reopened.LoadHistory((await Api.GetConversationBySessionAsync(session)).Conversation.Messages);
            // Exactly three items: the refused turn left nothing in the saved conversation.
            Assert.Equal(new[] { typeof(UserChatItem), typeof(AssistantChatItem), typeof(ClashCardListItem) }, reopened.Items.Select(i => i.GetType()));
        }

        [Fact]
        public async Task Client_tool_is_run_and_its_result_returned()
        {
            await SignInWithClashSetAsync();
            var presenter = NewPresenter();
            var tools = new ClientToolDispatcher();
            JObject asked = null;
            // Captures the arguments the server sends. The returned text becomes the answer word
            // for word.
            tools.Register("export_clashes", args => { asked = args; return Task.FromResult("Saved 2 clashes to C:\\exports\\level2.csv."); });
            var coordinator = new AssistantTurnCoordinator(_transport, tools, presenter);

            await coordinator.RunTurnAsync(Guid.NewGuid().ToString(), new AssistantTurnRequest { Message = "Export #1 and #3 as CSV", PinnedClashSetId = _setId }, None);
            // The server turned "#1 and #3 as CSV" into format "csv" and clash numbers [1, 3].
            Assert.Equal("csv", (string)asked["format"]);
            Assert.Equal(new[] { 1, 3 }, asked["clashNumbers"].Values<int>());
            Assert.Equal("Saved 2 clashes to C:\\exports\\level2.csv.", presenter.Items.OfType<AssistantChatItem>().Last().Markdown);

            // A tool this client does not have still gets an answer back to the server.
            await coordinator.RunTurnAsync(Guid.NewGuid().ToString(), new AssistantTurnRequest { Message = "Refresh the cards" }, None);
            // The dispatcher's reply for an unregistered name goes back to the server and comes
            // back inside the answer. This turn pins no set.
            Assert.Contains("no tool named \"refresh_clash_cards\"", presenter.Items.OfType<AssistantChatItem>().Last().Markdown);
        }

        [Fact]
        public async Task Clash_cards_are_queried_page_by_page()
        {
            var list = await ShowCardsAsync(NewPresenter(), pageSize: 2);
            // Page size 2 of 3 clashes gives #1 and #2 and leaves more to load.
            Assert.Equal(new[] { 1, 2 }, list.Cards.Select(c => c.ClashNumber));
            Assert.True(list.CanLoadMore);

            // "Show more" runs the list's own query for the next page.
            var next = JObject.Parse(list.FilterJson);
            next["page"] = list.Page + 1;
            next["pageSize"] = list.PageSize;
            var page = await _transport.QueryClashCardsAsync(next, None);
            // AddCard appends, so the list reads 1, 2, 3 while TotalCount stays 3.
            page.Cards.ForEach(list.AddCard);
            Assert.Equal(new[] { 1, 2, 3 }, list.Cards.Select(c => c.ClashNumber));
            Assert.Equal(3, page.TotalCount);

            // An unknown set gives null rather than an empty page.
            Assert.Null(await _transport.QueryClashCardsAsync(new JObject { ["clashSetId"] = "no-such-set" }, None));
        }

        [Fact]
        public async Task Workflow_field_change_is_saved_and_a_refused_one_rolled_back()
        {
            var presenter = NewPresenter();
            var list = await ShowCardsAsync(presenter);
            var card = list.Cards[1];
            var reviewed = list.WorkflowOptions.Statuses.Single(s => s.Name == "Reviewed");

            // The card is changed before the server call. The refused value below stays on the
            // card until the refresh.
            card.RecommendedStatus = reviewed;
            Assert.True((await Api.SetRecommendedStatusAsync(card.ClashSetId, card.ClashId, reviewed.Id)).Success);
            card.RecommendedStatus = new WorkflowOptionDto { Id = "status-gone", Name = "Gone" };
            Assert.False((await Api.SetRecommendedStatusAsync(card.ClashSetId, card.ClashId, "status-gone")).Success);

            // The refresh puts the server's value back on the shown card.
            var fresh = await _transport.QueryClashCardsAsync(new JObject { ["clashSetId"] = _setId, ["clashGuids"] = new JArray(card.ClashGuid), ["page"] = 1, ["pageSize"] = 1 }, None);
            // PatchCards writes onto the card objects already shown, so `card` itself reads
            // "Reviewed" again.
            presenter.PatchCards(fresh.Cards);
            Assert.Equal("Reviewed", card.RecommendedStatus.Name);
        }

        [Fact]
        public async Task Conversation_pin_state_is_applied()
        {
            await SignInWithClashSetAsync();
            var session = Guid.NewGuid().ToString();
            var saved = new JObject { ["sessionId"] = session, ["messages"] = new JArray(new JObject { ["sender"] = "User", ["content"] = "Pin me" }) };
            // A conversation with one user message is saved straight through the API, with no turn
            // run.
            await Api.PostAsync("ai/conversations", new StringContent(saved.ToString(), Encoding.UTF8, "application/json"));
            var conversation = (await Api.GetConversationsAsync(session)).Conversations.Single();

            Assert.True(await Api.SetConversationPinnedAsync(session, true));
            // The server call and Apply are separate: Apply sets the local object, and the reload
            // below checks the server's copy.
            ConversationPinState.Apply(conversation, true);
            Assert.True(conversation.Pinned);
            Assert.True((await Api.GetConversationsAsync(session)).Conversations.Single().Pinned);
        }

        [Fact]
        public async Task Export_request_is_built_from_the_selected_cards()
        {
            var list = await ShowCardsAsync(NewPresenter());
            // Cards #1 and #3 are selected. The CSV below must hold just those numbers.
            list.Cards[0].IsSelected = list.Cards[2].IsSelected = true;

            // Mode "selected" with an empty number list: the clashes come from the cards'
            // IsSelected flags.
            var build = ExportRequestBuilder.Build("csv", "selected", new List<int>(), null, list.Cards.ToList(), null);
            Assert.Equal(2, build.SelectedCount);
            var download = await Api.ExportClashesAsync(build.ClashSetId, build.Request);
            var rows = Encoding.UTF8.GetString(download.Bytes).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Skip(1) drops the header row, and the first column holds the clash number.
            Assert.Equal(new[] { "1", "3" }, rows.Skip(1).Select(r => r.Split(',')[0]));
        }
    }
}
