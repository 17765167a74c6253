using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>A workflow status or priority as the chat cards show it.</summary>
    public class WorkflowOptionDto
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("color")] public string Color { get; set; }
    }

    /// <summary>A contact a clash can be assigned to.</summary>
    public class ContactOptionDto
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
    }

    /// <summary>Reads fields of a clash-workflow PATCH answer that the typed model cannot tell apart.</summary>
    public static class MatchedRuleResponseParser
    {
        /// <summary>
        /// True when the answer states the due date: a date, or null for "no due date". False when
        /// it does not mention one (or is not JSON), so the caller keeps what it shows.
        /// </summary>
        public static bool TryParseDueDate(string body, out DateTimeOffset? due)
        {
            due = null;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(body ?? "")) { DateParseHandling = DateParseHandling.DateTimeOffset })
                {
                    if (!(JToken.ReadFrom(reader) is JObject json)) return false;
                    var value = json.GetValue("dueDate", StringComparison.OrdinalIgnoreCase);
                    if (value == null) return false;
                    if (value.Type == JTokenType.Null) return true;
                    if (value.Type == JTokenType.Date) { due = (DateTimeOffset)value; return true; }
                    if (value.Type == JTokenType.String && DateTimeOffset.TryParse((string)value, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) { due = parsed; return true; }
                    return false;
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    /// <summary>Workflow statuses the web board no longer offers.</summary>
    public static class WorkflowStatusPolicy
    {
        /// <summary>
        /// Closing a clash is a flag of its own (clashes/{id}/closed), so a status called "Closed"
        /// would disagree with the board; it is retired.
        /// </summary>
        public static bool IsRetired(string id, string name)
            => string.Equals(id?.Trim(), "closed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name?.Trim(), "closed", StringComparison.OrdinalIgnoreCase);
    }
}
