using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>What the chat sends to the assistant server: the turns, and card queries.</summary>
    public interface IAssistantTransport
    {
        /// <summary>Sends a turn (or the client tool results that continue one); throws when the server does not answer it.</summary>
        Task<AssistantTurnResponse> SendTurnAsync(string sessionId, AssistantTurnRequest request, CancellationToken cancellationToken);

        /// <summary>Runs a card query ({clashSetId, clashGuids?, clashNumbers?, page, pageSize}); null when it failed.</summary>
        Task<ClashPreviewPayload> QueryClashCardsAsync(JObject body, CancellationToken cancellationToken);
    }

    /// <summary>Body of POST ai/assistant/turns (the session id is added by the transport).</summary>
    public class AssistantTurnRequest
    {
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public string Message { get; set; }
        [JsonProperty("imageUrl", NullValueHandling = NullValueHandling.Ignore)] public string ImageUrl { get; set; }
        [JsonProperty("images", NullValueHandling = NullValueHandling.Ignore)] public List<ChatImageRef> Images { get; set; }
        [JsonProperty("ambient", NullValueHandling = NullValueHandling.Ignore)] public AmbientContext Ambient { get; set; }
        /// <summary>The clash set the conversation is focused on; the server keeps it with the conversation.</summary>
        [JsonProperty("pinnedClashSetId", NullValueHandling = NullValueHandling.Ignore)] public string PinnedClashSetId { get; set; }
        /// <summary>Drop the focus the server kept (the user cleared it).</summary>
        [JsonProperty("clearPinnedClashSet")] public bool ClearPinnedClashSet { get; set; }
        [JsonProperty("responseLocale", NullValueHandling = NullValueHandling.Ignore)] public string ResponseLocale { get; set; }
        /// <summary>Results of the client tools the previous answer asked for; set on a continuation.</summary>
        [JsonProperty("clientToolResults", NullValueHandling = NullValueHandling.Ignore)] public List<ClientToolResult> ClientToolResults { get; set; }
    }

    /// <summary>What the user is looking at in the host, sent with a turn so the answer can refer to it.</summary>
    public class AmbientContext
    {
        [JsonProperty("selectionCount", NullValueHandling = NullValueHandling.Ignore)] public int? SelectionCount { get; set; }
        [JsonProperty("modelFileNames", NullValueHandling = NullValueHandling.Ignore)] public List<string> ModelFileNames { get; set; }
        [JsonProperty("visibleClashNumbers", NullValueHandling = NullValueHandling.Ignore)] public List<int> VisibleClashNumbers { get; set; }
        [JsonProperty("visibleClashTotal", NullValueHandling = NullValueHandling.Ignore)] public int? VisibleClashTotal { get; set; }
        [JsonProperty("activeSession", NullValueHandling = NullValueHandling.Ignore)] public SessionStatusPayload ActiveSession { get; set; }
        /// <summary>The clash last opened in the model.</summary>
        [JsonProperty("activeClash", NullValueHandling = NullValueHandling.Ignore)] public ClashEvidenceDto ActiveClash { get; set; }
    }

    public class ClashEvidenceDto
    {
        [JsonProperty("clashId")] public string ClashId { get; set; }
        [JsonProperty("clashGuid")] public string ClashGuid { get; set; }
        [JsonProperty("clashNumber")] public int? ClashNumber { get; set; }
    }

    /// <summary>The server's answer to a turn. Non-empty ClientToolCalls: run them and send their results to continue.</summary>
    public class AssistantTurnResponse
    {
        [JsonProperty("reply")] public string Reply { get; set; }
        [JsonProperty("clientToolCalls")] public List<ClientToolCall> ClientToolCalls { get; set; } = new List<ClientToolCall>();
        [JsonProperty("cards")] public ClashPreviewPayload Cards { get; set; }
        [JsonProperty("choices")] public List<ChoiceOption> Choices { get; set; }
        /// <summary>The conversation's title, when this turn named it.</summary>
        [JsonProperty("title")] public string Title { get; set; }
        /// <summary>A clash matrix the turn created or changed.</summary>
        [JsonProperty("matrixId")] public string MatrixId { get; set; }
        /// <summary>The clash set whose analysis the turn started.</summary>
        [JsonProperty("analysisClashSetId")] public string AnalysisClashSetId { get; set; }
        /// <summary>A coordination session the turn ended; its minutes follow.</summary>
        [JsonProperty("sessionMinutes")] public SessionEndedPayload SessionMinutes { get; set; }
    }

    public class ClientToolCall
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("arguments")] public JObject Arguments { get; set; }
    }

    public class ClientToolResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>Plain text the model reads (and may pass on to the user).</summary>
        [JsonProperty("result")] public string Result { get; set; }
    }
}
