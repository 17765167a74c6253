// Stand-in for the product's web API: the chat assistant's routes. A turn is answered from its message
// and the conversation's clash set as stored here (a summary, the clash cards it names, the user's sets
// to pick from) and asks the client to run a tool when the message calls for one; the tool results that
// come back finish the turn. Card queries page through the stored clashes. Conversations are the ones
// the ai/conversations routes list.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorleVan.WebApiStandIn
{
    public sealed partial class WebApiServer
    {
        private void MapAssistant()
        {
            Map("POST", "ai/assistant/turns", AssistantTurn);
            Map("POST", "ai/assistant/cards/query", r => Json(CardQuery(r.Obj)));
        }

        private Reply AssistantTurn(Req r)
        {
            var body = r.Obj;
            var sessionId = (string)body["sessionId"];
            if (string.IsNullOrWhiteSpace(sessionId)) throw Refuse(400, "sessionId is missing.");
            // The assistant is a paid feature; the client's own check lets a failed check through, so it is enforced here.
            if (!_paid.Contains("AIClashAssistant")) throw Refuse(403, "Your subscription does not include the AI clash assistant.", "subscription_required");
            if (!_conversations.TryGetValue(sessionId, out var conversation))
                _conversations[sessionId] = conversation = new JObject { ["sessionId"] = sessionId, ["title"] = null, ["pinned"] = false, ["clashSetId"] = null, ["messages"] = new JArray() };
            conversation["updatedAt"] = Now();
            if ((bool?)body["clearPinnedClashSet"] == true) conversation["clashSetId"] = null;
            if ((string)body["pinnedClashSetId"] is string pinned) conversation["clashSetId"] = Set(pinned).Info["id"];
            var set = (string)conversation["clashSetId"] is string setId && _sets.TryGetValue(setId, out var found) ? found : null;

            var answer = new JObject { ["clientToolCalls"] = new JArray() };
            var results = Objects(body["clientToolResults"]).ToList();
            if (results.Count > 0)
                answer["reply"] = string.Join("\n\n", results.Select(x => (string)x["result"]));
            else
            {
                var message = ((string)body["message"])?.Trim();
                if (string.IsNullOrEmpty(message)) throw Refuse(400, "The turn has neither a message nor tool results.");
                AddChatMessage(conversation, "User", message, null);
                if ((string)conversation["title"] == null)
                    answer["title"] = conversation["title"] = message.Length > 60 ? message.Substring(0, 60) + "…" : message;
                Answer(answer, message, set);
            }
            AddChatMessage(conversation, "Assistant", (string)answer["reply"], answer);
            return Json(answer);
        }

        private void Answer(JObject answer, string message, ClashSet set)
        {
            var lower = message.ToLowerInvariant();
            var numbers = Regex.Matches(message, @"#(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();
            void Tool(string name, JObject arguments, string reply)
            {
                answer["clientToolCalls"] = new JArray(new JObject { ["id"] = NewId(), ["name"] = name, ["arguments"] = arguments });
                answer["reply"] = reply;
            }
            if (lower.Contains("report"))
                Tool("export_session_report", new JObject(), "Preparing the session report.");
            else if (lower.Contains("export"))
            {
                var format = new[] { "csv", "bcf", "xlsx" }.FirstOrDefault(lower.Contains) ?? "xlsx";
                var scope = numbers.Count > 0 ? null : lower.Contains("selected") ? "selected" : lower.Contains("shown") || lower.Contains("visible") ? "visible" : "all";
                Tool("export_clashes", new JObject { ["format"] = format, ["scope"] = scope, ["clashNumbers"] = new JArray(numbers) },
                    "Exporting " + (numbers.Count > 0 ? numbers.Count + " clash(es)" : scope + " clashes") + " as " + format.ToUpperInvariant() + ".");
            }
            else if (lower.Contains("refresh"))
                Tool("refresh_clash_cards", new JObject(), "Refreshing the clash cards.");
            else if (set == null)
            {
                var sets = _sets.Values.Where(s => (string)s.Info["createdById"] == UserId).OrderBy(s => (string)s.Info["name"]).ToList();
                answer["reply"] = sets.Count == 0
                    ? "You have no published clash sets yet. Publish a clash test from Navisworks first."
                    : "You have " + sets.Count + " clash set(s): " + string.Join(", ", sets.Select(s => s.Info["name"] + " (" + s.Clashes.Count + " clashes)")) + ". Which one should we look at?";
                answer["choices"] = new JArray(sets.Select(s => new JObject { ["label"] = s.Info["name"], ["scopeClashSetId"] = s.Info["id"] }));
            }
            else
            {
                var byStatus = set.Clashes.GroupBy(c => NameOf(c["recommendedStatus"]) ?? "no status").Select(g => g.Key + " " + g.Count());
                answer["reply"] = set.Info["name"] + " has " + set.Clashes.Count + " clashes, " + set.Clashes.Count(c => !(bool)c["isClosed"]) + " open. By status: "
                    + string.Join(", ", byStatus) + ".";
                if (numbers.Count > 0 || lower.Contains("show") || lower.Contains("list"))
                {
                    var query = new JObject { ["clashSetId"] = set.Info["id"], ["page"] = 1, ["pageSize"] = 10 };
                    if (numbers.Count > 0) query["clashNumbers"] = new JArray(numbers);
                    answer["cards"] = CardQuery(query);
                }
            }
        }

        /// <summary>The stored conversation keeps each answer's cards and choices, so a reopened chat shows them again.</summary>
        private static void AddChatMessage(JObject conversation, string sender, string content, JObject answer)
        {
            var data = answer == null ? null : new JObject(answer.Properties().Where(p => p.Name == "cards" || p.Name == "choices"));
            ((JArray)conversation["messages"]).Add(new JObject
            {
                ["sender"] = sender, ["content"] = content, ["timestamp"] = Now(), ["isHiddenMessage"] = false, ["messageType"] = "Text",
                ["additionalMessage"] = data == null || !data.HasValues ? null : data.ToString(Formatting.None)
            });
        }

        /// <summary>{clashSetId, clashGuids?, clashNumbers?, page, pageSize} → one page of cards, the total and the set's workflow choices.</summary>
        private JObject CardQuery(JObject body)
        {
            var set = Set((string)body["clashSetId"]);
            var guids = body["clashGuids"]?.Values<string>().ToList();
            var numbers = body["clashNumbers"]?.Values<int>().ToList();
            var rows = set.Clashes.Where(c => (guids == null || guids.Any(g => Same(g, (string)c["clashGuid"]))) && (numbers == null || numbers.Contains((int)c["clashNumber"]))).ToList();
            int page = Math.Max(1, (int?)body["page"] ?? 1), size = Math.Min(200, Math.Max(1, (int?)body["pageSize"] ?? 10));
            var filter = (JObject)body.DeepClone();
            filter.Remove("page");
            filter.Remove("pageSize");
            var matrixId = (string)set.Info["clashPriorityAssignmentMatrixId"];
            return new JObject
            {
                ["clashSetId"] = set.Info["id"], ["filter"] = filter, ["page"] = page, ["pageSize"] = size, ["totalCount"] = rows.Count,
                ["cards"] = new JArray(rows.Skip((page - 1) * size).Take(size).Select(c =>
                {
                    var card = Hydrated(c);
                    card["clashSetId"] = set.Info["id"];
                    card["commentCount"] = ((JArray)c["comments"]).Count;
                    card["hasViewpointImage"] = c["viewpoint"] is JObject;
                    return card;
                })),
                ["workflowOptions"] = new JObject
                {
                    ["statuses"] = new JArray(Options(matrixId, "status")),
                    ["priorities"] = new JArray(Options(matrixId, "priority")),
                    ["contacts"] = new JArray(new[] { new JObject { ["id"] = Email, ["name"] = FullName, ["email"] = Email } }
                        .Concat(set.Clashes.Select(c => c["recommendedContact"]).OfType<JObject>()).GroupBy(c => ((string)c["email"] ?? "").ToLowerInvariant()).Select(g => g.First())),
                    ["rules"] = new JArray(Rules(Matrix(matrixId)).Select(x => new JObject
                    {
                        ["id"] = x["id"], ["label"] = x["classA"] + " × " + x["classB"],
                        ["defaultStatus"] = Option(matrixId, "status", (string)x["status"]), ["defaultPriority"] = Option(matrixId, "priority", (string)x["priority"])
                    }))
                }
            };
        }
    }
}
