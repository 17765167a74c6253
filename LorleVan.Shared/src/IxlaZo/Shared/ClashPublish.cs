using System;
using System.Collections.Generic;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared
{
    /// <summary>The body of POST clash-sets/start-creation.</summary>
    public class CreateClashSetDto
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("sourceUnits")] public string SourceUnits { get; set; }
        [JsonProperty("clashes")] public List<NavClash> Clashes { get; set; } = new List<NavClash>();
    }

    /// <summary>GET clash-sets/creation-capabilities; null (no answer) means an older server.</summary>
    public class ClashPublishCapabilities
    {
        /// <summary>The server honours Idempotency-Key and answers clash-sets/creation-requests/{key}.</summary>
        [JsonProperty("supportsIdempotentCreation")] public bool SupportsIdempotentCreation { get; set; }
    }

    /// <summary>How a clash-set creation start ended: accepted, refused, or not known (ambiguous).</summary>
    public class ClashPublishStartOutcome
    {
        public bool Accepted { get; set; }
        public bool Ambiguous { get; set; }
        public bool Recovered { get; set; }
        public Guid RequestKey { get; set; }
        public string ClashSetId { get; set; }
        public string JobId { get; set; }
        public string StatusQueryGetUri { get; set; }
        public string FailureDetail { get; set; }
    }

    /// <summary>Reads a refused publish request (a definite answer from the server) into its reason.</summary>
    public static class ClashPublishFailureParser
    {
        public static ClashPublishStartOutcome Parse(int status, string body, Guid requestKey)
        {
            return new ClashPublishStartOutcome { RequestKey = requestKey, FailureDetail = Detail(body) ?? Fallback(status) };
        }

        private static string Detail(string body)
        {
            var text = body?.Trim();
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                var json = JToken.Parse(text);
                if (json.Type == JTokenType.String) return Clean((string)json);
                if (json is JObject o) return Clean((string)(o["detail"] ?? o["message"] ?? o["error"] ?? o["title"]));
                return null;
            }
            catch (JsonException)
            {
                // A plain-text answer is shown as it is, cut to a readable length.
                return text.StartsWith("<") ? null : Clean(text.Length > 300 ? text.Substring(0, 300) + "…" : text);
            }
        }

        private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private static string Fallback(int status)
        {
            switch (status)
            {
                case 400: return "The cloud refused the clash data as invalid (400).";
                case 401:
                case 403: return "Your account may not publish to this clash set (" + status + ").";
                case 404: return "The clash set was not found in the cloud (404).";
                case 409: return "The clash set changed in the cloud while publishing (409). Refresh and try again.";
                case 413: return "The clash data is too large for one publication (413).";
                default: return "The cloud rejected the request (" + status + ").";
            }
        }
    }

    /// <summary>How a prepared update of an existing clash set was received.</summary>
    public class PreparedUpdateStartOutcome
    {
        public PreparedPublicationSubmission Submission { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Classifies the answer to POST clash-sets/update-clashes (status 0: no answer arrived).</summary>
    public static class PreparedUpdateResponsePolicy
    {
        public static PreparedUpdateStartOutcome Classify(int status, Guid requestKey, string clashSetId, string jobId, string statusQueryGetUri)
        {
            var submission = new PreparedPublicationSubmission { RequestKey = requestKey, ClashSetId = clashSetId, JobId = jobId, StatusQueryGetUri = statusQueryGetUri };
            if (status == 202)
            {
                // A background job is only usable when it can be followed.
                submission.Accepted = !string.IsNullOrWhiteSpace(jobId) && !string.IsNullOrWhiteSpace(statusQueryGetUri);
                submission.Ambiguous = !submission.Accepted;
            }
            else if (status >= 200 && status < 300) submission.Accepted = true;
            // No answer, a timeout or a server failure may have come after the update was stored.
            else submission.Ambiguous = status == 0 || status == 408 || status >= 500;
            return new PreparedUpdateStartOutcome { Submission = submission };
        }
    }

    /// <summary>The model-source mapping a publication without a project carries with it.</summary>
    public class ProjectlessModelSourceMappingSnapshot
    {
        [JsonProperty("federationIdentity")] public string FederationIdentity { get; set; }
        [JsonProperty("revision")] public long Revision { get; set; }
        [JsonProperty("sources")] public List<ModelSourceAssignment> Sources { get; set; } = new List<ModelSourceAssignment>();
    }
}
