/*
 * Runs the chat pane's conversation history and its model tools without any window. Each test
 * starts from the same document: one duct, one beam and one clash between them. Turns run through
 * AssistantTurnCoordinator against the web API fixture, and each answer is read back as the newest
 * assistant item in the ConversationPresenter. Tool handlers are registered on a
 * ClientToolDispatcher with one background dispatcher thread that all tests share, so tool code
 * runs on a single thread as it does in the pane. The constructor marks the AIClashAssistant
 * feature paid and Dispose unmarks it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Chat.Services;
using IxlaZo.Chat.Services.Assistant;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Helpers;
using LorleVan.WebApiStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>
    /// The chat pane below its windows: its conversation history and the model tools a turn runs, on a
    /// stand-in document and the web-API stand-in. ChatViewModel and SessionContext can't load under Mono
    /// (their members carry WPF imaging types), so the history is driven through the ApiClient calls they make.
    /// </summary>
    [Collection("WebApi")]
    public class ChatTests : IDisposable
    {
        private readonly WebApiServer _server;
        private readonly Document _doc = new Document();
        private readonly ModelItem _duct, _beam;
        private readonly string _clashGuid;
        /// <summary>
        /// The client is handed over as a delegate rather than a value, so the transport can reach
        /// whatever Global.ApiClient holds when it runs, after the test has signed in.
        /// </summary>
        private readonly AssistantTransport _transport = new AssistantTransport(() => Global.ApiClient);
        // The tools run on the thread that owns the model, as in the pane (one for the run: Mono's dispatcher is not restarted).
        private static readonly Lazy<Dispatcher> ModelThread = new Lazy<Dispatcher>(() =>
        {
            Dispatcher modelThread = null;
            // The event holds the caller until the new thread has stored its own dispatcher;
            // without the wait, modelThread could still be null when it is returned.
            using (var ready = new ManualResetEventSlim())
            {
                // Dispatcher.Run blocks and pumps this thread's queue, so queued tool work runs
                // here. IsBackground lets the test process exit while the loop still runs.
                new Thread(() => { modelThread = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true }.Start();
                ready.Wait();
            }
            return modelThread;
        });
        private static ApiClient Api => Global.ApiClient;

        /// <summary>
        /// The duct box spans x 0–4, y 0–1, z 3–4 and the beam box spans x 1–2, y 0–6, z 3.5–4.5.
        /// They overlap, and the clash point (1.5, 0.5, 3.75) lies inside both, with distance
        /// -0.05.
        /// </summary>
        public ChatTests(WebApiFixture fixture)
        {
            _server = fixture.Server;
            _server.SetFeaturePaid("AIClashAssistant");
            var root = new ModelItem("Building.nwc");
            _duct = root.Add(new ModelItem("Duct", "Duct", new BoundingBox3D(new Point3D(0, 0, 3), new Point3D(4, 1, 4))) { IsObject = true, ClassDisplayName = "Duct" });
            _beam = root.Add(new ModelItem("Beam", "Beam", new BoundingBox3D(new Point3D(1, 0, 3.5), new Point3D(2, 6, 4.5))) { IsObject = true, ClassDisplayName = "Beam" });
            _doc.Models.Add(new Model("Building.nwc", root) { SourceFileName = "Building.nwc" });
            // The document is made active so that code asking the application for the active
            // document sees this scene.
            Application.SetActiveDocument(_doc);
            var tests = _doc.GetClash().TestsData;
            tests.AddClashTest(new ClashTest { DisplayName = "MEP vs STR" });
            // The test is read back from the collection as its last entry instead of reusing the
            // new ClashTest object, and the clash is then added to that entry.
            var test = (ClashTest)tests.GetTests().Last();
            tests.TestsAddCopy(test, new ClashResult("Clash1", _duct, _beam, new Point3D(1.5, 0.5, 3.75), -0.05));
            // This guid string is how the clash set in the act test refers to the clash.
            _clashGuid = ((ClashResult)test.Children.Single()).Guid.ToString();
        }

        /// <summary>
        /// Unmarking the feature keeps other tests in the WebApi collection from seeing it paid.
        /// </summary>
        public void Dispose() => _server.SetFeaturePaid("AIClashAssistant", false);

        /// <summary>
        /// Posts a conversation holding one user message under a fresh session id and returns that
        /// id. The response is not checked, so a failed save only shows later, when Single finds no
        /// conversation with that id.
        /// </summary>
        private async Task<string> SaveConversationAsync(string text)
        {
            var session = Guid.NewGuid().ToString();
            var saved = new JObject { ["sessionId"] = session, ["messages"] = new JArray(new JObject { ["sender"] = "User", ["content"] = text }) };
            await Api.PostAsync("ai/conversations", new StringContent(saved.ToString(), Encoding.UTF8, "application/json"));
            return session;
        }

        /// <summary>
        /// Builds one turn pipeline. The presenter runs UI callbacks inline (a =&gt; a()) and maps
        /// an image id to "web/" plus the id. Read tools get an ImageService for uploads. Act tools
        /// get the viewed callback, which is null when a test uses no act tool.
        /// </summary>
        private (AssistantTurnCoordinator, ConversationPresenter, ClientToolDispatcher) NewTurns(Action<string> viewed)
        {
            var presenter = new ConversationPresenter(a => a(), id => "web/" + id, false);
            var tools = new ClientToolDispatcher();
            NavReadToolHandlers.RegisterAll(tools, ModelThread.Value, new ImageService());
            NavActToolHandlers.RegisterAll(tools, ModelThread.Value, viewed);
            return (new AssistantTurnCoordinator(_transport, tools, presenter), presenter, tools);
        }

        /// <summary>
        /// Each call uses a new conversation id. setId pins a clash set for the turn, which the act
        /// test relies on to resolve "#1".
        /// </summary>
        private static async Task<string> AskAsync(AssistantTurnCoordinator turns, ConversationPresenter presenter, string message, string setId = null)
        {
            await turns.RunTurnAsync(Guid.NewGuid().ToString(), new AssistantTurnRequest { Message = message, PinnedClashSetId = setId }, CancellationToken.None);
            return presenter.Items.OfType<AssistantChatItem>().Last().Markdown;
        }

        [Fact]
        public async Task Conversation_history_is_listed_renamed_and_deleted()
        {
            // The history calls go through the signed-in ApiClient, so each test signs in first.
            await WebApiFixture.SignInAsync();
            var first = await SaveConversationAsync("Pipes through beams on level 2");
            var second = await SaveConversationAsync("Ducts");

            // LoadHistoricalChats: every conversation, with the creation time the list sorts by.
            var (chats, ok) = await Api.GetConversationsAsync();
            Assert.True(ok);
            // A one-minute window allows for the run time of the test while still showing that the
            // creation time was set when the conversation was saved.
            Assert.True(chats.Single(c => c.SessionId == first).CreatedTime > DateTime.Now.AddMinutes(-1));
            // The title is expected to be the text of the saved first message.
            Assert.Equal("Ducts", chats.Single(c => c.SessionId == second).Title);

            // Rename, then delete: the reloaded list shows the new title, then no longer the conversation.
            Assert.True(await Api.RenameConversationAsync(first, "Level 2 pipes"));
            Assert.Equal("Level 2 pipes", (await Api.GetConversationsAsync()).Conversations.Single(c => c.SessionId == first).Title);
            Assert.True((await Api.DeleteUserSessionAsync(first)).success);
            Assert.DoesNotContain((await Api.GetConversationsAsync()).Conversations, c => c.SessionId == first);
            // Renaming a conversation that was already deleted returns false rather than throwing.
            Assert.False(await Api.RenameConversationAsync(first, "Gone"));
        }

        [Fact]
        public async Task Read_tools_answer_with_the_selection_and_an_uploaded_view()
        {
            await WebApiFixture.SignInAsync();
            // No act tool is used here, so the viewed callback is null.
            var (turns, presenter, _) = NewTurns(null);

            // With an empty selection, the read tool answers with a fixed sentence instead of an
            // empty list.
            Assert.Equal("Nothing is selected in the model.", await AskAsync(turns, presenter, "What is in my selection?"));
            _doc.CurrentSelection.CopyFrom(new[] { _duct, _beam });
            // Items come in selection order, each with its name, a bracketed class and its model
            // file.
            Assert.Equal("2 item(s) selected:\n- Duct (Duct), Building.nwc\n- Beam (Beam), Building.nwc", await AskAsync(turns, presenter, "What is in my selection?"));

            // The view is captured as PNG and uploaded through the image service; the answer links it.
            var answer = await AskAsync(turns, presenter, "What does my current view look like?");
            // The answer must hold exactly one image URL. Downloading it and checking the first
            // four bytes against the PNG signature shows that the upload stored a PNG.
            var url = ChatImageInliner.FindImageUrls(answer).Single();
            var png = await new HttpClient().GetByteArrayAsync(url);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));

            // Signed out, the image service has no client: the upload fails and the tool says so.
            var tools = new ClientToolDispatcher();
            NavReadToolHandlers.RegisterAll(tools, ModelThread.Value, new ImageService());
            // The session is cleared after registration, so the ImageService already exists but
            // has no client when it tries to upload.
            Global.ClearSession();
            Assert.Equal("The image of the current view could not be uploaded.",
                await tools.RunAsync(new ClientToolCall { Name = "get_viewpoint_image" }, CancellationToken.None));
        }

        [Fact]
        public async Task Act_tool_selects_and_frames_the_clashes_a_turn_names()
        {
            await WebApiFixture.SignInAsync();
            // The set is created straight through the API with the constructor's clash guid, so
            // "#1" in this set means that clash.
            var set = new JObject { ["name"] = "Level 2", ["clashes"] = new JArray(new JObject { ["clashGuid"] = _clashGuid, ["clashTitle"] = "Duct vs beam" }) };
            var created = await Api.PostAsync("clash-sets/start-creation", new StringContent(set.ToString(), Encoding.UTF8, "application/json"));
            var setId = (string)JObject.Parse(await created.Content.ReadAsStringAsync())["clashSetId"];
            string viewed = null;
            var (turns, presenter, tools) = NewTurns(guid => viewed = guid);

            // The answer reports one clash found out of one asked for, and the two items it holds.
            Assert.Equal("Selected and framed 1 of 1 clash(es) (2 items) in the model.", await AskAsync(turns, presenter, "Show #1 in the model", setId));
            Assert.Equal(new[] { _duct, _beam }, _doc.CurrentSelection.SelectedItems);
            // A camera X other than zero shows that the view was moved to frame the clash.
            Assert.NotEqual(0, _doc.CurrentViewpoint.Value.Position.X);
            // The viewed callback receives the guid of the clash that was shown.
            Assert.Equal(_clashGuid, viewed);

            // A clash the open model doesn't hold leaves the selection alone.
            var missing = new ClientToolCall { Name = "show_clashes", Arguments = new JObject { ["clashGuids"] = new JArray(Guid.NewGuid().ToString()) } };
            Assert.Equal("None of these clashes is in the open model.", await tools.RunAsync(missing, CancellationToken.None));
            // The duct and beam selected by the earlier turn are still selected.
            Assert.Equal(2, _doc.CurrentSelection.SelectedItems.Count);
        }
    }
}
