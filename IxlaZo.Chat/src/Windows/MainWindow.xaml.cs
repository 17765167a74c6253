/*
 * Hosts the clash assistant chat pane inside Navisworks. It builds the conversation presenter, the
 * turn coordinator and the transport, registers the host-side tools, and wires the assistant
 * view's events to handlers that call the API client, patch card state and drive the Navisworks
 * model. Control starts in the constructor and the Initialized handler, which create the view
 * model, call InitializeChatServices, try to establish a signed-in session and open the clash-set
 * picker. Shared state centres on the scoped clash set, the last viewed clash guid and the review
 * capture; ApplyScope resets them, and session awareness, the dwell and poll timers, review
 * marking and capture attachment all read them. Work that leaves the UI thread posts its presenter
 * and card updates back through the Dispatcher, and scope-sensitive callbacks re-check the scoped
 * set so that late answers for an older scope are dropped.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using IxlaZo.Chat.Windows;
using IxlaZo.Chat.Services;
using LorleVan.Shared.Services;
using IxlaZo.Chat.Models;
using System.IO;
using LorleVan.Shared.Navisworks;  
using IxlaZo.Shared;
using System.Windows.Controls.Primitives;
using LorleVan.Shared.Models;
using Autodesk.Navisworks.Api;
using Application = Autodesk.Navisworks.Api.Application;
using System.Threading.Tasks;
using LorleVan.Shared;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Windows;
using Newtonsoft.Json.Linq;
using IxlaZo.Shared.Models;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace IxlaZo.Chat.Windows
{
    public partial class MainWindow : UserControl
    {
        /// <summary>
        /// Passes the key and its English fallback text to the shared assistant string catalog. The
        /// constructor points that catalog at the localized strings as its first step, so every
        /// lookup made afterwards, including the environment badge tooltip, reads the localized
        /// text.
        /// </summary>
        private static string T(string key, string englishFallback) => IxlaZo.Shared.Assistant.AssistantDisplayStrings.Get(key, englishFallback);

        // Placeholder-bearing (`{0}`) strings are formatted with the current culture.
        private static string TFormat(string key, string englishFallback, params object[] args) =>
            IxlaZo.Shared.Assistant.AssistantDisplayStrings.Format(key, englishFallback, System.Globalization.CultureInfo.CurrentCulture, args);

        /// <summary>
        /// Review-capture state for the active coordination session. ResolveAutoMarkAsync arms it
        /// with a session id, CaptureViewedClash and the dwell timer ask it which clash is due to
        /// be marked, and the presenter's ActiveSessionCleared event resets it. Its ActiveSessionId
        /// also feeds the capture attachments and the session report tool.
        /// </summary>
        private readonly IxlaZo.Shared.Assistant.SessionReviewCapture _reviewCapture =
            new IxlaZo.Shared.Assistant.SessionReviewCapture();

        // Clash-set guid → name, captured when the picker loads. Filled by
        // LoadClashSetPickerRowsAsync; empty until the picker has loaded once.
        private readonly Dictionary<string, string> _clashSetNames =
            new Dictionary<string, string>();

        // Hard ceiling for one export request, so the chat turn never waits longer than this.
        private static readonly TimeSpan ExportToolTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Configure runs first so that every T and TFormat lookup reads the localized catalog. The
        /// services are created before InitializeComponent, and the Initialized handler is attached
        /// before the XAML content loads. ShowEnvironmentBadge has to come after
        /// InitializeComponent because it writes to the named badge elements that the XAML creates.
        /// </summary>
        public MainWindow()
        {
            // Point the shared assistant strings at the localized catalog.
            IxlaZo.Shared.Assistant.AssistantDisplayStrings.Configure(LocalizationHelper.GetString);
            Logger = NLog.LogManager.GetCurrentClassLogger();
            Logger.Info("Initializing MainWindow");
            this.Initialized += chatWindow_Initialized;
            InitializeServices();
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
            this.Unloaded += MainWindow_Unloaded;

            ShowEnvironmentBadge();
            Logger.Info("MainWindow initialization completed");
        }

        private readonly Logger Logger;

        // Session context for camera/viewpoint management
        public static ISessionContext _sessionContext { get; set; }

        /// <summary>
        /// Created in chatWindow_Initialized. The control binds several history and title elements
        /// to it, and its ConversationLoaded and ConversationClashSetLoaded events seed the
        /// presenter and restore the scope of a reloaded chat.
        /// </summary>
        private ChatViewModel chatViewModel;

        /// <summary>
        /// Holds the conversation items and the session banner state that the assistant view binds
        /// to. Because it is UI-bound, code running on pool threads reaches it through
        /// Dispatcher.InvokeAsync.
        /// </summary>
        private IxlaZo.Shared.Assistant.ConversationPresenter _presenter;
        private IxlaZo.Shared.Assistant.AssistantTurnCoordinator _coordinator;
        private IxlaZo.Shared.Assistant.IAssistantTransport _transport;
        /// <summary>
        /// Conversation id sent with each turn. It is a new guid at startup and after New chat, and
        /// it is replaced by the view model's CurrentSessionId whenever that id changes to a
        /// non-empty value.
        /// </summary>
        private string _assistantSessionId;

        private LoginView loginView;
        private IClashSetService _clashSetService;
        private IImageService _imageService;

        /// <summary>
        /// One-second timer that runs only while the review capture has an active session; it stops
        /// itself once that session is gone.
        /// </summary>
        private DispatcherTimer _dwellTimer;
        /// <summary>
        /// Twenty-second timer that keeps the session banner and its counters in step with the
        /// server while the scoped set has an active session.
        /// </summary>
        private DispatcherTimer _sessionPollTimer;

        /// <summary>
        /// The pinned clash set, changed only through ApplyScope. Async session callbacks compare
        /// against it before they touch the presenter, so a reply for a set the user has since left
        /// is ignored.
        /// </summary>
        private string _scopedClashSetId;
        private string _scopedClashSetName;
        /// <summary>
        /// Set when the scope is cleared. The next turn request carries it as ClearPinnedClashSet,
        /// and SendAssistantTurnAsync then resets it, so the clear is sent once.
        /// </summary>
        private bool _clearScopeOnNextTurn;

        // The clash last opened via the card's Show button, used as the assistant's active-clash context.
        private string _lastViewedClashGuid;

        // Prevents the clash-set picker from opening twice at once.
        private bool _pickerInFlight;
        /// <summary>
        /// Together with _selectionDocument, records which document's CurrentSelection.Changed is
        /// subscribed. UnhookSelectionChanged can then remove the handler from that document even
        /// after the active document has changed.
        /// </summary>
        private bool _selectionHooked;
        private Autodesk.Navisworks.Api.Document _selectionDocument;
        /// <summary>
        /// Guards the static ActiveDocumentChanged subscription so that repeated Loaded events
        /// attach the handler only once.
        /// </summary>
        private bool _activeDocumentHooked;

        /// <summary>
        /// Runs before InitializeComponent. InitializeChatServices later casts _imageService to
        /// ImageService when it registers the read tools, so the concrete type created here
        /// matters.
        /// </summary>
        private void InitializeServices() {
            _clashSetService = new ClashSetService();
            _imageService = new ImageService();
        }

        // Badge visible only outside the production environment.
        private void ShowEnvironmentBadge()
        {
            // In production the method returns before it touches the badge.
            if (ApiEndpoints.IsProduction) return;

            envBadgeText.Text = ApiEndpoints.EnvironmentTag;
            // The External environment gets one color and every other non-production environment
            // gets the other. The hex strings are parsed through ColorConverter into a solid
            // brush.
            envBadge.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    ApiEndpoints.ActiveEnvironment == DeployEnvironment.External ? "#F9A825" : "#607D8B"));
            envBadge.ToolTip = TFormat("Assistant_CodeBehind_ConnectedTo", "Connected to {0}", ApiEndpoints.BaseUrl);
            envBadge.Visibility = System.Windows.Visibility.Visible;
        }

        // Build the presenter, coordinator and transport, register the host tools and wire the
        // assistant view's events.
        private void InitializeChatServices()
        {
            // The presenter receives this BeginInvoke wrapper, so the work it queues runs
            // asynchronously on this control's UI thread instead of on the caller's thread.
            void dispatch(Action a) => this.Dispatcher.BeginInvoke(a);
            // Matrix links route back to the web app.
            _presenter = new IxlaZo.Shared.Assistant.ConversationPresenter(
                dispatch,
                matrixId => ApiEndpoints.WebBaseUrl.TrimEnd('/') + $"/my/clash-matrices/{matrixId}",
                true);

            // Update the conversation title when a turn completes with one.
            _presenter.TurnCompleted += OnAssistantTurnCompleted;

            // Refocus the composer once the presenter is idle again.
            _presenter.PropertyChanged += (_, e) =>
            {
                // Reacts only when IsBusy changes and is now false, that is, on the busy-to-idle
                // transition. Other property changes leave the composer focus alone.
                if (e.PropertyName == nameof(IxlaZo.Shared.Assistant.ConversationPresenter.IsBusy) &&
                    !_presenter.IsBusy)
                {
                    assistantChat.FocusComposerWhenReady();
                }
            };

            // Host hook: poll the analysis status to a terminal state and patch the progress card.
            _presenter.AnalysisWatchRequested += item => WatchAnalysisAsync(item);
            // Host hook: poll an ended session's minutes to Completed/Failed.
            _presenter.SessionMinutesWatchRequested += item => WatchSessionMinutesAsync(item);

            // Inline chat images are downloaded by the host.
            _presenter.ImageInlineRequested += (item, raw, urls) => InlineChatImagesAsync(item, raw, urls);

            // When the presenter drops its active session, the review capture is reset and both
            // timers stop, so no dwell marks or polls go on targeting the old session.
            _presenter.ActiveSessionCleared += () =>
            {
                _reviewCapture.SessionCleared();
                StopDwellWatch();
                StopSessionPoll();
            };

            // Diagnostics go to the plugin log.
            IxlaZo.Shared.Assistant.ConversationPresenter.Diagnostic = m =>
            {
                Logger.Info(m);
            };
            // The lambda reads Global.ApiClient each time it is called, so a client created or
            // replaced after sign-in is the one the transport uses.
            _transport = new IxlaZo.Shared.Assistant.AssistantTransport(() => Global.ApiClient);
            // Maps tool names requested by the assistant to host handlers. All the host tools
            // below are registered on this instance before it is handed to the coordinator.
            var dispatcher = new IxlaZo.Shared.Assistant.ClientToolDispatcher();

            // Navisworks-specific tool set: viewpoint actions and model reads run on the model thread.
            IxlaZo.Chat.Services.Assistant.NavReadToolHandlers.RegisterAll(
                dispatcher, Dispatcher, (ImageService)_imageService);
            // The act tools receive CaptureViewedClash as a callback, which is the same routine
            // the Show button calls. Viewpoint actions triggered by the assistant therefore update
            // the active clash and the review marking in the same way.
            IxlaZo.Chat.Services.Assistant.NavActToolHandlers.RegisterAll(
                dispatcher, Dispatcher, CaptureViewedClash);

            // Dispatcher.InvokeAsync returns the inner Task<string>, hence the double await: the
            // outer await waits for the lambda to start on the UI thread, and the inner one waits
            // for the refresh result. Cards are identified by guid, falling back to ClashId. For
            // example, two lists showing clashes A,B and B,C count three distinct clashes, and
            // RefreshSucceeded reports 3.
            dispatcher.Register("refresh_clash_cards", async _ =>
                await await Dispatcher.InvokeAsync<Task<string>>(async () =>
                {
                    // Count the distinct clashes currently shown in card lists.
                    var cards = _presenter.Items.OfType<IxlaZo.Shared.Assistant.ClashCardListItem>()
                        .SelectMany(l => l.Cards)
                        .Select(c => c.ClashGuid ?? c.ClashId)
                        .Distinct()
                        .Count();
                    // With no cards in the conversation, the tool answers at once and never calls
                    // RefreshCardsAsync.
                    if (cards == 0) return IxlaZo.Shared.Assistant.ClientToolResultText.RefreshNoCards();
                    // RefreshCardsAsync(null) refreshes every card list. It returns false when a
                    // chunk query returned nothing, when another refresh is already running, or
                    // when no card carries both a set id and a guid.
                    return await RefreshCardsAsync(clicked: null)
                        ? IxlaZo.Shared.Assistant.ClientToolResultText.RefreshSucceeded(cards)
                        : IxlaZo.Shared.Assistant.ClientToolResultText.RefreshFailed();
                }));

            // Host-side exports (file download, save prompt) get a longer wait than the default tool timeout.
            dispatcher.Register(
                "export_clashes",
                args => HandleExportClashesAsync(args),
                ExportToolTimeout);

            // The session report: the host resolves the session id and saves what comes back.
            dispatcher.Register(
                "export_session_report",
                args => HandleExportSessionReportAsync(args),
                ExportToolTimeout);

            // Built last, once the transport, the tool dispatcher and the presenter all exist.
            _coordinator = new IxlaZo.Shared.Assistant.AssistantTurnCoordinator(_transport, dispatcher, _presenter);
            _assistantSessionId = Guid.NewGuid().ToString();

            // From here on the view raises its events into the handlers wired below; the presenter
            // is bound first so that those events have items to act on.
            assistantChat.Bind(_presenter);
            assistantChat.SetLocalSpeechService(LorleVan.LocalAi.Transcription.LocalTranscriptionFactory.Instance);
            // Typed text becomes a turn with no image; SendAssistantTurnAsync drops it if a turn
            // is already running.
            assistantChat.SendRequested += text => SendAssistantTurnAsync(text, imageUrl: null);

            // The capture button captures and marks up the active Navisworks viewpoint.
            assistantChat.ScreenshotRequested += () => CaptureMarkupAndSendAsync();

            // Card thumbnails / attachments open in the plugin's own image window.
            assistantChat.ImageViewRequested += url => new ImageViewer(url) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();
            // Attachments open from their downloaded bytes, not from a URL as thumbnails do.
            assistantChat.CardAttachmentViewRequested += a => new ImageViewer(a.Bytes) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();

            // Choice chips either answer a question (value) or pin/clear the scoped clash set.
            assistantChat.ChoiceSelected += OnChoiceSelected;

            // Scope chip: clear restores "all clash sets".
            assistantChat.ScopeClearRequested += () => ApplyScope(null, null);
            assistantChat.EndSessionRequested += () => EndActiveSessionAsync();
            assistantChat.SessionDetailsRequested += () => ShowSessionDetailsAsync();

            // Opens the in-place picker; ShowClashSetPickerAsync ignores the request while another
            // picker load is in flight.
            assistantChat.ScopePickerRequested += () => ShowClashSetPickerAsync();
            // In-place clash-set picker: pick a set, then fetch its first clashes to show immediately.
            assistantChat.ClashSetPickerRefreshRequested += item => LoadClashSetPickerRowsAsync(item);
            // The scope is applied first, so the session lookup that ApplyScope starts and the
            // first-clash listing both target the newly picked set.
            assistantChat.ClashSetPicked += row =>
            {
                ApplyScope(row.Id, row.Name);
                ShowFirstClashesAsync(row.Id);
            };
            // The general option works like clearing the scope chip: no pinned set, session state
            // cleared, and the clear flag raised for the next turn.
            assistantChat.ClashSetPickerGeneralSelected += () => ApplyScope(null, null);
            assistantChat.PickerMatrixOpenRequested += row =>
                OpenWebUrl(ApiEndpoints.WebBaseUrl + $"/my/clash-matrices/{row.MatrixId}");
            // Create matrix: scope to the set and seed a prompt for the user to send.
            assistantChat.PickerCreateMatrixRequested += row =>
            {
                // The prompt is only placed in the composer, not sent; the user still has to send
                // it, and the scope is already pinned when they do.
                ApplyScope(row.Id, row.Name);
                assistantChat.PrefillComposer(T("Assistant_CodeBehind_CreateMatrixPrompt", "Create a clash matrix from this clash set, then run the analysis."));
            };
            // The chip follows the include-selection toggle. It is also refreshed once right away
            // so that it shows the current state before any toggle happens.
            assistantChat.IncludeSelectionChanged += RefreshSelectionChip;
            RefreshSelectionChip();
            assistantChat.CardShowRequested += card =>
            {
                // Frame the clash's viewpoint and remember it as the active clash.
                try
                {
                    // Framing the viewpoint comes first. If it throws, the card is neither marked
                    // as viewed nor captured, and the failure is only logged.
                    NavMethods.SetViewPoint(card.ClashGuid, false);
                    // MarkCardViewed updates the card in the conversation. CaptureViewedClash then
                    // pins the guid for the next turn and may mark the clash as reviewed in the
                    // active session.
                    _presenter.MarkCardViewed(card);
                    CaptureViewedClash(card.ClashGuid);
                    // A logged count of -1 means there was no active document or no selection to
                    // read.
                    var selectedCount = Application.ActiveDocument?.CurrentSelection?.SelectedItems?.Count ?? -1;
                    Logger.Info("show clash: guid={Guid}, selectedItemsAfter={Count}", card.ClashGuid, selectedCount);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "show clash failed for guid {Guid}", card.ClashGuid);
                }
            };
            // Open the clash in the web app; fallback: the plain clash-set route.
            assistantChat.CardOpenWebRequested += card =>
            {
                var url = !string.IsNullOrEmpty(card.WebUrl) ? card.WebUrl : ApiEndpoints.WebBaseUrl + "/my/clash-sets/" + card.ClashSetId;
                try
                {
                    Logger.Debug("Opening clash set URL: {Url}", url);
                    // With UseShellExecute set, the URL goes to the system's default handler,
                    // which opens the browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to open clash set URL");
                    MessageBox.Show(LocalizationHelper.GetFormattedString("MainWindow_FailedToOpenBrowser", ex.Message), T("Error_Title", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            // Select the items of every clash in a card list.
            assistantChat.CardsSelectAllRequested += list =>
            {
                try
                {
                    // A null active document throws on the selection calls; the catch turns that
                    // into a warning.
                    var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    var coll = new Autodesk.Navisworks.Api.ModelItemCollection();
                    foreach (var c in list.Cards)
                    {
                        // GetClashModelItems returns a triple. Only its two item sides are used
                        // here, and either side can be null.
                        var (_, c1, c2) = NavMethods.GetClashModelItems(c.ClashGuid);
                        if (c1 != null) coll.AddRange(c1);
                        if (c2 != null) coll.AddRange(c2);
                    }
                    // The selection is replaced only when at least one item was found. An empty
                    // result leaves the user's current selection untouched.
                    if (coll.Count > 0) { doc.CurrentSelection.Clear(); doc.CurrentSelection.CopyFrom(coll); }
                }
                catch (Exception ex) { Logger.Warn(ex, "select-all failed"); }
            };
            // "Save all": ask the assistant to save the selected (or all filtered) clashes as a filtered set.
            assistantChat.CardsSaveFilteredRequested += list =>
            {
                // For example, with cards #12 and #40 selected the prompt lists "#12, #40". With
                // nothing selected the generic filtered-set prompt is sent instead. Both go
                // through SendAssistantTurnAsync, which drops them while a turn is active.
                var selected = list.Cards.Where(c => c.IsSelected).ToList();
                if (selected.Count > 0)
                {
                    var numbers = string.Join(", ", selected.Select(c => $"#{c.ClashNumber}"));
                    SendAssistantTurnAsync(TFormat("Assistant_CodeBehind_SaveSpecificClashesPrompt", "Create a new filtered clash set containing only these specific clashes: {0}", numbers), null);
                }
                else
                {
                    SendAssistantTurnAsync(T("Assistant_CodeBehind_SaveFilteredPrompt", "Save the current filtered clashes as a filtered set."), null);
                }
            };
            // "Show more" pages the filter server-side and appends to the same list.
            assistantChat.CardsLoadMoreRequested += list => LoadMoreCardsAsync(list);
            // Isolate the list's clashes in the model.
            assistantChat.CardsShowAllRequested += OnCardsShowAllRequested;
            // "Refresh" re-fetches the loaded cards so their state reflects current server values.
            assistantChat.CardsRefreshRequested += list => RefreshCardsAsync(list);
            // The inline card edits and actions below each go to a dedicated handler that calls
            // the API directly rather than going through the assistant.
            assistantChat.CardTitleSaveRequested += card => OnCardTitleSaveRequestedAsync(card);
            assistantChat.CardAiRenameRequested += card => OnCardAiRenameRequestedAsync(card);
            assistantChat.WorkflowFieldChanged += change => OnWorkflowFieldChanged(change);
            assistantChat.BulkFieldChanged += change => OnBulkFieldChanged(change);
            // Clearing the bulk selection is local only; no server call is made.
            assistantChat.BulkSelectionCleared += list => list.ClearSelection();
            assistantChat.AddCommentRequested += add => OnAddCommentRequested(add);
            assistantChat.CardCaptureRequested += card => CaptureMarkupForCardAsync(card);
            assistantChat.AnalysisLockToggleRequested += req => OnAnalysisLockToggleRequested(req);
            assistantChat.CloseToggleRequested += req => OnCloseToggleRequested(req);

            // Thumbnail + attachment bytes: download once when a card list lands.
            _presenter.Items.CollectionChanged += (_, e) =>
            {
                // Only additions matter. Remove and Reset notifications carry no NewItems and
                // return here. Each new card list, whether it comes from a turn or from loaded
                // history, starts downloading its missing images.
                if (e.NewItems == null) return;
                foreach (var item in e.NewItems.OfType<IxlaZo.Shared.Assistant.ClashCardListItem>())
                    LoadThumbnailsAsync(item);
            };
        }

        /// <summary>
        /// The payload can be null. The title update is posted through the Dispatcher, so it runs
        /// on the UI thread whatever thread raised TurnCompleted.
        /// </summary>
        private void OnAssistantTurnCompleted(IxlaZo.Shared.Assistant.TurnCompletedPayload payload)
        {
            // A turn that names the conversation updates its title.
            if (!string.IsNullOrEmpty(payload?.ConversationTitle))
            {
                Dispatcher.BeginInvoke(new Action(async () => await chatViewModel.UpdateConversationTitle(payload.ConversationTitle)));
            }
        }

        // Poll the clash set's analysisStatus until it lands (Completed/Failed/Canceled), patch the
        // progress card in place, and refresh the cards when the run completes.
        private async Task WatchAnalysisAsync(IxlaZo.Shared.Assistant.AnalysisProgressItem item)
        {
            // There is nothing to poll without a clash set id, so the progress card is left as it
            // is.
            if (item == null || string.IsNullOrEmpty(item.ClashSetId))
                return;
            // Ceiling measured from the watch start, so a stuck watcher does not poll forever.
            var deadline = DateTime.UtcNow.AddMinutes(30);
            try
            {
                // The delay comes first, so the first status read happens five seconds after the
                // watch starts. With the 30-minute ceiling that is at most about 360 polls.
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    // Reset on each pass, so a failed read cannot reuse the status or failure
                    // count from an earlier pass.
                    string status = null;
                    var failed = 0;
                    try
                    {
                        var resp = await Global.ApiClient.GetAsync("clash-sets/" + item.ClashSetId).ConfigureAwait(false);
                        // A missing response or a non-success status is retried on the next tick;
                        // it does not end the watch.
                        if (resp == null || !resp.IsSuccessStatusCode)
                            continue;
                        var body = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        status = (string)body["analysisStatus"];
                        // A missing or null lastAnalysisFailedCount counts as zero.
                        failed = body["lastAnalysisFailedCount"]?.Value<int?>() ?? 0;
                    }
                    catch (Exception pollEx)
                    {
                        Logger.Debug(pollEx, "Analysis status poll failed for {ClashSetId}; retrying", item.ClashSetId);
                        continue;
                    }
                    if (status == "Completed"
                        || status == "Failed"
                        || status == "Canceled")
                    {
                        // Completed with failed=3 gives "3 clash(es) failed to analyze." Completed
                        // with 0 failures invites the user to ask for the results. Failed or
                        // Canceled with 0 failures leaves the detail null.
                        var detail = status == "Completed"
                            ? (failed > 0 ? TFormat("Assistant_CodeBehind_ClashesFailedAnalysis", "{0} clash(es) failed to analyze.", failed) :
                               T("Assistant_CodeBehind_AskForAnalysisResults", "Ask the assistant for the results or an unmatched summary."))
                            : (failed > 0 ? TFormat("Assistant_CodeBehind_ClashesFailed", "{0} clash(es) failed.", failed) : null);
                        // ConfigureAwait(false) left the loop on a pool thread, so the item
                        // updates and the card refresh are posted to the UI thread.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            item.Status = status;
                            item.Detail = detail;
                            if (status == "Completed")
                                RefreshCardsAsync(null);  // refresh the cards panel with the new results
                        }));
                        return;
                    }
                }
                // The deadline passed without a terminal status. The card shows Unknown with the
                // still-running hint; no further polls are made.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    item.Status = "Unknown";
                    item.Detail = T("Assistant_CodeBehind_AnalysisStillRunning", "Still running after 30 minutes — ask the assistant to check the status later.");
                }));
            }
            catch (Exception ex)
            {
                // Any other exception ends the watch and leaves the card in its last state.
                Logger.Warn(ex, "Analysis watch crashed for {ClashSetId}", item.ClashSetId);
            }
        }

        // Session minutes render asynchronously after the session ends. Poll every 5s until they
        // are Completed or Failed; a session opened from history with no readable record resolves
        // to Unknown on the first fetch. The card always carries the session's web link.
        private async Task WatchSessionMinutesAsync(IxlaZo.Shared.Assistant.SessionMinutesItem item)
        {
            // Both the clash set id and the session id are required to fetch the session record.
            if (item == null || string.IsNullOrEmpty(item.ClashSetId) || string.IsNullOrEmpty(item.SessionId))
                return;
            // 10 minutes outlives any processing stall without leaving a watcher polling forever.
            var deadline = DateTime.UtcNow.AddMinutes(10);
            // The web link is built once. Every exit path below except the exception path stamps
            // it on the card.
            var webUrl = ApiEndpoints.WebBaseUrl.TrimEnd('/')
                + "/my/clash-sets/" + item.ClashSetId + "?coord=" + item.SessionId;
            try
            {
                // The first fetch runs at once and later ones wait five seconds. isFirstFetch
                // keeps whether this pass is the first one, because first is cleared before the
                // fetch.
                var first = true;
                while (DateTime.UtcNow < deadline)
                {
                    if (!first) await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    var isFirstFetch = first;
                    first = false;
                    IxlaZo.Shared.Models.CoordinationSessionDto session;
                    // A fetch that throws is retried on the next pass; within the deadline it
                    // never ends the watch.
                    try { session = await Global.ApiClient
                        .GetCoordinationSessionAsync(item.ClashSetId, item.SessionId).ConfigureAwait(false); }
                    catch { continue; }
                    // A missing session ends the watch only for a card opened from history, and
                    // only on its first fetch; a live card keeps polling.
                    if (session == null)
                    {
                        // From-history only, first fetch only; otherwise keep polling.
                        if (item.FromHistory && isFirstFetch)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                item.Status = "Unknown";
                                item.WebUrl = webUrl;
                            });
                            return;
                        }
                        continue;
                    }
                    // An ended session from history whose minutes never started will not produce any.
                    if (item.FromHistory && isFirstFetch
                        && string.Equals(session.Status, "Ended", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(session.SummaryStatus, "NotStarted", StringComparison.OrdinalIgnoreCase))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            item.Status = "Unknown";
                            item.WebUrl = webUrl;
                        });
                        return;
                    }
                    // Either terminal summary status stops the watch. The stats line is filled in
                    // both cases, and a Completed summary with blank text still shows as Failed.
                    if (string.Equals(session.SummaryStatus, "Completed", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(session.SummaryStatus, "Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            item.WebUrl = webUrl;
                            // The five counters fill the placeholders in order: reviewed, changes,
                            // notes, decisions and action items.
                            item.StatsLine = TFormat("Assistant_CodeBehind_SessionStats", "{0} reviewed · {1} changes · {2} notes · {3} decisions · {4} action items", 
                                session.ReviewedCount, session.ChangeCount, session.NoteCount,
                                session.DecisionCount, session.ActionItemCount);
                            if (string.Equals(session.SummaryStatus, "Completed", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(session.AiSummary?.Text))
                            {
                                item.MinutesMarkdown = session.AiSummary.Text;
                                item.Status = "Completed";
                            }
                            else
                            {
                                item.Status = "Failed";
                            }
                        });
                        return;
                    }
                }
                // The ten minutes ran out while the minutes were still pending; the card shows
                // Unknown with the web link.
                await Dispatcher.InvokeAsync(() =>
                {
                    item.Status = "Unknown";
                    item.WebUrl = webUrl;
                });
            }
            catch (Exception ex)
            {
                // An exception outside the per-fetch catch ends the watch, and the card keeps its
                // last state.
                Logger.Warn(ex, "Session minutes watch failed for {ClashSetId}/{SessionId}", item.ClashSetId, item.SessionId);
            }
        }

        /// <summary>
        /// Syncs the clash set through the clash-set service.
        /// </summary>
        public void SyncClashSet()
        {
            _clashSetService.SyncClashSet();
        }

        /// <summary>
        /// Updates the clash set through the clash-set service.
        /// </summary>
        public void UpdateClashSet()
        {
            _clashSetService.UpdateClashSet();
        }

        /// <summary>
        /// Triggers clash set publishing from the main window.
        /// </summary>
        public void PublishClashSet()
        {
            _clashSetService.PublishClashSet();
        }

        /// <summary>
        /// Retrieves element properties for a model item.
        /// </summary>
        public static ElementProperty GetElementProperty(ModelItem item)
        {
            return LorleVan.Shared.Helpers.ClashConversionHelper.GetElementProperty(item);
        }

       
        /// <summary>
        /// Isolates every clash in one card list. Visibility and material overrides are reset
        /// model-wide, the two item sides of each clash are gathered, and everything off the paths
        /// to those items is hidden or muted. The first sides are then colored red and the second
        /// sides green, and the view is focused on the selection.
        /// </summary>
        private void OnCardsShowAllRequested(IxlaZo.Shared.Assistant.ClashCardListItem list)
        {
            var doc = Application.ActiveDocument;
            // With no document or no loaded model there is nothing to isolate, and the current
            // view is left unchanged.
            if (doc == null || doc.Models.Count == 0) return;
            // Reset hidden items and material overrides before isolating.
            doc.Models.ResetAllHidden();

            // An empty collection inverted against the document covers every item. Both temporary
            // and permanent material overrides are therefore cleared across the whole model before
            // the new colors are applied.
            var inverted = new ModelItemCollection();
            inverted.Invert(doc);
            doc.Models.ResetTemporaryMaterials(inverted);
            doc.Models.ResetPermanentMaterials(inverted);

            // c1 gathers the first item side of every clash in the list and c2 the second side. A
            // side that comes back null adds nothing.
            var c1 = new ModelItemCollection();
            var c2 = new ModelItemCollection();
            foreach (var card in list.Cards)
            {
                var (_, x, y) = NavMethods.GetClashModelItems(card.ClashGuid);
                if (x != null) c1.AddRange(x);
                if (y != null) c2.AddRange(y);
            }

            var all = new ModelItemCollection();
            all.AddRange(c1);
            all.AddRange(c2);
            if (all.Count > 0)
            {
                // c1 (clash_1) is red, c2 (clash_2) is green. All other items are either hidden
                // (NavMethods.GetIsolationHideOther) or muted with transparency + grey.
                var ancestorsAndSelfAndDescendants = new ModelItemCollection();
                foreach (var item in all)
                {
                    if (item.AncestorsAndSelf != null)
                        ancestorsAndSelfAndDescendants.AddRange(item.AncestorsAndSelf);
                    if (item.Descendants != null)
                        ancestorsAndSelfAndDescendants.AddRange(item.Descendants);
                }
                // Candidates for hiding are the root items plus the siblings at every level of the
                // kept paths; removing the kept set leaves only branches that hold no clash item.
                // For example, with a clash item at Root > A > B > item, the other roots and the
                // other children of Root, A and B are hidden or muted, while A, B and the item
                // stay.
                var siblingsFromAncestors = new ModelItemCollection();
                siblingsFromAncestors.AddRange(doc.Models.RootItems);
                foreach (var item in ancestorsAndSelfAndDescendants)
                {
                    if (item.Parent != null)
                        siblingsFromAncestors.AddRange(item.Parent.Children);
                }
                foreach (var item in ancestorsAndSelfAndDescendants)
                {
                    siblingsFromAncestors.Remove(item);
                }
                // The isolation setting chooses between hiding the other branches and muting them
                // at 0.85 transparency in light grey.
                if (NavMethods.GetIsolationHideOther())
                {
                    doc.Models.SetHidden(siblingsFromAncestors, true);
                }
                else
                {
                    doc.Models.OverridePermanentTransparency(siblingsFromAncestors, 0.85);
                    doc.Models.OverridePermanentColor(siblingsFromAncestors, new Autodesk.Navisworks.Api.Color(0.8, 0.8, 0.8));
                }
                // Green is applied after red, so an item that appears on both sides of the list's
                // clashes ends up green.
                doc.Models.OverridePermanentColor(c1, Autodesk.Navisworks.Api.Color.Red);
                doc.Models.OverridePermanentColor(c2, Autodesk.Navisworks.Api.Color.Green);
                // The selection is replaced by exactly the clash items before the view focuses on
                // it, so the camera frames only those items.
                doc.CurrentSelection.Clear();
                doc.CurrentSelection.AddRange(all);
                doc.ActiveView.FocusOnCurrentSelection();
            }
        }

        /// <summary>
        /// Async void initialization for the control. Errors from the view-model setup, the chat
        /// service wiring and the sign-in attempt are logged and shown in a message box, and the
        /// finally block then initializes the chat in every case.
        /// </summary>
        private async void chatWindow_Initialized(object sender, EventArgs e)
        {
            Logger.Info("Initializing chat window");
            try
            {
                // Replaces the shared static session context that the capture flows read.
                _sessionContext = new SessionContext();

                chatViewModel = new ChatViewModel(this.Dispatcher);
                historicalConversationListBox.DataContext = chatViewModel;
                historicalConversationListPanelBarItem.DataContext = chatViewModel;
                noConversationInfo.DataContext = chatViewModel;
                refreshButton.DataContext = chatViewModel;
                conversationSessionTitleButton.DataContext = chatViewModel;
                historyToggleButton.DataContext = chatViewModel;
                userFullNameTextbox.DataContext = chatViewModel;
                // The composer row is enabled only while the view model's ChatEnabled is true.
                assistantChat.composerRow.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(ChatViewModel.ChatEnabled)) { Source = chatViewModel });

                // Keep the assistant turns on the conversation the view model currently shows.
                chatViewModel.PropertyChanged += (s, ev) =>
                {
                    // Empty ids are ignored, so clearing CurrentSessionId (as New chat does)
                    // leaves the current assistant session id in place until a new one is
                    // assigned.
                    if (ev.PropertyName == nameof(ChatViewModel.CurrentSessionId) &&
                        !string.IsNullOrEmpty(chatViewModel.CurrentSessionId))
                        _assistantSessionId = chatViewModel.CurrentSessionId;
                };

                // Seed the native conversation from a (re)loaded chat, then refresh its cards.
                chatViewModel.ConversationLoaded += messages =>
                {
                    _presenter.LoadHistory(messages);
                    // The refresh is queued at Background priority, below rendering, so the loaded
                    // history is laid out before the cards are refetched.
                    Dispatcher.BeginInvoke(
                        new Action(() => RefreshCardsAsync(null)),
                        System.Windows.Threading.DispatcherPriority.Background);
                };
                // Restore the reloaded chat's scoped clash set; show its first clashes when the chat has no cards.
                chatViewModel.ConversationClashSetLoaded += clashSetId =>
                {
                    // Two posts with different priorities. The scope is applied first at normal
                    // priority, and the Background-priority check then runs after the loaded
                    // history items are in place. If the picker has not loaded yet, the name
                    // lookup misses and the chip shows the raw set id instead.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A null id is looked up as an empty key, which never matches a loaded
                        // set.
                        _clashSetNames.TryGetValue(clashSetId ?? string.Empty, out var name);
                        ApplyScope(string.IsNullOrEmpty(clashSetId) ? null : clashSetId, name);
                    }));
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // First clashes are listed only when the restored chat has a scoped set
                        // and no card list at all.
                        if (!string.IsNullOrEmpty(clashSetId)
                            && !_presenter.Items.OfType<IxlaZo.Shared.Assistant.ClashCardListItem>().Any())
                            ShowFirstClashesAsync(clashSetId);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                };

                // Runs before the sign-in attempt and before InitializeChat, whose conversation
                // events use _presenter.
                InitializeChatServices();

                // The Navisworks sign-in id goes into the startup session attempt; an empty id is
                // passed when it could not be read.
                var result = await Global.EnsureStartupSessionAsync(GetUserId());
                // Manual sign-in is shown only when no login was established and the startup
                // result is not marked as superseded.
                if (!Global.IsLoggedIn && !result.IsSuperseded)
                {
                    Logger.Debug("Automatic session startup did not establish a session; showing manual sign-in");
                    // Reuses the global login view when one exists. A window that is already
                    // showing is brought forward; otherwise it opens as a modal dialog.
                    loginView = Global.LoginView ?? new LoginView();
                    loginView.ApplyStartupOutcome(result);
                    if (loginView.IsVisible)
                        loginView.Activate();
                    else
                        loginView.ShowDialog();
                }

                Logger.Info("Chat window initialization completed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during chat window initialization");
                MessageBox.Show(LocalizationHelper.GetFormattedString("MainWindow_AsyncLoginFailed", ex.Message));
            }
            finally
            {
                // Runs after a failed sign-in too, so the chat history loads regardless. The
                // picker below is the only part that depends on an online session.
                await chatViewModel.InitializeChat();
                // The clash-set picker only loads when an online, signed-in session exists.
                if (IxlaZo.Shared.Assistant.ChatRemoteAccessPolicy.CanLoadRemoteData(
                        Global.IsLoggedIn, Global.IsOfflineSession, Global.ApiClient != null))
                {
                    _ = ShowClashSetPickerAsync();
                }
                else
                {
                    Logger.Debug("Chat initialized without remote clash data because sign-in did not establish an online session");
                }
            }
        }



        /// <summary>
        /// Returns an empty string when the Navisworks GUI is not available or when reading the
        /// sign-in id throws.
        /// </summary>
        private string GetUserId()
        {
            string userId = string.Empty;
            try
            {

                if (Autodesk.Navisworks.Api.Application.Gui != null)
                {

                    userId = Autodesk.Navisworks.Api.Application.Gui.SignInUserId;
                    Logger.Debug("Retrieved the Navisworks Autodesk sign-in id");

                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get Autodesk user ID");
            }
            return userId;
        }

        private async Task SendAssistantTurnAsync(string message, string imageUrl, List<IxlaZo.Shared.Assistant.ChatImageRef> images = null)
        {
            // Only one turn runs at a time. A request made while the coordinator is busy is
            // dropped without any notice.
            if (_coordinator.IsTurnActive)
                return;

            // The ambient context starts as the selection context, or as null when the selection
            // is excluded. Each block below creates it only when it has something to add, so a
            // turn with nothing to report sends no ambient context.
            var ambient = BuildAmbientContext();

            // Ground the turn in the clashes currently shown in the conversation.
            var visible = _presenter.GetVisibleClashNumbers();
            if (visible.Count > 0)
            {
                ambient ??= new IxlaZo.Shared.Assistant.AmbientContext();
                ambient.VisibleClashNumbers = visible;
                // The numbers list the clashes visible in the conversation; the total comes from
                // the presenter separately and can be larger than that list.
                ambient.VisibleClashTotal = _presenter.GetVisibleClashTotal();
            }

            // The active coordination session, if any.
            var activeSession = _presenter.GetActiveSessionAmbient();
            if (activeSession != null)
            {
                ambient ??= new IxlaZo.Shared.Assistant.AmbientContext();
                ambient.ActiveSession = activeSession;
            }

            // The clash last opened via Show becomes the assistant's active clash.
            var pinnedCard = _presenter.FindCardByGuid(_lastViewedClashGuid);
            if (pinnedCard != null)
            {
                ambient ??= new IxlaZo.Shared.Assistant.AmbientContext();
                ambient.ActiveClash = new IxlaZo.Shared.Assistant.ClashEvidenceDto
                {
                    ClashId = pinnedCard.ClashId,
                    ClashGuid = pinnedCard.ClashGuid,
                    ClashNumber = pinnedCard.ClashNumber
                };
            }

            // Entitlement preflight: only an explicit no-subscription answer blocks; a failed check
            // proceeds and the server enforces.
            try
            {
                // A null API client makes this call throw, which lands in the catch, and the turn
                // then proceeds.
                var sub = await Global.ApiClient.CheckFeatureSubscription(FeatureName.AIClashAssistant);
                if (sub == null || !sub.HasValidSubscription)
                {
                    Logger.Warn("User does not have access to AI Clash Assistant feature");
                    MessageBox.Show(
                        LocalizationHelper.GetString("MainWindow_AccessDeniedMessage"),
                        LocalizationHelper.GetString("MainWindow_AccessDeniedTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error checking AIClashAssistant subscription; deferring to server-side enforcement");
            }

            // The user bubble is added only after the preflight, so a turn blocked for lack of a
            // subscription leaves nothing in the conversation.
            _presenter.BeginUserTurn(message, imageUrl, images);

            var request = new IxlaZo.Shared.Assistant.AssistantTurnRequest
            {
                Message = message,
                ImageUrl = imageUrl,
                Ambient = ambient,
                PinnedClashSetId = _scopedClashSetId,
                ClearPinnedClashSet = _clearScopeOnNextTurn,
                Images = images,
                ResponseLocale = System.Globalization.CultureInfo.CurrentUICulture.Name
            };
            // Reset only after its value has been copied into the request, so the clear is sent
            // with exactly one turn.
            _clearScopeOnNextTurn = false;

            // The session id is captured before the turn runs, so a conversation switch during the
            // turn does not redirect it.
            var sessionId = _assistantSessionId;
            // Task.Run moves the coordinator's network and tool work off the UI thread; the await
            // keeps IsTurnActive meaningful until the turn finishes.
            await Task.Run(() => _coordinator.RunTurnAsync(sessionId, request, System.Threading.CancellationToken.None));

            // Refresh server session metadata only.
            await chatViewModel.UpdateConversationTitle(null);
        }

        private void OnChoiceSelected(IxlaZo.Shared.Assistant.ChoiceOption option)
        {
            if (option == null) return;

            // A non-null ScopeClashSetId marks a scope chip: an empty id clears the scope, and a
            // value pins the set under the chip label and lists its first clashes. Otherwise a
            // non-empty Value becomes the next turn, and an option with neither is ignored.
            if (option.ScopeClashSetId != null)
            {
                // An empty scope id reverts to all clash sets.
                if (string.IsNullOrEmpty(option.ScopeClashSetId))
                {
                    ApplyScope(null, null);
                    return;
                }

                ApplyScope(option.ScopeClashSetId, option.Label);
                ShowFirstClashesAsync(option.ScopeClashSetId);
                return;
            }

            if (!string.IsNullOrEmpty(option.Value))
            {
                // The chip's value is sent verbatim as the next turn.
                _ = SendAssistantTurnAsync(option.Value, null);
            }
        }

        /// <summary>
        /// Opens a URL in the user's default browser, logging and surfacing a dialog on failure.
        /// </summary>
        private void OpenWebUrl(string url)
        {
            try
            {
                Logger.Debug("Opening URL: {Url}", url);
                // Used for the picker's matrix links; the card web link and the profile link open
                // URLs the same way in their own handlers.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to open URL {Url}", url);
                MessageBox.Show(LocalizationHelper.GetFormattedString("MainWindow_FailedToOpenBrowser", ex.Message), T("Error_Title", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The single place where the scope changes. It stores the id and name, raises the clear
        /// flag when the id is empty, drops the last viewed clash, updates the chip, and then
        /// either clears the session state or starts a session lookup for the new set.
        /// </summary>
        private void ApplyScope(string clashSetId, string name)
        {
            _scopedClashSetId = clashSetId;
            _scopedClashSetName = name;
            // Scope cleared: the next turn must tell the server to drop the persisted pin too.
            _clearScopeOnNextTurn = string.IsNullOrEmpty(clashSetId);
            // Dropping the last viewed clash stops a clash from the previous scope from grounding
            // the next turn or being linked to a capture.
            _lastViewedClashGuid = null;

            // With a set pinned and no known name, the chip falls back to the id; for example a
            // scope with id "x" and a null name shows "Focused: x".
            assistantChat.SetScopeChip(string.IsNullOrEmpty(clashSetId)
                ? T("Assistant_CodeBehind_AllClashSets", "All clash sets")
                : TFormat("Assistant_CodeBehind_FocusedClashSet", "Focused: {0}", name ?? clashSetId), !string.IsNullOrEmpty(clashSetId));

            if (string.IsNullOrEmpty(clashSetId))
            {
                _presenter.ClearSessionState();
                return;
            }
            // The lookup is started without being awaited. Its callbacks check _scopedClashSetId,
            // so a later scope change makes them no-ops.
            CheckSessionStateAsync(clashSetId);
        }

        /// <summary>
        /// Asks the server for the set's active coordination session. When there is one, its state
        /// goes to the presenter, the 20-second poll starts and the organization's auto-mark
        /// setting is resolved. When there is none, the session state is cleared and the earliest
        /// scheduled session, if any, is noted.
        /// </summary>
        private async Task CheckSessionStateAsync(string clashSetId)
        {
            try
            {
                // ConfigureAwait(false) means the code after each await runs on a pool thread, so
                // every presenter update goes through Dispatcher.InvokeAsync.
                var active = await Global.ApiClient.GetActiveCoordinationSessionAsync(clashSetId).ConfigureAwait(false);
                if (active != null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Lookup is async: a stale response must not stamp a newer scope.
                        if (_scopedClashSetId != clashSetId) return;
                        _presenter.ApplySessionState(new IxlaZo.Shared.Assistant.SessionStatusPayload
                        {
                            SessionId = active.Id,
                            Title = active.Title,
                            Status = active.Status,
                            StartedAt = active.StartedAt,
                            ReviewedCount = active.ReviewedCount,
                            ChangeCount = active.ChangeCount,
                            NoteCount = active.NoteCount
                        });
                        _presenter.ApplySessionActionItemCount(active.Id, active.ActionItemCount);
                        StartSessionPoll();
                    });
                    // Resolve the org's auto-mark-reviewed setting to arm the review capture.
                    ResolveAutoMarkAsync(clashSetId, active.Id, active.OrganizationId);
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_scopedClashSetId != clashSetId) return;
                        _presenter.ClearSessionState();
                    });

                    var sessions = await Global.ApiClient.GetCoordinationSessionsAsync(clashSetId).ConfigureAwait(false);
                    // Sessions with no scheduled start sort last through MaxValue. For example, of
                    // sessions starting at 10:00, at 14:00 and with no time, the 10:00 one is
                    // noted.
                    var nextScheduled = sessions?
                        .Where(s => string.Equals(s.Status, "Scheduled", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(s => s.ScheduledStart ?? DateTimeOffset.MaxValue)
                        .FirstOrDefault();

                    if (nextScheduled != null)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (_scopedClashSetId != clashSetId) return;
                            _presenter.NoteScheduledSession(nextScheduled.Id, nextScheduled.Title, nextScheduled.ScheduledStart);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Session awareness check failed");
            }
        }

        /// <summary>
        /// Ends the active session after a Yes/No confirmation. The ids are read before the dialog,
        /// so the calls afterwards target the session the user confirmed, even if the scope changes
        /// while the dialog is open.
        /// </summary>
        private async Task EndActiveSessionAsync()
        {
            var sessionId = _presenter.GetActiveSessionAmbient()?.SessionId;
            var setId = _scopedClashSetId;
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(setId))
                return;

            if (MessageBox.Show(T("Assistant_CodeBehind_EndSessionMessage", "End this coordination session? Meeting minutes will be generated."),
                    T("Assistant_CodeBehind_EndSessionTitle", "End session"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            bool ended;
            try
            {
                // A false result or an exception leaves all local state unchanged; the banner
                // still shows the session as active.
                ended = await Global.ApiClient.EndCoordinationSessionAsync(setId, sessionId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "End session failed");
                ended = false;
            }

            if (!ended) return;

            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // The session is reported as ended with its minutes pending; the presenter's
                    // handling of that payload decides what the user sees next.
                    _presenter.OnSessionEnded(new IxlaZo.Shared.Assistant.SessionEndedPayload
                    {
                        SessionId = sessionId,
                        ClashSetId = setId,
                        SummaryStatus = "Pending"
                    });
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Post-end UI update failed");
            }
        }

        /// <summary>
        /// The organization's setting arms the review capture only when it could be read and the
        /// scope is still the same set. A null value leaves the capture disarmed; otherwise the
        /// capture starts for the session and the dwell watch begins.
        /// </summary>
        private async Task ResolveAutoMarkAsync(string clashSetId, string sessionId, string orgId)
        {
            try
            {
                var autoMark = await Global.ApiClient.GetOrgAutoMarkReviewedAsync(orgId).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_scopedClashSetId != clashSetId) return;
                    if (!autoMark.HasValue)
                    {
                        Logger.Warn("Org auto-mark setting unavailable for {OrgId}; leaving review-capture disarmed", orgId);
                        return;
                    }
                    _reviewCapture.SessionStarted(sessionId, autoMark.Value);
                    StartDwellWatch();
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Resolve auto-mark failed");
            }
        }

        /// <summary>
        /// Notes the clash guid opened by a user action (Show), so the next turn can ground to it
        /// as the active clash, and marks it reviewed when the review capture says so.
        /// </summary>
        private void CaptureViewedClash(string clashGuid)
        {
            // A null or empty guid keeps the previous last viewed clash, but the guid is still
            // passed to ShouldMark.
            if (!string.IsNullOrEmpty(clashGuid))
                _lastViewedClashGuid = clashGuid;
            if (!_reviewCapture.ShouldMark(clashGuid))
                return;
            // Fire-and-forget; MarkReviewedBestEffortAsync logs its own failures.
            _ = MarkReviewedBestEffortAsync(clashGuid);
        }

        // Best-effort mark of a viewed clash as reviewed in the active session.
        private async Task MarkReviewedBestEffortAsync(string clashGuid)
        {
            try
            {
                var sessionId = _reviewCapture.ActiveSessionId;
                var setId = _scopedClashSetId;
                // Marking needs both an armed session and a scoped set; without either, the view
                // is not recorded.
                if (sessionId == null || string.IsNullOrEmpty(setId))
                    return;
                // The loaded card's clash id is used when the guid is shown in the conversation.
                // Otherwise a one-row query by guid within the scoped set resolves it, and an
                // unresolved guid is skipped.
                var resolvedClashId = _presenter.FindCardByGuid(clashGuid)?.ClashId;
                if (resolvedClashId == null)
                {
                    var body = new JObject
                    {
                        ["clashSetId"] = setId,
                        ["clashGuids"] = new JArray(clashGuid),
                        ["page"] = 1,
                        ["pageSize"] = 1
                    };
                    var response = await Task.Run(() =>
                        _transport.QueryClashCardsAsync(body, System.Threading.CancellationToken.None)
                    ).ConfigureAwait(false);
                    resolvedClashId = response?.Cards?.FirstOrDefault()?.ClashId;
                    if (resolvedClashId == null)
                        return;
                }
                // After a successful mark the session is polled at once, so the reviewed counter
                // on the banner updates without waiting for the 20-second tick.
                var marked = await Global.ApiClient
                    .SetSessionClashReviewedAsync(setId, sessionId, resolvedClashId, true)
                    .ConfigureAwait(false);
                // The session's live counters follow the mark.
                if (marked)
                    await PollActiveSessionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Review capture failed for guid {Guid}", clashGuid);
            }
        }

        /// <summary>
        /// Resolves the clash id of the last viewed clash in the scoped set: from the loaded cards
        /// first, else by querying the server. Returns null when it cannot be resolved.
        /// </summary>
        private async Task<string> ResolveContextClashIdBestEffort()
        {
            var guid = _lastViewedClashGuid;
            var setId = _scopedClashSetId;
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(setId))
                return null;
            try
            {
                // The presenter is read through the Dispatcher because callers can reach this
                // point on a pool thread, for example from a capture's send callback after
                // ConfigureAwait(false).
                var clashId = await Dispatcher.InvokeAsync(() => _presenter.FindCardByGuid(guid)?.ClashId);
                if (clashId != null)
                    return clashId;
                var body = new JObject
                {
                    ["clashSetId"] = setId,
                    ["clashGuids"] = new JArray(guid),
                    ["page"] = 1,
                    ["pageSize"] = 1
                };
                var response = await Task.Run(() =>
                    _transport.QueryClashCardsAsync(body, System.Threading.CancellationToken.None)
                ).ConfigureAwait(false);
                return response?.Cards?.FirstOrDefault()?.ClashId;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Resolve context clash id failed for guid {Guid}", guid);
                return null;
            }
        }

        /// <summary>
        /// Best-effort link of a capture into the active coordination session: uploads it as a
        /// session attachment and, when the decision names a clash, adds a clash note with it.
        /// </summary>
        private async Task AttachToSessionBestEffortAsync(byte[] pngBytes, string caption, bool edited, string knownContextClashId = null)
        {
            try
            {
                var sessionId = _reviewCapture.ActiveSessionId;
                var clashSetId = _scopedClashSetId;
                // A caller that already knows the clash, as the card capture does, skips the
                // lookup.
                var contextClashId = knownContextClashId ?? await ResolveContextClashIdBestEffort().ConfigureAwait(false);
                // SessionCapturePublisher.Decide chooses whether to attach at all, which
                // attachment kind to use, and whether a clash note is added along with the
                // attachment.
                var decision = IxlaZo.Shared.Assistant.SessionCapturePublisher.Decide(sessionId, edited, contextClashId, caption);
                // Nothing is uploaded without a scoped set, even when Decide allows the
                // attachment.
                if (!decision.Attach || string.IsNullOrEmpty(clashSetId))
                    return;
                var attachmentId = await Global.ApiClient.UploadSessionAttachmentAsync(
                    clashSetId, sessionId, pngBytes, decision.Kind).ConfigureAwait(false);
                if (attachmentId == null)
                {
                    Logger.Warn("Session attachment upload failed (chat copy is canonical)");
                    return;
                }
                // The note references the uploaded attachment by id. A successful note triggers an
                // immediate poll so that the note counter updates.
                if (decision.NoteClashId != null)
                {
                    var noted = await Global.ApiClient.AddSessionClashNoteAsync(
                        clashSetId, sessionId, decision.NoteClashId, decision.NoteText,
                        new List<string> { attachmentId }).ConfigureAwait(false);
                    if (noted)
                        await PollActiveSessionAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Session capture attach failed");
            }
        }

        /// <summary>
        /// Downloads images referenced by an assistant message and inlines them as data URIs.
        /// The bubble renders its text immediately; a failed download just leaves that image out.
        /// </summary>
        private async Task InlineChatImagesAsync(
            IxlaZo.Shared.Assistant.AssistantChatItem item, string rawMarkdown, IReadOnlyList<string> urls)
        {
            try
            {
                // Keyed case-insensitively by URL, matching the comparer of the shared cache.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var url in urls)
                {
                    // At most four images are inlined per message, and later URLs are skipped.
                    // Failed downloads never enter the map, so they do not count toward the limit.
                    if (map.Count >= ChatImageMaxPerMessage)
                        break;
                    string dataUri;
                    // The cache is static and shared by every instance. Only the lookup and the
                    // insert hold the lock, so the network wait never blocks other readers.
                    lock (ChatImageDataUriCache) ChatImageDataUriCache.TryGetValue(url, out dataUri);
                    // TryGetValue through the lock above; the await below must stay OUTSIDE the lock.
                    if (dataUri == null)
                    {
                        try
                        {
                            var response = await ChatImageHttp.GetAsync(url).ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode)
                                continue;
                            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            // Empty bodies and anything over 3 MiB (3,145,728 bytes) are skipped
                            // and left as they are in the message.
                            if (bytes == null || bytes.Length == 0 || bytes.Length > ChatImageMaxBytes)
                                continue;
                            var mediaType = response.Content.Headers.ContentType?.MediaType;
                            // A missing or non-image content type is labelled image/png so that
                            // the data URI stays renderable.
                            if (string.IsNullOrEmpty(mediaType) || !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                                mediaType = "image/png";
                            dataUri = "data:" + mediaType + ";base64," + Convert.ToBase64String(bytes);
                            lock (ChatImageDataUriCache)
                            {
                                // The cache stops growing at 100 entries. Images after that are
                                // still inlined, but they are downloaded again each time they
                                // appear.
                                if (ChatImageDataUriCache.Count < ChatImageCacheCap)
                                    ChatImageDataUriCache[url] = dataUri;
                            }
                        }
                        catch (Exception exDl)
                        {
                            Logger.Debug(exDl, "chat image download failed for {Url}", url);
                            continue;
                        }
                    }
                    map[url] = dataUri;
                }
                // When nothing could be inlined, the bubble keeps its text untouched.
                if (map.Count == 0)
                    return;
                // The inliner rewrites from the raw markdown rather than from the current text,
                // and the markdown is set on the UI thread because the item is bound to the view.
                await Dispatcher.InvokeAsync(() =>
                    item.Markdown = IxlaZo.Shared.Assistant.ChatImageInliner.Apply(rawMarkdown, map));
            }
            catch (Exception ex)
            {
                // Intentional best-effort: the bubble keeps its text on any failure.
                Logger.Warn(ex, "chat image inlining failed");
            }
        }

        /// <summary>
        /// Async void handler for a single card's workflow dropdown. It applies the change
        /// optimistically, sends it, and on failure restores the snapshot and shows an inline
        /// error. On success it adopts the server's rule-assignment state, counts the edit as a
        /// review of the clash and refreshes the session counters.
        /// </summary>
        private async void OnWorkflowFieldChanged(IxlaZo.Shared.Assistant.WorkflowFieldChange change)
        {
            if (change == null || change.Card == null) return;
            var card = change.Card;
            // Snapshot the previous values so a failed update rolls the dropdown back.
            var prevStatus = card.RecommendedStatus;
            var prevPriority = card.RecommendedPriority;
            var prevContact = card.RecommendedContact;
            // The rule-related fields are snapshotted as a group because a rule pick overwrites
            // all of them at once.
            var prev = new
            {
                Rule = card.MatchedRule,
                RuleUrl = card.MatchedRuleUrl,
                RuleId = card.MatchedRuleId,
                OverrideFields = card.MatchedRuleOverrideFields,
                AssignmentSource = card.MatchedRuleAssignmentSource,
                OverrideEvidence = card.MatchedRuleOverrideEvidence,
                RuleStale = card.MatchedRuleIsStale,
                RuleMissing = card.MatchedRuleIsMissing
            };
            var prevDue = card.DueDate;
            var ok = false;
            // Stays null when no server call is made, as with an empty due date, so nothing
            // authoritative is applied.
            IxlaZo.Shared.ApiClient.MatchedRuleResult authoritative = null;
            var setId = card.ClashSetId;
            var clashId = card.ClashId;
            try
            {
                // An unrecognised field name matches no branch: ok stays false and the user sees
                // the error without any value being rolled back.
                if (change.Field == "status")
                {
                    card.RecommendedStatus = change.Option; // optimistic
                    authoritative = await Global.ApiClient.SetRecommendedStatusAsync(
                        setId, clashId, change.Option.Id);
                    ok = authoritative.Success;
                }
                else if (change.Field == "priority")
                {
                    card.RecommendedPriority = change.Option;
                    authoritative = await Global.ApiClient.SetRecommendedPriorityAsync(
                        setId, clashId, change.Option.Id);
                    ok = authoritative.Success;
                }
                else if (change.Field == "contact")
                {
                    card.RecommendedContact = change.Contact;
                    authoritative = await Global.ApiClient.SetClashContactAsync(
                        setId, clashId,
                        change.Contact.Id, change.Contact.Name, change.Contact.Email);
                    ok = authoritative.Success;
                }
                else if (change.Field == "dueDate")
                {
                    // A cleared due date is never sent: ok stays false, the previous date is
                    // restored and the error is shown.
                    if (!change.DueDate.HasValue) { ok = false; }
                    else
                    {
                        card.DueDate = change.DueDate;
                        authoritative = await Global.ApiClient.SetDueDateAsync(setId, clashId, change.DueDate.Value);
                        ok = authoritative.Success;
                    }
                }
                else if (change.Field == "rule")
                {
                    // Picking a rule fills the workflow from the rule's defaults; mirror that locally.
                    card.MatchedRule = change.Rule?.Label;
                    // A null rule clears the name, id, URL and the three recommended values on the
                    // card before the server answers.
                    card.MatchedRuleId = change.Rule?.Id;
                    card.MatchedRuleUrl = change.Rule?.WebUrl;
                    card.RecommendedStatus = change.Rule?.DefaultStatus;
                    card.RecommendedPriority = change.Rule?.DefaultPriority;
                    card.RecommendedContact = change.Rule?.Contact;
                    // The due date is local today plus the rule's days; for example, 14 days
                    // picked on the 3rd gives the 17th. A due date the server reports as known
                    // then replaces this estimate.
                    if (change.Rule?.DueDays != null)
                        card.DueDate = System.DateTimeOffset.Now.Date.AddDays(change.Rule.DueDays.Value);
                    var response = await Global.ApiClient.SetMatchedRuleAsync(setId, clashId, change.Rule?.Id, false);
                    authoritative = response;
                    ok = response.Success;
                    if (ok && response.DueDateKnown)
                        card.DueDate = response.DueDate;
                }
                else if (change.Field == "restoreRuleValues")
                {
                    // Re-applies the card's current rule with the last argument set to true. On
                    // success the card takes the server's status, priority, contact and, when
                    // known, due date.
                    var response = await Global.ApiClient.SetMatchedRuleAsync(setId, clashId, card.MatchedRuleId, true);
                    authoritative = response;
                    ok = response.Success;
                    if (ok && response.DueDateKnown)
                        card.DueDate = response.DueDate;
                    if (ok)
                    {
                        card.RecommendedStatus = response.RecommendedStatus;
                        card.RecommendedPriority = response.RecommendedPriority;
                        card.RecommendedContact = response.RecommendedContact;
                    }
                }
            }
            catch (Exception ex) { Logger.Warn(ex, "workflow field update failed"); }
            // Only the field that was being edited is rolled back; a rule change restores every
            // rule-driven field together with the assignment metadata.
            if (!ok)
            {
                // Roll back the dropdown and surface the failure.
                if (change.Field == "status") card.RecommendedStatus = prevStatus;
                else if (change.Field == "priority") card.RecommendedPriority = prevPriority;
                else if (change.Field == "contact") card.RecommendedContact = prevContact;
                else if (change.Field == "dueDate") card.DueDate = prevDue;
                else if (change.Field == "rule")
                {
                    card.MatchedRule = prev.Rule;
                    card.MatchedRuleId = prev.RuleId;
                    card.MatchedRuleUrl = prev.RuleUrl;
                    card.RecommendedStatus = prevStatus;
                    card.RecommendedPriority = prevPriority;
                    card.RecommendedContact = prevContact;
                    card.DueDate = prevDue;
                    card.MatchedRuleAssignmentSource = prev.AssignmentSource;
                    card.MatchedRuleOverrideFields = prev.OverrideFields;
                    card.MatchedRuleOverrideEvidence = prev.OverrideEvidence;
                    card.MatchedRuleIsStale = prev.RuleStale;
                    card.MatchedRuleIsMissing = prev.RuleMissing;
                }
                assistantChat.ShowInlineError(T("Assistant_CodeBehind_SaveChangeFailed", "Couldn't save the change — please try again."));
            }
            else
            {
                // The server's assignment source, override fields and stale or missing flags
                // overwrite the local guesses made before the call.
                if (authoritative != null)
                    ApplyMatchedRuleState(card, authoritative);
                CaptureViewedClash(card.ClashGuid);
                await PollActiveSessionAsync();
            }
        }

        private static void ApplyMatchedRuleState(IxlaZo.Shared.Assistant.ClashCardItem card, IxlaZo.Shared.ApiClient.MatchedRuleResult state)
        {
            card.MatchedRuleAssignmentSource = state.MatchedRuleAssignmentSource;
            card.MatchedRuleOverrideEvidence = state.MatchedRuleOverrideEvidence;
            // A null override list becomes empty, so bindings never see null.
            card.MatchedRuleOverrideFields = state.MatchedRuleOverrideFields ?? new List<string>();
            card.MatchedRuleIsStale = state.MatchedRuleIsStale;
            card.MatchedRuleIsMissing = state.MatchedRuleIsMissing;
        }

        /// <summary>
        /// Async void handler for a bulk edit of the selected cards in one list. Only cards the
        /// server reports as updated receive the new value, any failures are counted in an inline
        /// error, and updated cards are refetched before the session counters are polled.
        /// </summary>
        private async void OnBulkFieldChanged(IxlaZo.Shared.Assistant.BulkFieldChange change)
        {
            if (change == null || change.List == null) return;
            var selected = new List<IxlaZo.Shared.Assistant.ClashCardItem>();
            foreach (var c in change.List.Cards)
                if (c.IsSelected) selected.Add(c);
            if (selected.Count == 0) return;
            var ids = selected.Select(c => c.ClashId).ToArray();
            // Option edits send the option id and contact edits send the contact id; the full
            // contact is sent as well.
            var optionId = change.Option?.Id ?? change.Contact?.Id;
            // Write-set ownership: a re-homed list carries its resolved set; otherwise the
            // selection's card set.
            var setId = !string.IsNullOrEmpty(change.List.ResolvedClashSetId) ? change.List.ResolvedClashSetId
                : (selected.Count > 0 ? selected[0].ClashSetId : null);
            BulkResult result = null;
            try
            {
                result = await Global.ApiClient.BulkSetRecommendedAsync(setId, ids, change.Field, optionId, change.Contact);
            }
            catch (Exception ex) { Logger.Warn(ex, "bulk update failed"); }
            // A null result, from an exception or from the client itself, changes no card and
            // keeps the selection.
            if (result == null)
            {
                assistantChat.ShowInlineError(T("Assistant_CodeBehind_BulkUpdateFailed", "Bulk update failed — please try again."));
                return;
            }
            // For example, with 5 cards selected, 4 in Updated and 1 in FailedIds, four cards
            // change and the error reads "1 clash(es) couldn't be updated."
            var updated = new HashSet<string>(result.Updated);
            foreach (var card in selected.Where(c => updated.Contains(c.ClashId)))
            {
                if (change.Field == "status") card.RecommendedStatus = change.Option;
                else if (change.Field == "priority") card.RecommendedPriority = change.Option;
                else if (change.Field == "contact") card.RecommendedContact = change.Contact;
                // Each updated card counts as a viewed clash and may be marked as reviewed.
                CaptureViewedClash(card.ClashGuid);
            }
            // The selection is kept when the change asks for it, so the user can make further bulk
            // edits on the same set.
            if (!change.KeepSelection)
                change.List.ClearSelection();
            if (result.FailedIds.Count > 0)
                assistantChat.ShowInlineError(TFormat("Assistant_CodeBehind_ClashesUpdateFailed", "{0} clash(es) couldn't be updated.", result.FailedIds.Count));
            // Refetch the changed cards and the session activity.
            if (updated.Count > 0)
            {
                // Refetching replaces the optimistic values with the server's state, including
                // fields the bulk write changed as a side effect.
                if (!await RefreshCardsAsync(change.List))
                    assistantChat.ShowInlineError(T("Assistant_CodeBehind_SaveChangeFailed", "Couldn't refresh the changed clashes — please try again."));
                await PollActiveSessionAsync();
            }
        }

        /// <summary>
        /// Sends one toggle request per card, in sequence. A card whose request succeeds takes the
        /// requested lock state; every other card is counted, and a single error reports the count,
        /// for example "2 clash(es) couldn't be locked."
        /// </summary>
        private async Task OnAnalysisLockToggleRequested(IxlaZo.Shared.Assistant.AnalysisLockToggleRequest req)
        {
            if (req == null || req.Cards == null || req.Cards.Count == 0) return;
            int failed = 0;
            foreach (var card in req.Cards)
            {
                bool ok = false;
                try { ok = await Global.ApiClient.ToggleClashUserModifiedAsync(card.ClashSetId, card.ClashId); }
                catch (Exception ex) { Logger.Warn(ex, "analysis-lock toggle failed for clash {ClashId}", card.ClashId); }
                // The server call toggles rather than sets, so the local flag is written from the
                // requested target, not read back from the server.
                if (ok) card.UserModified = req.TargetLocked; else failed++;
            }
            if (failed > 0)
                assistantChat.ShowInlineError(req.TargetLocked
                    ? TFormat("Assistant_CodeBehind_ClashesLockFailed", "{0} clash(es) couldn't be locked.", failed)
                    : TFormat("Assistant_CodeBehind_ClashesUnlockFailed", "{0} clash(es) couldn't be unlocked.", failed));
        }

        /// <summary>
        /// Sets the closed state per card, in sequence. Successful cards show the target state, and
        /// a failure count such as "1 clash(es) couldn't be reopened." is reported once at the end.
        /// </summary>
        private async Task OnCloseToggleRequested(IxlaZo.Shared.Assistant.CloseToggleRequest req)
        {
            if (req == null || req.Cards == null || req.Cards.Count == 0) return;
            int failed = 0;
            foreach (var card in req.Cards)
            {
                bool ok = false;
                try { ok = await Global.ApiClient.SetClashClosedAsync(card.ClashSetId, card.ClashId, req.TargetClosed); }
                catch (Exception ex) { Logger.Warn(ex, "close toggle failed for clash {ClashId}", card.ClashId); }
                if (ok) card.IsClosed = req.TargetClosed; else failed++;
            }
            if (failed > 0)
                assistantChat.ShowInlineError(req.TargetClosed
                    ? TFormat("Assistant_CodeBehind_ClashesCloseFailed", "{0} clash(es) couldn't be closed.", failed)
                    : TFormat("Assistant_CodeBehind_ClashesReopenFailed", "{0} clash(es) couldn't be reopened.", failed));
        }

        /// <summary>
        /// Blank text is ignored. The comment appears at once under the user's name, and it is
        /// removed again if the server rejects it.
        /// </summary>
        private async void OnAddCommentRequested(IxlaZo.Shared.Assistant.CommentAdd add)
        {
            if (add == null || add.Card == null || string.IsNullOrWhiteSpace(add.Text)) return;
            var card = add.Card;
            var optimistic = new IxlaZo.Shared.Assistant.CommentDto
            {
                AuthorName = Global.UserFullName,
                Text = add.Text,
                CreatedAt = DateTimeOffset.Now
            };
            card.Comments.Add(optimistic);
            card.CommentCount = card.CommentCount + 1;
            bool ok = false;
            try { ok = await Global.ApiClient.AddClashCommentAsync(card.ClashSetId, card.ClashId, add.Text); }
            catch (Exception ex) { Logger.Warn(ex, "add comment failed"); }
            if (!ok)
            {
                card.Comments.Remove(optimistic);
                // Math.Max keeps the count from going below zero if it changed while the request
                // was running.
                card.CommentCount = Math.Max(0, card.CommentCount - 1);
                assistantChat.ShowInlineError(T("Assistant_CodeBehind_AddCommentFailed", "Couldn't add the comment — please try again."));
            }
            else
            {
                // A comment counts as a review of the clash, like every other card write.
                CaptureViewedClash(card.ClashGuid);
                await PollActiveSessionAsync();
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Copy button clicked");
        }

        private void addFileButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Add file button clicked");
        }

        // Start a fresh conversation: clear the presenter, the scope and the session id, then reopen the picker.
        private async void newChatButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("New chat button clicked");
            // Clearing CurrentSessionId does not reset the assistant session id, because the
            // PropertyChanged handler ignores empty ids; a fresh guid is assigned explicitly next.
            chatViewModel.CurrentSessionId = string.Empty;
            _presenter.Reset();
            _assistantSessionId = Guid.NewGuid().ToString();
            // Applied after the presenter reset, so the session state is cleared and the next turn
            // tells the server to drop any pinned set.
            ApplyScope(null, null);
            await chatViewModel.InitializeChat();
            _ = ShowClashSetPickerAsync();
        }

        private void historicalConversationListBox_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            Logger.Debug("Historical conversation list updated");
        }

        private void BoundImage_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Logger.Debug("Bound image double clicked");
        }

        private void BoundImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click that lands on a message with a non-blank ClashGuid detail shows
            // the guid; single clicks do nothing.
            if (e.ClickCount == 2)
            {
                var message = (sender as FrameworkElement)?.DataContext as IxlaZo.Shared.Models.Message;
                if (message != null && message.AdditionalDetails != null
                    && message.AdditionalDetails.TryGetValue("ClashGuid", out var clashGuid)
                    && !string.IsNullOrWhiteSpace(clashGuid))
                {
                    Logger.Debug("Double-click detected with clash GUID: {ClashGuid}", clashGuid);
                    MessageBox.Show(TFormat("Assistant_CodeBehind_ClashGuidDetected", "Double-click detected with valid ClashGuid: {0}", clashGuid));
                }
            }
        }

        // Clicking a message image jumps to the clash viewpoint it belongs to.
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string clashGuid = string.Empty;
                if (sender is FrameworkElement element && element.DataContext != null)
                {
                    clashGuid = GetClashGuidFromDataContext(element.DataContext);
                    if (!string.IsNullOrWhiteSpace(clashGuid))
                    {
                        Logger.Debug("Setting viewpoint for clash GUID: {ClashGuid}", clashGuid);
                        NavMethods.SetViewPoint(clashGuid, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error handling image click");
            }
        }

        /// <summary>
        /// Only image comment and image-only messages carry a clash guid; every other data context
        /// yields an empty string, and the click then does nothing.
        /// </summary>
        private string GetClashGuidFromDataContext(object dataContext)
        {
            if (dataContext is IxlaZo.Chat.Models.Messages.ImageCommentMessage commentMessage)
                return TryGetClashGuid(commentMessage.AdditionalDetails);
            if (dataContext is IxlaZo.Chat.Models.Messages.ImageOnlyMessage imageMessage)
                return TryGetClashGuid(imageMessage.AdditionalDetails);
            return string.Empty;
        }

        private string TryGetClashGuid(Dictionary<string, string> additionalDetails)
        {
            // A null dictionary, a missing key or a blank value all yield an empty string.
            if (additionalDetails != null && additionalDetails.TryGetValue("ClashGuid", out var clashGuid)
                && !string.IsNullOrWhiteSpace(clashGuid))
                return clashGuid;
            return string.Empty;
        }

        private void UserProfile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var url = ApiEndpoints.WebBaseUrl + "/my/profile";
            try
            {
                Logger.Debug("Opening user profile URL: {Url}", url);
                // The profile page opens in the default browser; a failure is logged and shown in
                // an error dialog.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to open user profile URL");
                MessageBox.Show(LocalizationHelper.GetFormattedString("MainWindow_FailedToOpenBrowser", ex.Message), T("Error_Title", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // The card capture button opens the markup editor over the active Navisworks viewpoint;
        // on send it uploads the PNG as an attachment of that clash.
        private async Task CaptureMarkupForCardAsync(IxlaZo.Shared.Assistant.ClashCardItem card)
        {
            // A card needs both its clash id and its set id, because the upload targets that
            // clash.
            if (card == null || string.IsNullOrEmpty(card.ClashId) || string.IsNullOrEmpty(card.ClashSetId))
                return;
            // Captures are refused while a turn is running, as with the toolbar capture.
            if (_coordinator.IsTurnActive)
            {
                Logger.Debug("Card capture requested while a turn is active; ignoring");
                return;
            }
            if (!NavMethods.CheckNavDocExist())
                return;
            try
            {
                // Only the image part of the captured tuple is used; a null image ends the flow
                // without opening the editor.
                var viewpointImage = _sessionContext.CaptureActiveViewImage().Item1;
                if (viewpointImage == null)
                    return;
                var addImageWindow = new AddImageWindow(viewpointImage)
                {
                    OnSendAsync = async (bytes, caption, edited) =>
                    {
                        // The send callback returns false when the decision declines to attach or
                        // the upload returns no id, and true once the attachment has been added to
                        // the card.
                        var captionDecision = IxlaZo.Shared.Assistant.ClashCapturePublisher.Decide(
                            card.ClashId, edited, caption);
                        if (!captionDecision.Attach)
                            return false;
                        // The active session id, which can be null, goes along with the clash
                        // attachment upload.
                        var markCaptureAttachmentId = await Global.ApiClient.UploadClashAttachmentAsync(
                            card.ClashSetId, card.ClashId, bytes, captionDecision.Kind, captionDecision.Caption, _reviewCapture.ActiveSessionId).ConfigureAwait(false);
                        if (markCaptureAttachmentId == null)
                            return false;
                        // A capture taken while a session is active is also linked into the session.
                        AttachToSessionBestEffortAsync(bytes, caption, edited, card.ClashId);
                        // The lambda resumed on a pool thread after ConfigureAwait(false), and the
                        // card's attachment list is bound to the view, so the add is marshalled to
                        // the UI thread.
                        await Dispatcher.InvokeAsync(() => card.Attachments.Add(
                            new IxlaZo.Shared.Assistant.CardAttachmentItem { Id = markCaptureAttachmentId, Caption = captionDecision.Caption, Bytes = bytes }));
                        return true;
                    }
                };
                addImageWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Card capture flow failed for clash {ClashId}", card.ClashId);
            }
        }

        /// <summary>
        /// Dwell capture: while a review session is active, the currently selected clash is
        /// observed every second and marked reviewed once the review capture says it is due.
        /// </summary>
        private void StartDwellWatch()
        {
            // Starting is idempotent: a running timer is kept, so repeated arming does not stack
            // ticks.
            if (_dwellTimer != null) return;
            _dwellTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _dwellTimer.Tick += (_, __) =>
            {
                try
                {
                    // The timer stops itself once the review capture no longer has a session.
                    if (_reviewCapture.ActiveSessionId == null)
                    {
                        StopDwellWatch();
                        return;
                    }
                    string guid = null;
                    // A failed read counts as no selected clash, which is passed on as null.
                    try { guid = NavMethods.GetSelectedClashTest(); } catch { }
                    // ObserveActiveClash returns a guid once that clash has been selected long
                    // enough to be due for marking; otherwise it returns null.
                    var due = _reviewCapture.ObserveActiveClash(guid, DateTimeOffset.UtcNow);
                    if (due != null)
                        _ = MarkReviewedBestEffortAsync(due);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Dwell watch tick failed");
                }
            };
            _dwellTimer.Start();
        }

        private void StopDwellWatch()
        {
            _dwellTimer?.Stop();
            _dwellTimer = null;
        }

        /// <summary>
        /// Session live-state: poll the active session every 20s while a scoped set has one, so
        /// the session banner and counters track the server.
        /// </summary>
        private void StartSessionPoll()
        {
            // Idempotent, so CheckSessionStateAsync and Loaded can both call it without doubling
            // the polling.
            if (_sessionPollTimer != null)
                return;
            _sessionPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // Each tick discards the task; PollActiveSessionAsync catches and logs its own
            // failures.
            _sessionPollTimer.Tick += (_, __) => PollActiveSessionAsync();
            _sessionPollTimer.Start();
        }

        private void StopSessionPoll()
        {
            _sessionPollTimer?.Stop();
            _sessionPollTimer = null;
        }

        private async Task PollActiveSessionAsync()
        {
            try
            {
                // Polling needs both a scoped set and a session the presenter still treats as
                // active.
                var setId = _scopedClashSetId;
                if (string.IsNullOrEmpty(setId))
                    return;
                var expected = _presenter.GetActiveSessionAmbient();
                if (expected == null || string.IsNullOrEmpty(expected.SessionId))
                    return;
                // No active session while one is expected: the expected session is fetched to see
                // whether it has ended.
                var active = await Global.ApiClient.GetActiveCoordinationSessionAsync(setId).ConfigureAwait(false);
                if (active == null)
                {
                    var completed = await Global.ApiClient
                        .GetCoordinationSessionAsync(setId, expected.SessionId)
                        .ConfigureAwait(false);
                    // Only a session the server reports as Ended is reconciled. A missing record
                    // or any other status leaves the local state until the next tick.
                    if (completed == null
                        || !string.Equals(completed.Status, "Ended", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    Logger.Info(
                        "Coordination session {SessionId} ended outside Navisworks; reconciling local state",
                        expected.SessionId);
                    // OnSessionEndedIfActive applies the end only if that session is still the
                    // active one.
                    _presenter.OnSessionEndedIfActive(new IxlaZo.Shared.Assistant.SessionEndedPayload
                    {
                        SessionId = expected.SessionId,
                        ClashSetId = completed.ClashSetId ?? setId,
                        SummaryStatus = completed.SummaryStatus
                    });
                    return;
                }
                // The presenter update goes through the Dispatcher and is skipped when the scope
                // changed during the request.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_scopedClashSetId != setId) return; // Lookup is async — never stamp a stale scope.
                    _presenter.ApplySessionState(new IxlaZo.Shared.Assistant.SessionStatusPayload
                    {
                        SessionId = active.Id,
                        Title = active.Title,
                        Status = active.Status,
                        StartedAt = active.StartedAt,
                        ReviewedCount = active.ReviewedCount,
                        ChangeCount = active.ChangeCount,
                        NoteCount = active.NoteCount
                    });
                    _presenter.ApplySessionActionItemCount(active.Id, active.ActionItemCount);
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Session poll tick failed");
            }
        }

        /// <summary>
        /// Needs an active session and a scoped set. The full session record is fetched and shown
        /// in a modal activity window; a missing record shows nothing.
        /// </summary>
        private async Task ShowSessionDetailsAsync()
        {
            var session = _presenter.GetActiveSessionAmbient();
            var set = _scopedClashSetId;
            if (session == null || string.IsNullOrEmpty(set))
                return;
            try
            {
                var detail = await Global.ApiClient.GetCoordinationSessionAsync(set, session.SessionId).ConfigureAwait(false);
                if (detail == null) return;
                // The window is created on the UI thread because the fetch resumed on a pool
                // thread.
                await Dispatcher.InvokeAsync(() => new SessionActivityWindow(detail)
                {
                    // A child of the current host window, centered over it.
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Load session activity details failed");
            }
        }

        /// <summary>
        /// Shows the welcome block on an empty conversation, then an in-place clash-set picker card
        /// and loads the user's clash sets into it.
        /// </summary>
        private async Task ShowClashSetPickerAsync()
        {
            // The same access check as at startup, so New chat while signed out or offline adds no
            // picker.
            if (!IxlaZo.Shared.Assistant.ChatRemoteAccessPolicy.CanLoadRemoteData(Global.IsLoggedIn, Global.IsOfflineSession, Global.ApiClient != null))
            {
                Logger.Debug("Skipping clash-set picker because no authenticated online API client is available");
                return;
            }
            // Guards against a second picker being added while one is still loading; the finally
            // clears the flag even if loading throws.
            if (_pickerInFlight) return;
            _pickerInFlight = true;
            try
            {
                // The welcome block with its starter prompts appears only in an empty
                // conversation.
                if (_presenter.Items.Count == 0)
                {
                    var welcome = new IxlaZo.Shared.Assistant.WelcomeChatItem
                    {
                        Title = T("Assistant_CodeBehind_WelcomeTitle", "Hi — I'm Wise"),
                        Body = T("Assistant_CodeBehind_WelcomeBody", "Your LorleVan assistant. Ask about your published clashes in plain language, create and analyze clash matrices, update statuses and assignments, or organize filtered sets.")
                    };
                    welcome.StarterPrompts.Add(T("Assistant_CodeBehind_StarterCapabilities", "What can you do?"));
                    welcome.StarterPrompts.Add(T("Assistant_CodeBehind_StarterOverview", "Give me an overview of my clash sets"));
                    welcome.StarterPrompts.Add(T("Assistant_CodeBehind_StarterMatrices", "How do clash matrices work?"));
                    _presenter.ShowWelcome(welcome);
                }

                var item = new IxlaZo.Shared.Assistant.ClashSetPickerItem
                {
                    Prompt = T("Assistant_CodeBehind_ScopePickerPrompt", "Focus this conversation on a clash set? (optional)"),
                    IsLoading = true
                };
                // The card is shown in its loading state first and filled in place once the rows
                // arrive.
                _presenter.ShowClashSetPicker(item);
                await LoadClashSetPickerRowsAsync(item);
            }
            finally { _pickerInFlight = false; }
        }

        /// <summary>
        /// Loads clash-set rows into the given picker card. Called from <see cref="ShowClashSetPickerAsync"/>
        /// on open and from the card's Refresh.
        /// </summary>
        private async Task LoadClashSetPickerRowsAsync(IxlaZo.Shared.Assistant.ClashSetPickerItem item)
        {
            if (item == null)
                return;
            var apiClient = Global.ApiClient;
            // Signed out or offline: the card gets the sign-in message and no rows, so it does not
            // stay stuck loading.
            if (!IxlaZo.Shared.Assistant.ChatRemoteAccessPolicy.CanLoadRemoteData(
                    Global.IsLoggedIn, Global.IsOfflineSession, apiClient != null))
            {
                item.EmptyText = T("Assistant_CodeBehind_SignInForClashSets", "Sign in to load your clash sets.");
                item.SetRows(new List<IxlaZo.Shared.Assistant.ClashSetPickerRow>());
                return;
            }
            item.EmptyText = null;
            item.IsLoading = true;
            try
            {
                var (sets, ok) = await apiClient.GetAllClashSetsAsync();
                if (!ok || sets == null || sets.Count == 0)
                {
                    // A successful call with no sets gets the publish hint, while a failed call
                    // gets the connection message; both leave the card with no rows.
                    item.EmptyText = ok
                        ? T("Assistant_CodeBehind_NoPublishedClashSets", "No published clash sets yet. Publish a clash test from the LorleVan ribbon in Navisworks and it will appear here — or just ask me a question below.")
                        : T("Assistant_CodeBehind_ClashSetsLoadFailed", "Couldn't load your clash sets — check your connection, then reopen the picker from the target chip above.");
                    item.SetRows(new List<IxlaZo.Shared.Assistant.ClashSetPickerRow>());
                    return;
                }

                // Project names (projectId → name) are best-effort only: any failure leaves
                // the rows without project names.
                var projectNames = new Dictionary<string, string>();
                try
                {
                    // Projects are fetched only when at least one set has a project id.
                    if (sets.Any(s => !string.IsNullOrEmpty(s.ProjectId)))
                    {
                        var projects = await apiClient.GetProjectsAsync();
                        if (projects != null)
                        {
                            foreach (var p in projects)
                            {
                                if (!string.IsNullOrEmpty(p.Id) && !string.IsNullOrEmpty(p.Name))
                                    projectNames[p.Id] = p.Name;
                            }
                        }
                    }
                }
                catch (Exception namesEx)
                {
                    Logger.Debug(namesEx, "Project name lookup for the scope picker failed");
                }

                // One timestamp for the whole list, so the relative times in the rows all agree.
                var now = DateTimeOffset.UtcNow;
                var rows = new List<IxlaZo.Shared.Assistant.ClashSetPickerRow>();
                foreach (var s in sets)
                {
                    // Fills the guid-to-name cache that scope restore and export naming read; a
                    // later load overwrites names for the same ids.
                    _clashSetNames[s.Id] = s.Name;
                    string projectName = null;
                    if (!string.IsNullOrEmpty(s.ProjectId))
                        projectNames.TryGetValue(s.ProjectId, out projectName);
                    // Whether a matrix exists shapes the analysis text, and the matrix id drives
                    // the row's open and create matrix actions.
                    var hasMatrix = !string.IsNullOrEmpty(s.ClashPriorityAssignmentMatrixId);
                    rows.Add(new IxlaZo.Shared.Assistant.ClashSetPickerRow
                    {
                        Id = s.Id,
                        Name = s.Name,
                        ProjectName = projectName,
                        MatrixId = s.ClashPriorityAssignmentMatrixId,
                        MatrixName = s.MatrixName,
                        AnalysisText = IxlaZo.Shared.Assistant.ClashSetPickerRow.BuildAnalysisText(s.AnalysisStatus, hasMatrix),
                        DetailText = IxlaZo.Shared.Assistant.ClashSetPickerRow.BuildDetailText(
                            s.ClashCount, s.ClashTestGuids?.Count ?? 0, s.LastUpdated, s.SharedWithUserCount, projectName, now)
                    });
                }
                item.SetRows(rows);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to load clash sets for the scope picker");
                item.EmptyText = T("Assistant_CodeBehind_ClashSetsLoadFailed", "Couldn't load your clash sets — check your connection, then reopen the picker from the target chip above.");
                item.SetRows(new List<IxlaZo.Shared.Assistant.ClashSetPickerRow>());
            }
        }

        // =====================================================================
        // Ambient selection context → server context{}
        // =====================================================================

        private IxlaZo.Shared.Assistant.AmbientContext BuildAmbientContext()
        {
            try
            {
                // With the selection excluded, the method returns null and sends no model files
                // either.
                if (!assistantChat.IncludeSelection)
                    return null;

                ModelItemCollection selected = NavMethods.GetSelectedModelItems();
                int selectedCount = selected?.Count ?? 0;

                var modelFiles = new List<string>();
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc != null)
                {
                    foreach (Model m in doc.Models)
                    {
                        // The source file name is preferred, then the file name; a model with
                        // neither adds an empty string.
                        modelFiles.Add(Path.GetFileName(m.SourceFileName ?? m.FileName ?? ""));
                    }
                }

                // Reading the context also refreshes the chip, so it shows the count that is
                // actually sent.
                assistantChat.UpdateSelectionChip(TFormat("Assistant_CodeBehind_SelectionCount", "Selection: {0} item(s)", selectedCount));

                // SelectionCount is null when no selection collection could be read, while the
                // chip shows 0 in that case.
                return new IxlaZo.Shared.Assistant.AmbientContext
                {
                    SelectionCount = selected != null ? (int?)selected.Count : null,
                    ModelFileNames = modelFiles
                };
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to read ambient selection context");
                return null;
            }
        }

        /// <summary>
        /// Runs on every Loaded, including when the pane is reopened. It re-attaches the Navisworks
        /// hooks, refreshes the chip, and restarts polling for a session that is still active.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            chatViewModel?.Activate();
            // Follow active-document switches, then refresh the selection chip now.
            if (!_activeDocumentHooked)
            {
                try
                {
                    // ActiveDocumentChanged is a static event; Unloaded removes this handler so
                    // that a closed pane does not keep receiving it.
                    Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
                    _activeDocumentHooked = true;
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Could not subscribe to ActiveDocumentChanged");
                }
            }
            HookSelectionChanged();
            RefreshSelectionChip();
            // Resume live session updates across a pane close/reopen while a session is still active.
            var activeSession = _presenter?.GetActiveSessionAmbient();
            // The poll resumes for any active session, but the dwell watch resumes only when the
            // review capture is armed for that same session.
            if (activeSession != null)
            {
                StartSessionPoll();
                if (string.Equals(
                        _reviewCapture.ActiveSessionId,
                        activeSession.SessionId,
                        StringComparison.Ordinal))
                {
                    StartDwellWatch();
                }
            }
        }

        /// <summary>
        /// Reverses Loaded: the hooks are removed and both timers stop. The presenter and the
        /// review capture keep their state, so Loaded can resume them.
        /// </summary>
        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            UnhookSelectionChanged();
            if (_activeDocumentHooked)
            {
                try { Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged; }
                catch (Exception ex) { Logger.Debug(ex, "Could not unsubscribe from ActiveDocumentChanged"); }
                _activeDocumentHooked = false;
            }
            StopDwellWatch();
            // Pane-local polling timers do not outlive their UI surface; Loaded restarts them.
            StopSessionPoll();
            chatViewModel?.Deactivate();
        }

        private void RefreshSelectionChip()
        {
            try
            {
                // While the selection is excluded, the chip shows the not-included text instead of
                // a count.
                if (!assistantChat.IncludeSelection)
                {
                    assistantChat.UpdateSelectionChip(T("Assistant_CodeBehind_SelectionNotIncluded", "Selection: not included"));
                    return;
                }
                ModelItemCollection selected = NavMethods.GetSelectedModelItems();
                int count = selected?.Count ?? 0;
                assistantChat.UpdateSelectionChip(TFormat("Assistant_CodeBehind_SelectionCount", "Selection: {0} item(s)", count));
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Failed to refresh selection chip");
            }
        }

        /// <summary>
        /// Hooks Document.CurrentSelection.Changed for the active document so the selection chip
        /// follows the live selection.
        /// </summary>
        private void HookSelectionChanged()
        {
            // Hooks only the document that is active right now; OnActiveDocumentChanged moves the
            // hook when the user switches documents.
            if (_selectionHooked) return;
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc?.CurrentSelection == null) return;
                doc.CurrentSelection.Changed += CurrentSelection_Changed;
                _selectionDocument = doc;
                _selectionHooked = true;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Could not hook CurrentSelection.Changed");
            }
        }

        private void UnhookSelectionChanged()
        {
            // The flags are cleared even if the unsubscribe throws, so a later hook can start
            // fresh.
            if (!_selectionHooked) return;
            try
            {
                var doc = _selectionDocument;
                if (doc?.CurrentSelection != null)
                    doc.CurrentSelection.Changed -= CurrentSelection_Changed;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Could not unhook CurrentSelection.Changed");
            }
            _selectionDocument = null;
            _selectionHooked = false;
        }

        private void CurrentSelection_Changed(object sender, EventArgs e)
        {
            RefreshSelectionChip();
        }

        /// <summary>
        /// The handler moves from the old document to the new one, and the chip is refreshed to
        /// show the new document's selection.
        /// </summary>
        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            UnhookSelectionChanged();
            HookSelectionChanged();
            RefreshSelectionChip();
        }

        /// <summary>
        /// Toolbar capture: opens the markup editor over the active Navisworks viewpoint, uploads
        /// the marked-up image and sends it to the assistant as a new turn.
        /// </summary>
        private async Task CaptureMarkupAndSendAsync()
        {
            // Captures are refused while a turn is running, because the capture ends by sending a
            // turn.
            if (_coordinator.IsTurnActive)
            {
                Logger.Debug("Capture requested while a turn is active; ignoring");
                return;
            }
            if (!NavMethods.CheckNavDocExist())
                return;
            try
            {
                // Fall back to the clash selected in Navisworks so a session capture can be linked to it.
                if (string.IsNullOrEmpty(_lastViewedClashGuid))
                {
                    try
                    {
                        // Uses the clash selected in Navisworks only when no clash was viewed
                        // through a card.
                        var selectedGuid = NavMethods.GetSelectedClashTest();
                        if (!string.IsNullOrEmpty(selectedGuid)) _lastViewedClashGuid = selectedGuid;
                    }
                    catch { /* best-effort */ }
                }
                var viewpointImage = _sessionContext.CaptureActiveViewImage().Item1;
                if (viewpointImage == null)
                    return;
                var addImageWindow = new AddImageWindow(viewpointImage)
                {
                    // The window hands back the flattened composite PNG.
                    OnSendAsync = async (bytes, caption, edited) =>
                    {
                        // The upload result is the URL the turn references; an empty URL makes the
                        // send callback return false.
                        var url = await _imageService.UploadImageAsync(bytes, "capture.png").ConfigureAwait(false);
                        if (string.IsNullOrEmpty(url))
                            return false;
                        // The capture is also linked into the active session, best-effort.
                        _ = AttachToSessionBestEffortAsync(bytes, caption, edited);
                        // A non-blank caption, trimmed, becomes the message text; a blank one
                        // falls back to the default sentence. The image itself is sent with no
                        // caption.
                        var imgCaption = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
                        var text = imgCaption ?? T("Assistant_CodeBehind_DefaultMarkupCaption", "Here is a marked-up view of my current model.");
                        var images = new List<IxlaZo.Shared.Assistant.ChatImageRef>
                        {
                            new IxlaZo.Shared.Assistant.ChatImageRef { Url = url, Caption = null }
                        };
                        // InvokeAsync<Task> only starts the turn on the UI thread; the callback
                        // returns true without waiting for the turn to finish.
                        await Dispatcher.InvokeAsync<Task>(() => SendAssistantTurnAsync(text, null, images));
                        return true;
                    }
                };
                addImageWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Capture flow failed");
            }
        }



        /// <summary>
        /// One static client with an eight-second timeout, shared by every chat image download.
        /// </summary>
        private static readonly System.Net.Http.HttpClient ChatImageHttp = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        /// <summary>
        /// Static URL-to-data-URI cache shared across instances; access to it is serialised by
        /// locking on the dictionary itself.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ChatImageDataUriCache =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 3 MiB, that is 3,145,728 bytes, is the largest image body that gets inlined.
        /// </summary>
        private const int ChatImageMaxBytes = 3 * 1024 * 1024;
        private const int ChatImageMaxPerMessage = 4;
        private const int ChatImageCacheCap = 100;





        // "Show more": re-runs the list's filter server-side for the next page and appends the cards.
        private async Task LoadMoreCardsAsync(IxlaZo.Shared.Assistant.ClashCardListItem list)
        {
            try
            {
                // The list's stored filter is reused, with the clash set taken from the resolved
                // set id or else from the first card.
                var body = string.IsNullOrEmpty(list.FilterJson)
                    ? new JObject() : JObject.Parse(list.FilterJson);
                if (!string.IsNullOrEmpty(list.ResolvedClashSetId))
                    body["clashSetId"] = list.ResolvedClashSetId;
                else if (list.Cards.Count > 0)
                    body["clashSetId"] = list.Cards[0].ClashSetId;
                // The next page is requested; for example, a list on page 2 asks for page 3 with
                // the same page size.
                body["page"] = list.Page + 1;
                body["pageSize"] = list.PageSize;
                var payload = await Task.Run(() => _transport.QueryClashCardsAsync(
                    body, System.Threading.CancellationToken.None));
                await Dispatcher.InvokeAsync(() =>
                {
                    list.Page = payload.Page;
                    if (payload.Cards != null)
                        foreach (var dto in payload.Cards)
                            list.AddCard(dto);
                    // For example, with 30 cards loaded and a total of 45, the button stays; at 45
                    // of 45 it hides.
                    list.CanLoadMore = list.Cards.Count < payload.TotalCount;
                });
                // Only the images the new cards are missing are downloaded; cards already loaded
                // are skipped.
                LoadThumbnailsAsync(list); // appended page's thumbnails
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "load-more failed");
            }
        }

        /// <summary>
        /// Saves a clash title the user edited inline on its card. The card shows the new title at
        /// once; a failed save restores the old title and reopens edit mode with the typed value.
        /// </summary>
        private async Task OnCardTitleSaveRequestedAsync(IxlaZo.Shared.Assistant.ClashCardItem card)
        {
            // Nothing happens unless the card yields a committed title.
            if (card == null || !card.TryGetCommittedTitle(out var newTitle))
                return;

            // Optimistic update — restored on failure.
            var oldTitle = card.Title;
            var oldEdited = card.TitleEdited;
            card.Title = newTitle;
            card.TitleEdited = true;
            // Edit mode closes at once, with the new title already shown.
            card.CancelTitleEdit();

            bool ok = false;
            try
            {
                ok = await Global.ApiClient.UpdateClashTitleAsync(card.ClashSetId, card.ClashId, newTitle);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "card rename failed for clash {ClashId}", card.ClashId);
            }

            if (!ok)
            {
                card.Title = oldTitle;
                card.TitleEdited = oldEdited;
                // Reopen edit mode and restore the edited value so typed input is preserved for retry.
                card.BeginTitleEdit();
                card.PendingTitle = newTitle;
                assistantChat.ShowInlineError(T("Assistant_CodeBehind_RenameFailed", "Couldn't rename the clash — please try again."));
            }
        }

        /// <summary>
        /// On-demand AI rename of a clash through the dedicated rename endpoint. The card keeps its
        /// title on any error so the user can retry.
        /// </summary>
        private async Task OnCardAiRenameRequestedAsync(IxlaZo.Shared.Assistant.ClashCardItem card)
        {
            // The IsTitleRenaming flag blocks a second AI rename of the same card while one is
            // running; finally clears it on every path.
            if (card == null || card.IsTitleRenaming) return;

            card.IsTitleRenaming = true;
            try
            {
                var newTitle = await Global.ApiClient.AiRenameClashAsync(card.ClashSetId, card.ClashId);

                if (string.IsNullOrWhiteSpace(newTitle))
                {
                    assistantChat.ShowInlineError(T("Assistant_CodeBehind_AiRenameFailed", "Couldn't AI-rename the clash — please try again."));
                    return;
                }

                // An identical title leaves the card and its TitleEdited flag untouched.
                if (!string.Equals(newTitle, card.Title, StringComparison.Ordinal))
                {
                    card.Title = newTitle;
                    card.TitleEdited = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "AI rename failed for clash {ClashId}", card.ClashId);
                assistantChat.ShowInlineError(T("Assistant_CodeBehind_AiRenameFailed", "Couldn't AI-rename the clash — please try again."));
            }
            finally
            {
                card.IsTitleRenaming = false;
            }
        }

        /// <summary>
        /// Exact-id clash refresh: groups the displayed cards by clash set, re-queries each in
        /// 50-guid chunks and patches the refreshed cards in place via the presenter.
        /// </summary>
        private async Task<bool> RefreshCardsAsync(IxlaZo.Shared.Assistant.ClashCardListItem clicked)
        {
            // Only lists with cards take part, and all of them are refreshed together.
            var lists = _presenter.Items.OfType<IxlaZo.Shared.Assistant.ClashCardListItem>()
                .Where(l => l.Cards.Count > 0).ToList();
            // Any list that is already refreshing aborts the whole refresh, so two refreshes never
            // overlap.
            if (lists.Count == 0 || lists.Any(l => l.IsRefreshing)) return false;
            foreach (var l in lists) l.IsRefreshing = true;
            try
            {
                // Distinct guids per set, so each clash is patched once.
                var refreshBySet = lists.SelectMany(l => l.Cards)
                    .Where(c => !string.IsNullOrEmpty(c.ClashSetId) && !string.IsNullOrEmpty(c.ClashGuid))
                    .GroupBy(c => c.ClashSetId)
                    .ToDictionary(g => g.Key, g => g.Select(c => c.ClashGuid).Distinct().ToList());
                if (refreshBySet.Count == 0) return false;
                bool everyChunkRefreshed = true;
                foreach (var set in refreshBySet)
                {
                    IxlaZo.Shared.Assistant.ClashPreviewPayload last = null;
                    // Guids are queried in chunks of up to 50 per set; for example, 120 guids make
                    // three queries of 50, 50 and 20.
                    for (int i = 0; i < set.Value.Count; i += 50)
                    {
                        var chunk = set.Value.Skip(i).Take(50).ToList();
                        var body = new JObject
                        {
                            ["clashSetId"] = set.Key,
                            ["clashGuids"] = new JArray(chunk),
                            ["page"] = 1,
                            ["pageSize"] = chunk.Count
                        };
                        var payload = await Task.Run(() => _transport.QueryClashCardsAsync(body,
                            System.Threading.CancellationToken.None));
                        // A null payload marks the refresh as failed but does not stop the
                        // remaining chunks, so the rest of the cards still get patched.
                        if (payload == null)
                        {
                            everyChunkRefreshed = false;
                            continue;
                        }
                        last = payload;
                        if (payload.Cards != null && payload.Cards.Count > 0)
                        {
                            var cards = payload.Cards;
                            await Dispatcher.InvokeAsync(() => _presenter.PatchCards(cards));
                        }
                    }
                    // Workflow vocabulary once per set, even when chunked.
                    if (last?.WorkflowOptions != null)
                    {
                        // The options of the last successful chunk are applied to each list whose
                        // set matches, using the same set resolution as bulk edits.
                        var options = last.WorkflowOptions;
                        await Dispatcher.InvokeAsync(() =>
                        {
                            foreach (var l in lists)
                                if ((!string.IsNullOrEmpty(l.ResolvedClashSetId) ? l.ResolvedClashSetId : l.Cards[0].ClashSetId) == set.Key)
                                    l.RefreshWorkflowOptions(options);
                        });
                    }
                }
                // Thumbnails are refreshed only when every chunk succeeded. A partial refresh
                // returns false, and finally still clears the refreshing flags.
                if (!everyChunkRefreshed) return false;
                foreach (var list in lists) _ = RefreshThumbnailsAsync(list);
            }
            catch (Exception ex)
            {
                // The cards keep their last-known state — surface the failure.
                Logger.Warn(ex, "card refresh failed");
                assistantChat.ShowInlineError(T("Assistant_CodeBehind_RefreshFailed", "Couldn't refresh the clashes — please try again."));
                return false;
            }
            finally
            {
                foreach (var l in lists) l.IsRefreshing = false;
            }
            return true;
        }

        /// <summary>
        /// Once a clash set is picked, fetch its first clashes and show them immediately.
        /// </summary>
        private async Task ShowFirstClashesAsync(string clashSetId)
        {
            if (string.IsNullOrEmpty(clashSetId)) return;
            try
            {
                // A freshly picked set shows its first ten clashes; the presenter receives the
                // payload on the context the method was called from.
                var body = new JObject { ["clashSetId"] = clashSetId, ["page"] = 1, ["pageSize"] = 10 };
                var payload = await Task.Run(() => _transport.QueryClashCardsAsync(
                    body, System.Threading.CancellationToken.None));
                if (payload != null)
                    _presenter.OnClashPreview(payload);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "auto-list first clashes failed");
            }
        }

        // After a refresh: re-download each card's viewpoint image (replaced only when it changed)
        // and any attachment bytes not loaded yet.
        private async Task RefreshThumbnailsAsync(IxlaZo.Shared.Assistant.ClashCardListItem list)
        {
            // Viewpoint images are downloaded again because they can change; the bytes are
            // replaced only when they differ, so unchanged thumbnails do not trigger an update.
            var tasks = list.Cards.Where(card => card.HasViewpointImage).Select(async card =>
            {
                var bytes = await Global.ApiClient.DownloadClashViewpointPngAsync(card.ClashSetId, card.ClashGuid);
                if (bytes != null)
                {
                    if (card.ThumbnailBytes == null || !bytes.SequenceEqual(card.ThumbnailBytes))
                        card.ThumbnailBytes = bytes;
                }
            });
            // Attachment bytes are static: fetch each once.
            var attachmentTasks = list.Cards.SelectMany(card => card.Attachments
                .Where(a => a.Bytes == null).Select(async attachment =>
                {
                    var bytes = await Global.ApiClient.DownloadClashAttachmentAsync(
                        card.ClashSetId, card.ClashId, attachment.Id);
                    if (bytes != null)
                        attachment.Bytes = bytes;
                }));
            await Task.WhenAll(tasks.Concat(attachmentTasks));
        }

        // Downloads the missing viewpoint thumbnails and attachment bytes of a card list.
        private async Task LoadThumbnailsAsync(
            IxlaZo.Shared.Assistant.ClashCardListItem list)
        {
            // Downloads only missing viewpoint images. The list's download tasks run together, and
            // a null download leaves that image empty.
            var tasks = list.Cards.Where(
                card => card.HasViewpointImage && card.ThumbnailBytes == null).Select(async card =>
            {
                var bytes = await Global.ApiClient.DownloadClashViewpointPngAsync(card.ClashSetId, card.ClashGuid);
                if (bytes != null)
                    card.ThumbnailBytes = bytes;
            });
            // Fetch each uncached attachment once so the paperclip menu can list and re-open one by id.
            var attachmentTasks = list.Cards.SelectMany(card => card.Attachments
                .Where(a => a.Bytes == null).Select(async attachment =>
                {
                    var bytes = await Global.ApiClient.DownloadClashAttachmentAsync(
                        card.ClashSetId, card.ClashId, attachment.Id);
                    if (bytes != null)
                        attachment.Bytes = bytes;
                }));
            await Task.WhenAll(tasks.Concat(attachmentTasks));
        }

        /// <summary>
        /// Clash export tool. Any clashNumbers are mapped to the current cards' clash guids; the
        /// server builds the file and this method saves it to a path the user picks and opens it.
        /// </summary>
        private async Task<string> HandleExportClashesAsync(JObject args)
        {
            // The deadline is counted from the start of the tool call and bounds both the async
            // job polling and the save prompt.
            var deadline = DateTime.UtcNow + ExportToolTimeout;
            var format = (string)args["format"];
            var scope = (string)args["scope"];
            var requestedFileName = (string)args["fileName"];
            List<int> numbers;
            // An invalid clash-number list returns its error text to the assistant before anything
            // else runs.
            var parseError = IxlaZo.Shared.Assistant.ExportRequestBuilder.ParseClashNumbers(
                args["clashNumbers"] as JArray, out numbers);
            if (parseError != null) return parseError;

            // Cards must be read on the UI thread (the presenter is UI-bound).
            List<IxlaZo.Shared.Assistant.ClashCardItem> cards = null;
            string scopedSetId = null;
            // The cards and the scope are captured together in one pass on the UI thread, so the
            // builder sees a consistent snapshot.
            await Dispatcher.InvokeAsync(() =>
            {
                cards = _presenter.Items.OfType<IxlaZo.Shared.Assistant.ClashCardListItem>()
                    .SelectMany(l => l.Cards).ToList();
                scopedSetId = _scopedClashSetId;
            });

            // The builder resolves the target set and the request from the format, scope, numbers
            // and the captured cards; a failed build returns its error text unchanged.
            var build = IxlaZo.Shared.Assistant.ExportRequestBuilder.Build(
                format, scope, numbers, requestedFileName, cards, scopedSetId);
            if (!build.Success) return build.Error;

            // One synchronous request; when the server answers that the export is too large, the
            // same request runs as an async job polled until shortly before the deadline.
            var download = await Global.ApiClient.ExportClashesAsync(build.ClashSetId, build.Request);
            // An export that is too large is rerun as a job whose polling stops 20 seconds before
            // the deadline; with the five-minute limit that is 4 minutes 40 seconds after the call
            // began.
            if (download.TooLarge)
            {
                download = await RunAsyncExportJobAsync(build.ClashSetId, build.Request, deadline - TimeSpan.FromSeconds(20));
            }

            // A failed download returns its error through the could-not-complete text; no dialog
            // opens.
            if (!download.Success)
                return IxlaZo.Shared.Assistant.ClientToolResultText.ExportCouldNotComplete(download.Error);

            // Timed out: no download prompt opens.
            if (DateTime.UtcNow >= deadline)
                return IxlaZo.Shared.Assistant.ClientToolResultText.ExportFinishedAfterLimit();

            // The set name seeds the default file name and the result text; it is null when the
            // picker never loaded that set.
            _clashSetNames.TryGetValue(build.ClashSetId ?? string.Empty, out var setName);
            // UI thread: writing to the user's chosen path, then showing the result.
            return await Dispatcher.InvokeAsync(() =>
                SaveAndOpenExport(download, build, setName, requestedFileName));
        }
        // The async export job: start → poll every 3 s → download. Every failure is a plain string
        // the model forwards verbatim.
        private async Task<IxlaZo.Shared.Models.ClashExportDownloadResult> RunAsyncExportJobAsync(
            string clashSetId, IxlaZo.Shared.Models.ClashExportRequestDto request, DateTime pollDeadline)
        {
            // A missing job or job id gives the could-not-start text without any polling.
            var job = await Global.ApiClient.StartExportJobAsync(clashSetId, request).ConfigureAwait(false);
            if (job == null || string.IsNullOrEmpty(job.JobId))
            {
                return new IxlaZo.Shared.Models.ClashExportDownloadResult
                    { Error = IxlaZo.Shared.Assistant.ClientToolResultText.ExportJobCouldNotStart() };
            }
            // Three seconds between polls; with a window of 4 minutes 40 seconds that is at most
            // about 93 status checks. A null status is retried.
            while (DateTime.UtcNow < pollDeadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                var polled = await Global.ApiClient.GetExportJobStatusAsync(clashSetId, job.JobId).ConfigureAwait(false);
                if (polled != null)
                {
                    // Completed and completedWithErrors both download the result, so a partly
                    // failed export is still saved.
                    if (string.Equals(polled.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(polled.Status, "completedWithErrors", StringComparison.OrdinalIgnoreCase))
                    {
                        return await Global.ApiClient.DownloadExportJobAsync(clashSetId, job.JobId).ConfigureAwait(false);
                    }
                    if (string.Equals(polled.Status, "failed", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(polled.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        return new IxlaZo.Shared.Models.ClashExportDownloadResult
                            { Error = IxlaZo.Shared.Assistant.ClientToolResultText.ExportJobStopped(polled.Status, polled.ErrorSample) };
                    }
                }
            }
            return new IxlaZo.Shared.Models.ClashExportDownloadResult
                { Error = IxlaZo.Shared.Assistant.ClientToolResultText.ExportJobTimedOut() };
        }

        // Save dialog, explicit write, auto-open — answered with the per-format result text.
        private string SaveAndOpenExport(
            IxlaZo.Shared.Models.ClashExportDownloadResult download,
            IxlaZo.Shared.Assistant.ExportRequestBuild build, 
            string setName,
            string requestedFileName)
        {
            string ext;
            string filter;
            // Format decides the extension and the dialog filter; csv and bcf keep their own
            // types, and anything else gets the workbook settings.
            switch (build.Request.Format)
            {
                case "csv":
                    ext = ".csv";
                    filter = T("Assistant_CodeBehind_CsvFilter", "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*");
                    break;
                case "bcf":
                    ext = ".bcf";
                    filter = T("Assistant_CodeBehind_BcfFilter", "BCF Files (*.bcf)|*.bcf|All Files (*.*)|*.*");
                    break;
                // Every other format is saved as an xlsx workbook.
                default:
                    ext = ".xlsx";
                    filter = T("Assistant_CodeBehind_ExcelFilter", "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*");
                    break;
            }
            // The requested file name seeds the save prompt; failing that, the server file name,
            // failing that, a dated default.
            var defaultName = !string.IsNullOrWhiteSpace(requestedFileName)
                ? requestedFileName
                : (!string.IsNullOrEmpty(download.FileName)
                    ? Path.GetFileNameWithoutExtension(download.FileName)
                    : ((string.IsNullOrEmpty(setName) ? T("Assistant_CodeBehind_ClashExportFileName", "Clash export") : setName) + " "
                        + DateTime.Now.ToString("yyyy-MM-dd")));
            // Replace characters the file system rejects.
            foreach (var c in Path.GetInvalidFileNameChars())
                defaultName = defaultName.Replace(c, '_');
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultName + ext,
                Filter = filter,
                Title = T("Assistant_CodeBehind_SaveClashExport", "Save clash export"),
            };
            // A cancelled dialog returns the cancelled text and writes nothing.
            if (dialog.ShowDialog() != true)
                return IxlaZo.Shared.Assistant.ClientToolResultText.SaveDialogCancelled();
            var savedPath = dialog.FileName;
            try
            {
                // The downloaded bytes are written directly; a write error is logged and returned
                // to the assistant as text.
                File.WriteAllBytes(savedPath, download.Bytes);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "export save failed for {File}", savedPath);
                return IxlaZo.Shared.Assistant.ClientToolResultText.ExportSaveFailed(ex.Message);
            }
            try
            {
                // The saved file is opened with its default application, and the result text
                // records whether that open succeeded.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = savedPath, UseShellExecute = true });
                return IxlaZo.Shared.Assistant.ClientToolResultText.ExportSaved(build.SelectedCount, setName, savedPath, autoOpened: true);
            }
            catch (Exception ex)
            {
                // No default handler: the file is still saved — report it.
                Logger.Debug(ex, "export auto-open failed for {File}", savedPath);
                return IxlaZo.Shared.Assistant.ClientToolResultText.ExportSaved(build.SelectedCount, setName, savedPath, autoOpened: false);
            }
        }

        /// <summary>
        /// Session meeting report (PDF). The server returns either inline bytes or an async job,
        /// which is polled until shortly before the deadline.
        /// </summary>
        private async Task<string> HandleExportSessionReportAsync(JObject args)
        {
            // The deadline is counted from the start of the tool call, as for clash exports.
            var deadline = DateTime.UtcNow + ExportToolTimeout;
            var requestedFileName = (string)args["fileName"];
            // Clash detail is included unless the argument is explicitly false.
            var includeDetail = args["includeClashDetail"]?.Value<bool?>() ?? true;
            // The host supplies an unset sessionId / clashSetId from its own active-session state.
            string activeSessionId = null;
            string scopedSetId = null;
            // The active session and the scoped set are read on the UI thread so the builder can
            // fill in ids the assistant left out.
            await Dispatcher.InvokeAsync(() =>
            {
                activeSessionId = _reviewCapture.ActiveSessionId;
                scopedSetId = _scopedClashSetId;
            });
            var build = IxlaZo.Shared.Assistant.SessionReportRequestBuilder.Build(
                (string)args["sessionId"], (string)args["clashSetId"], activeSessionId, scopedSetId);
            if (!build.Success) return build.Error;
            // The start call either returns the PDF inline or starts a job; a response with
            // neither gives the could-not-start text.
            var start = await Global.ApiClient.StartSessionReportAsync(build.ClashSetId, build.SessionId, includeDetail).ConfigureAwait(false);
            IxlaZo.Shared.Models.ClashExportDownloadResult download;
            if (start.Bytes != null)
            {
                download = new IxlaZo.Shared.Models.ClashExportDownloadResult { Bytes = start.Bytes, FileName = start.FileName };
            }
            else if (start.Job != null && !string.IsNullOrEmpty(start.Job.JobId))
            {
                // Polling stops 20 seconds before the deadline, leaving time for the download and
                // the save prompt.
                download = await RunAsyncReportJobAsync(build.ClashSetId, start.Job.JobId, deadline - TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            }
            else
            {
                return IxlaZo.Shared.Assistant.ClientToolResultText.ReportCouldNotStart(start.Error);
            }
            if (!download.Success)
                return IxlaZo.Shared.Assistant.ClientToolResultText.ReportCouldNotComplete(download.Error);
            // Timed out while generation continued: nothing is ready to save or open yet.
            if (DateTime.UtcNow >= deadline)
                return IxlaZo.Shared.Assistant.ClientToolResultText.ReportFinishedAfterLimit();
            // UI thread: save-dialog prompt, then open the PDF.
            return await Dispatcher.InvokeAsync(() => SaveAndOpenSessionReport(download, requestedFileName));
        }

        /// <summary>
        /// The job is already running when this starts. It polls every three seconds, downloads on
        /// a completed status, returns the stopped text on failed or cancelled, and returns the
        /// timed-out text once the deadline passes.
        /// </summary>
        private async Task<IxlaZo.Shared.Models.ClashExportDownloadResult> RunAsyncReportJobAsync(
            string clashSetId, string jobId, DateTime pollDeadline)
        {
            while (DateTime.UtcNow < pollDeadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                var polled = await Global.ApiClient.GetReportJobStatusAsync(clashSetId, jobId).ConfigureAwait(false);
                if (polled == null) continue;
                if (string.Equals(polled.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(polled.Status, "completedWithErrors", StringComparison.OrdinalIgnoreCase))
                {
                    return await Global.ApiClient.DownloadReportJobAsync(clashSetId, jobId).ConfigureAwait(false);
                }
                if (string.Equals(polled.Status, "failed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(polled.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    return new IxlaZo.Shared.Models.ClashExportDownloadResult
                    {
                        Error = IxlaZo.Shared.Assistant.ClientToolResultText.ReportJobStopped(polled.Status, polled.ErrorSample)
                    };
                }
            }
            return new IxlaZo.Shared.Models.ClashExportDownloadResult
            {
                Error = IxlaZo.Shared.Assistant.ClientToolResultText.ReportJobTimedOut()
            };
        }

        /// <summary>
        /// Mirrors the export save with a fixed PDF extension and filter. The requested name comes
        /// first, then the server file name, then the generic name plus today's date.
        /// </summary>
        private string SaveAndOpenSessionReport(
            IxlaZo.Shared.Models.ClashExportDownloadResult download, string requestedFileName)
        {
            var defaultName = !string.IsNullOrWhiteSpace(requestedFileName)
                ? requestedFileName
                : (!string.IsNullOrEmpty(download.FileName)
                    ? Path.GetFileNameWithoutExtension(download.FileName)
                    : T("Assistant_CodeBehind_SessionReportFileName", "Session report") + " " + DateTime.Now.ToString("yyyy-MM-dd"));
            foreach (var c in Path.GetInvalidFileNameChars())
                defaultName = defaultName.Replace(c, '_');
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultName + ".pdf",
                Filter = T("Assistant_CodeBehind_PdfFilter", "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*"),
                Title = T("Assistant_CodeBehind_SaveSessionReport", "Save session report"),
            };
            // A cancelled dialog writes nothing and returns the cancelled text.
            if (dialog.ShowDialog() != true)
                return IxlaZo.Shared.Assistant.ClientToolResultText.SaveDialogCancelled();
            var savedPath = dialog.FileName;
            try
            {
                File.WriteAllBytes(savedPath, download.Bytes);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "session report save failed for {File}", savedPath);
                return IxlaZo.Shared.Assistant.ClientToolResultText.ReportSaveFailed(ex.Message);
            }
            try
            {
                // The saved report is opened with its default application; the result text says
                // whether it opened.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = savedPath, UseShellExecute = true });
                return IxlaZo.Shared.Assistant.ClientToolResultText.ReportSaved(savedPath, autoOpened: true);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "session report auto-open failed for {File}", savedPath);
                return IxlaZo.Shared.Assistant.ClientToolResultText.ReportSaved(savedPath, autoOpened: false);
            }
        }
    }
}
