using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>
    /// Runs one assistant turn: sends it through the transport, shows each answer, runs the client
    /// tools the server asks for and sends their results back until the server asks for none, then
    /// ends the turn (TurnCompleted). Presenter updates are dispatched by the presenter itself, so
    /// this may run on any thread.
    /// </summary>
    public class AssistantTurnCoordinator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IAssistantTransport _transport;
        private readonly ClientToolDispatcher _dispatcher;
        private readonly ConversationPresenter _presenter;
        private volatile bool _turnActive;

        public AssistantTurnCoordinator(IAssistantTransport transport, ClientToolDispatcher dispatcher, ConversationPresenter presenter)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        }

        public bool IsTurnActive => _turnActive;

        public async Task RunTurnAsync(string sessionId, AssistantTurnRequest request, CancellationToken cancellationToken)
        {
            if (_turnActive) return;
            _turnActive = true;
            string title = null;
            try
            {
                var response = await _transport.SendTurnAsync(sessionId, request, cancellationToken).ConfigureAwait(false);
                while (true)
                {
                    _presenter.ShowTurnResponse(response);
                    title = response.Title ?? title;
                    if (response.ClientToolCalls == null || response.ClientToolCalls.Count == 0) break;
                    // Tools run one after another: several may open a dialog on the host.
                    var results = new List<ClientToolResult>();
                    foreach (var call in response.ClientToolCalls)
                        results.Add(new ClientToolResult { Id = call.Id, Name = call.Name, Result = await _dispatcher.RunAsync(call, cancellationToken).ConfigureAwait(false) });
                    response = await _transport.SendTurnAsync(sessionId, new AssistantTurnRequest
                    {
                        ClientToolResults = results,
                        PinnedClashSetId = request.PinnedClashSetId,
                        ResponseLocale = request.ResponseLocale
                    }, cancellationToken).ConfigureAwait(false);
                }
                _presenter.EndTurn(new TurnCompletedPayload { ConversationTitle = title }, null);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Assistant turn failed for session {SessionId}", sessionId);
                _presenter.EndTurn(null, ex is OperationCanceledException
                    ? AssistantDisplayStrings.Get("Assistant_TurnCanceled", "The answer was stopped.")
                    : AssistantDisplayStrings.Get("Assistant_TurnFailed", "The assistant couldn't answer — please try again."));
            }
            finally
            {
                _turnActive = false;
            }
        }
    }

    /// <summary>
    /// The host's client tools by name. Whatever a tool does, the server gets a text back: its
    /// result, or why there is none (unknown tool, error, timeout).
    /// </summary>
    public class ClientToolDispatcher
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>How long a tool may take unless it was registered with its own limit.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

        private readonly Dictionary<string, (Func<JObject, Task<string>> Handler, TimeSpan Timeout)> _tools =
            new Dictionary<string, (Func<JObject, Task<string>>, TimeSpan)>(StringComparer.Ordinal);

        public void Register(string toolName, Func<JObject, Task<string>> handler, TimeSpan? timeout = null)
            => _tools[toolName] = (handler ?? throw new ArgumentNullException(nameof(handler)), timeout ?? DefaultTimeout);

        public async Task<string> RunAsync(ClientToolCall call, CancellationToken cancellationToken)
        {
            if (call?.Name == null || !_tools.TryGetValue(call.Name, out var tool))
                return ClientToolResultText.UnknownTool(call?.Name);
            try
            {
                var work = tool.Handler(call.Arguments ?? new JObject());
                if (await Task.WhenAny(work, Task.Delay(tool.Timeout, cancellationToken)).ConfigureAwait(false) != work)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Logger.Warn("Client tool {Tool} ran past {Timeout}", call.Name, tool.Timeout);
                    return ClientToolResultText.ToolTimedOut(call.Name);
                }
                return await work.ConfigureAwait(false) ?? string.Empty;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Logger.Warn(ex, "Client tool {Tool} failed", call.Name);
                return ClientToolResultText.ToolFailed(call.Name, ex.Message);
            }
        }
    }
}
