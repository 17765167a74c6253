// Stand-in for the product's web API: projects, clash sets and their clashes (workflow fields,
// comments, attachments, viewpoints and models, grids, element properties, groups), exports,
// coordination sessions and their reports. Jobs (creation, export, report) complete at once from the
// stored data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace LorleVan.WebApiStandIn
{
    public sealed partial class WebApiServer
    {
        /// <summary>A synchronous export larger than this is refused with 413, so the client runs it as a job.</summary>
        private const int MaxSyncExportClashes = 5000;

        private sealed class ClashSet
        {
            public JObject Info;
            public readonly List<JObject> Clashes = new List<JObject>();
            public readonly Dictionary<string, JObject> Properties = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase); // by clash guid
            public JObject Grid, Manifest;
            public long ManifestRevision = 1, MatrixRevision = 1;
            public readonly List<JObject> Sessions = new List<JObject>(), PendingGroups = new List<JObject>(), GroupReports = new List<JObject>();
            public readonly List<string> ContextAssets = new List<string>();
            public readonly Dictionary<string, string> AnalysisRequests = new Dictionary<string, string>(); // request key -> job id
            public readonly HashSet<string> PublishOperations = new HashSet<string>();
        }

        private readonly Dictionary<string, ClashSet> _sets = new Dictionary<string, ClashSet>();
        private readonly Dictionary<string, JObject> _projects = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _creationRequests = new Dictionary<string, JObject>(); // Idempotency-Key -> payload
        private readonly Dictionary<string, (string SetId, byte[] Bytes, string FileName)> _jobs = new Dictionary<string, (string, byte[], string)>();

        private static readonly string ClashDefaults = "{\"clashNumber\":0,\"recommendedStatus\":null,\"recommendedPriority\":null,\"recommendedContact\":null,\"dueDate\":null,"
            + "\"isClosed\":false,\"userModified\":false,\"tags\":[],\"comments\":[],\"attachments\":[],\"analyzed\":false,\"gridLocation\":null,\"matchedClashRuleId\":null,"
            + "\"matchedClashRule\":null,\"matchedRuleAssignmentSource\":null,\"matchedRuleOverrideEvidence\":null,\"matchedRuleOverrideFields\":[],\"matchedRuleIsStale\":false,\"matchedRuleIsMissing\":false}";

        private void MapClashSets()
        {
            Map("GET", "projects", r => Json(new JArray(_projects.Values.OrderBy(p => (string)p["name"]))));
            Map("POST", "projects", CreateProject);

            Map("GET", "clash-sets/creation-capabilities", r => Json(new JObject { ["supportsIdempotentCreation"] = true }));
            Map("GET", "clash-sets/creation-requests/{key}", r => _creationRequests.TryGetValue(r["key"], out var p) ? Json(p) : throw Refuse(404, "No clash set was created under this request key."));
            Map("POST", "clash-sets/start-creation", StartCreation);
            Map("POST", "clash-sets/update-clashes", UpdateClashes);
            Map("GET", "clash-sets", r => Json(new JArray(_sets.Values.Where(s => (string)s.Info["createdById"] == UserId).Select(Summary))));
            Map("GET", "clash-sets/completed-analysis", r => Json(new JArray(_sets.Values.Where(s => (string)s.Info["analysisStatus"] == "Completed").Select(Summary))));
            Map("GET", "clash-sets/{id}", r => Json(Summary(Set(r["id"]))));
            Map("DELETE", "clash-sets/{id}", r => { Set(r["id"]); _sets.Remove(r["id"]); return NoContent(); });
            Map("GET", "clash-sets/{id}/creation-status", r => Json(CreationStatus(Set(r["id"]))));
            Map("GET", "clash-sets/{id}/checkpoint-status", r => Json(CreationStatus(Set(r["id"]))));
            Map("GET", "clash-sets/{id}/analyzed-clashes", AnalyzedClashes);
            Map("GET", "clash-sets/{id}/tags", r => Json(new JObject
            {
                ["tags"] = new JArray(Set(r["id"]).Clashes.SelectMany(c => c["tags"].Values<string>()).GroupBy(t => t).Select(g => new JObject { ["name"] = g.Key, ["count"] = g.Count() }))
            }));
            Map("POST", "clash-sets/{id}/element-properties", ElementProperties);
            Map("POST", "clash-sets/{id}/element-sources", ElementSources);
            Map("POST", "clash-sets/{id}/publish-finalize", FinalizePublish);
            Map("POST", "clash-sets/{id}/compute-locations", ComputeLocations);
            Map("POST", "clash-sets/{id}/sync-confirm", r => { Set(r["id"]).Info["syncConfirmedAt"] = Now(); return Json(new JObject { ["confirmed"] = true }); });
            Map("PUT", "clash-sets/{id}/grid", r => { Set(r["id"]).Grid = r.Obj; return NoContent(); });

            Map("PUT", "clash-sets/{id}/clashes/{cid}", EditClash);
            Map("PATCH", "clash-sets/{id}/clashes/bulk-recommended", BulkRecommended);
            Map("PATCH", "clash-sets/{id}/clashes/{cid}/{field}", r =>
            {
                var set = Set(r["id"]);
                var clash = FindClash(set, r["cid"]);
                SetField(set, clash, r["field"], r.Body.Length == 0 ? new JObject() : r.Obj);
                return Json(Hydrated(clash));
            });
            Map("POST", "clash-sets/{id}/clashes/{cid}/ai-title", AiTitle);
            Map("POST", "clash-sets/{id}/clashes/{cid}/comments", r =>
            {
                var clash = FindClash(Set(r["id"]), r["cid"]);
                var text = (string)r.Obj["text"];
                if (string.IsNullOrWhiteSpace(text)) throw Refuse(400, "The comment is empty.");
                var comment = new JObject { ["id"] = NewId(), ["text"] = text, ["authorName"] = FullName, ["authorEmail"] = Email, ["createdAt"] = Now() };
                ((JArray)clash["comments"]).Add(comment);
                return Json(new JObject { ["id"] = comment["id"] }, 201);
            });
            Map("POST", "clash-sets/{id}/clashes/{cid}/attachments", r => AddAttachment(r, (JArray)FindClash(Set(r["id"]), r["cid"])["attachments"]));
            Map("GET", "clash-sets/{id}/clashes/{cid}/attachments/{aid}", r => StoredFile(r, "application/octet-stream"));
            Map("POST", "clash-sets/{id}/clashes/{cid}/viewpoint", r => StoreClashFile(r, "viewpoint", "camera"));
            Map("GET", "clash-sets/{id}/clashes/{cid}/viewpoint", r => StoredFile(r, "image/png"));
            Map("POST", "clash-sets/{id}/clashes/{cid}/viewpoint-model", r => StoreClashFile(r, "viewpointModel", "metadata"));

            Map("POST", "clash-sets/{id}/groups", CreateGroup);
            Map("GET", "clash-sets/{id}/groups/pending-sync", r => Json(new JArray(Set(r["id"]).PendingGroups)));
            Map("POST", "clash-sets/{id}/groups/sync-report", GroupSyncReport);
            Map("POST", "clash-sets/{id}/groups/{gid}/viewpoint-group", StoreGroupFile);
            Map("POST", "clash-sets/{id}/groups/{gid}/viewpoint-group-model", StoreGroupFile);

            Map("POST", "clash-sets/{id}/export", r => Export(r, background: false));
            Map("POST", "clash-sets/{id}/export/async", r => Export(r, background: true));
            Map("GET", "clash-sets/{id}/export/{job}/status", JobStatus);
            Map("GET", "clash-sets/{id}/export/{job}/download", JobDownload);
            Map("GET", "clash-sets/{id}/report/{job}/status", JobStatus);
            Map("GET", "clash-sets/{id}/report/{job}/download", JobDownload);

            Map("GET", "clash-sets/{id}/coordination-sessions", r => Json(new JArray(Set(r["id"]).Sessions)));
            Map("POST", "clash-sets/{id}/coordination-sessions", StartSession);
            Map("GET", "clash-sets/{id}/coordination-sessions/active", r => ActiveSession(Set(r["id"])) is JObject active ? Json(active) : NoContent());
            Map("GET", "clash-sets/{id}/coordination-sessions/{sid}", r => Json(CoordinationSession(Set(r["id"]), r["sid"])));
            Map("POST", "clash-sets/{id}/coordination-sessions/{sid}/clashes/{cid}/reviewed", Reviewed);
            Map("POST", "clash-sets/{id}/coordination-sessions/{sid}/clashes/{cid}/notes", AddNote);
            Map("POST", "clash-sets/{id}/coordination-sessions/{sid}/attachments", r => AddAttachment(r, (JArray)CoordinationSession(Set(r["id"]), r["sid"])["attachments"]));
            Map("POST", "clash-sets/{id}/coordination-sessions/{sid}/end", EndSession);
            Map("GET", "clash-sets/{id}/coordination-sessions/{sid}/report", SessionReport);
        }

        /// <summary>A copy of what a clash set holds: its clashes, its grid and its element properties by clash guid.</summary>
        public JObject StoredClashSet(string id)
        {
            lock (_gate)
            {
                var set = Set(id);
                return new JObject
                {
                    ["clashes"] = new JArray(set.Clashes.Select(c => c.DeepClone())), ["grid"] = set.Grid?.DeepClone(),
                    ["properties"] = new JObject(set.Properties.Select(p => new JProperty(p.Key, p.Value.DeepClone())))
                };
            }
        }

        private ClashSet Set(string id) => id != null && _sets.TryGetValue(id, out var set) ? set : throw Refuse(404, "The clash set was not found.");

        private static JObject FindClash(ClashSet set, string id)
            => set.Clashes.FirstOrDefault(c => Same((string)c["id"], id) || Same((string)c["clashGuid"], id)) ?? throw Refuse(404, "The clash was not found in this clash set.");

        private static JObject Hydrated(JObject clash)
        {
            var hydrated = (JObject)clash.DeepClone();
            hydrated["clashId"] = clash["id"];
            return hydrated;
        }

        private JObject Summary(ClashSet set)
        {
            var summary = (JObject)set.Info.DeepClone();
            summary["clashCount"] = set.Clashes.Count;
            summary["clashTestGuids"] = new JArray(set.Clashes.Select(c => (string)c["clashTestGuid"]).Where(g => g != null).Distinct());
            summary["matrixName"] = Matrix((string)set.Info["clashPriorityAssignmentMatrixId"])?["name"];
            return summary;
        }

        private Reply CreateProject(Req r)
        {
            var name = ((string)r.Obj["name"])?.Trim();
            // The client shows a refused project's body as it is, so the refusal is a plain JSON string.
            if (string.IsNullOrEmpty(name)) return Json(new JValue("A project needs a name."), 400);
            if (_projects.Values.Any(p => Same((string)p["name"], name))) return Json(new JValue("A project named " + name + " already exists."), 409);
            var project = new JObject { ["id"] = NewId(), ["name"] = name, ["description"] = r.Obj["description"], ["createdTime"] = Now(), ["lastUpdated"] = Now() };
            _projects[(string)project["id"]] = project;
            return Json(project, 201);
        }

        private Reply StartCreation(Req r)
        {
            var key = r.Headers["Idempotency-Key"];
            if (key != null && _creationRequests.TryGetValue(key, out var earlier)) return Json(earlier, 202);
            var body = r.Obj;
            var name = ((string)body["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw Refuse(400, "The clash set needs a name.");
            var projectId = (string)body["projectId"];
            if (!string.IsNullOrEmpty(projectId) && !_projects.ContainsKey(projectId)) throw Refuse(404, "The project was not found.");
            var id = NewId();
            var set = new ClashSet
            {
                Info = new JObject
                {
                    ["id"] = id, ["name"] = name, ["projectId"] = projectId, ["createdTime"] = Now(), ["lastUpdated"] = Now(), ["createdById"] = UserId,
                    ["sharedWithUserCount"] = 0, ["sourceUnits"] = body["sourceUnits"], ["clashPriorityAssignmentMatrixId"] = null, ["matrixAssignmentMode"] = "Default",
                    ["analysisStatus"] = "NotStarted", ["analysisCompletionDate"] = null, ["lastAnalysisFailedCount"] = 0, ["creationJobId"] = NewId()
                }
            };
            AddClashes(set, body["clashes"]);
            _sets[id] = set;
            var payload = new JObject
            {
                ["id"] = set.Info["creationJobId"], ["jobId"] = set.Info["creationJobId"], ["clashSetId"] = id, ["status"] = "Completed",
                ["statusQueryGetUri"] = BaseUrl + "clash-sets/" + id + "/creation-status"
            };
            if (key != null) _creationRequests[key] = payload;
            var reply = Json(payload, 202);
            reply.Headers["Location"] = (string)payload["statusQueryGetUri"];
            return reply;
        }

        private static JObject CreationStatus(ClashSet set) => new JObject
        {
            ["name"] = "CreateClashSet", ["instanceId"] = set.Info["creationJobId"], ["runtimeStatus"] = "Completed", ["clashSetId"] = set.Info["id"],
            ["status"] = "Completed", ["lifecycleState"] = "Completed", ["isTerminal"] = true, ["createdTime"] = set.Info["createdTime"], ["lastUpdatedTime"] = set.Info["lastUpdated"],
            ["totalClashes"] = set.Clashes.Count, ["processedClashes"] = set.Clashes.Count, ["progress"] = 1.0, ["failedCount"] = 0
        };

        /// <summary>Adds new clashes and updates known ones (matched by clashGuid); returns (added, updated).</summary>
        private static (int, int) AddClashes(ClashSet set, JToken clashes)
        {
            int added = 0, updated = 0;
            foreach (var incoming in Objects(clashes))
            {
                var guid = (string)incoming["clashGuid"];
                if (string.IsNullOrWhiteSpace(guid)) throw Refuse(400, "Every clash needs a clashGuid.");
                var known = set.Clashes.FirstOrDefault(c => Same((string)c["clashGuid"], guid));
                var fields = (JObject)incoming.DeepClone();
                fields.Remove("partitionKey");
                if (known != null) { fields.Remove("id"); known.Merge(fields); updated++; continue; }
                var clash = JObject.Parse(ClashDefaults);
                clash.Merge(fields);
                if (string.IsNullOrWhiteSpace((string)clash["id"])) clash["id"] = NewId();
                clash["partitionKey"] = set.Info["id"];
                clash["clashNumber"] = set.Clashes.Count + 1;
                set.Clashes.Add(clash);
                added++;
            }
            set.Info["lastUpdated"] = Now();
            return (added, updated);
        }

        private Reply UpdateClashes(Req r)
        {
            var body = r.Obj;
            var set = Set((string)body["clashSetId"]);
            var (added, updated) = AddClashes(set, body["clashes"]);
            foreach (var key in new[] { "sourceUnits", "coordinationModelProfileId", "coordinationModelProfileRevision", "publishSourceSummary" })
                if (body[key] != null && body[key].Type != JTokenType.Null) set.Info[key] = body[key];
            if ((string)body["publishOperationId"] is string operation) set.PublishOperations.Add(operation);
            // With a matrix assigned, the new and changed clashes are analysed straight away.
            if (Matrix((string)set.Info["clashPriorityAssignmentMatrixId"]) != null) Analyze(set);
            return Json(new JObject { ["clashSetId"] = set.Info["id"], ["added"] = added, ["updated"] = updated, ["clashCount"] = set.Clashes.Count });
        }

        private Reply AnalyzedClashes(Req r)
        {
            var set = Set(r["id"]);
            bool all = r.Query["includeUnanalyzed"] == "true";
            var analyzed = set.Clashes.Where(c => (bool)c["analyzed"]).ToList();
            JObject Count(Func<JObject, string> key) => new JObject(analyzed.Select(key).Where(k => k != null).GroupBy(k => k).Select(g => new JProperty(g.Key, g.Count())));
            var matrixId = (string)set.Info["clashPriorityAssignmentMatrixId"];
            return Json(new JObject
            {
                ["clashSetId"] = set.Info["id"], ["clashSetName"] = set.Info["name"], ["totalAnalyzedClashes"] = analyzed.Count,
                ["analysisStatus"] = set.Info["analysisStatus"], ["analysisCompletionDate"] = set.Info["analysisCompletionDate"],
                ["matrixAssignedDate"] = set.Info["matrixAssignedDate"], ["clashPriorityAssignmentMatrixId"] = matrixId,
                ["analyzedClashes"] = new JArray((all ? set.Clashes : analyzed).Select(Hydrated)),
                ["statistics"] = new JObject
                {
                    ["totalAnalyzed"] = analyzed.Count,
                    ["withMatchedRules"] = analyzed.Count(c => (string)c["matchedClashRuleId"] != null),
                    ["withoutMatchedRules"] = analyzed.Count(c => (string)c["matchedClashRuleId"] == null),
                    ["withOverriddenRuleValues"] = analyzed.Count(c => c["matchedRuleOverrideFields"].Any()),
                    ["withStaleMatchedRules"] = analyzed.Count(c => (bool)c["matchedRuleIsStale"]),
                    ["priorityDistribution"] = Count(c => NameOf(c["recommendedPriority"])),
                    ["statusDistribution"] = Count(c => NameOf(c["recommendedStatus"])),
                    ["topContactCompanies"] = Count(c => (string)(c["recommendedContact"] as JObject)?["company"]),
                    ["topMatchedRules"] = Count(c => (string)c["matchedClashRule"])
                },
                ["availablePriorities"] = new JArray(Options(matrixId, "priority")),
                ["availableStatuses"] = new JArray(Options(matrixId, "status"))
            });
        }

        private static string NameOf(JToken option) => (string)(option as JObject)?["name"];

        /// <summary>One workflow field of a clash, as its PATCH route (or the bulk route) sets it.</summary>
        private void SetField(ClashSet set, JObject clash, string field, JObject body)
        {
            var matrixId = (string)set.Info["clashPriorityAssignmentMatrixId"];
            switch (field)
            {
                case "recommended-status": clash["recommendedStatus"] = Option(matrixId, "status", (string)body["recommendedStatus"]); break;
                case "recommended-priority": clash["recommendedPriority"] = Option(matrixId, "priority", (string)body["recommendedPriority"]); break;
                case "contact":
                    clash["recommendedContact"] = body["email"] == null && body["id"] == null && body["name"] == null ? null
                        : new JObject { ["id"] = body["id"] ?? body["email"], ["name"] = body["name"], ["email"] = body["email"], ["company"] = body["company"] };
                    break;
                case "due-date": clash["dueDate"] = body["dueDate"] ?? JValue.CreateNull(); break;
                case "matched-rule": MatchRule(set, clash, (string)body["ruleId"], (bool?)body["restoreRuleValues"] == true); break;
                case "closed": clash["isClosed"] = (bool?)body["isClosed"] ?? throw Refuse(400, "isClosed is missing."); break;
                case "user-modified": clash["userModified"] = !(bool)clash["userModified"]; break;
                case "title": clash["clashTitle"] = (string)body["title"] is string t && t.Trim().Length > 0 ? t.Trim() : throw Refuse(400, "The title is empty."); break;
                default: throw Refuse(404, "No workflow field " + field + ".");
            }
            if (field == "recommended-status" || field == "recommended-priority" || field == "contact")
            {
                clash["userModified"] = true;
                // A value set by hand over a matched rule's value is recorded as an override of that rule.
                if ((string)clash["matchedClashRuleId"] != null)
                {
                    var name = field.Replace("recommended-", "");
                    if (!clash["matchedRuleOverrideFields"].Values<string>().Contains(name)) ((JArray)clash["matchedRuleOverrideFields"]).Add(name);
                    clash["matchedRuleOverrideEvidence"] = "Set by " + Email + " on " + DateTimeOffset.UtcNow.ToString("u", CultureInfo.InvariantCulture);
                }
            }
            set.Info["lastUpdated"] = Now();
            if (ActiveSession(set) is JObject session) session["changeCount"] = (int)session["changeCount"] + 1;
        }

        private Reply BulkRecommended(Req r)
        {
            var set = Set(r["id"]);
            var body = r.Obj;
            var field = (string)body["field"];
            var route = field == "contact" ? "contact" : "recommended-" + field;
            var value = field == "contact" ? body["contact"] as JObject ?? new JObject() : new JObject { [route == "recommended-status" ? "recommendedStatus" : "recommendedPriority"] = body["value"] };
            var updated = new JArray();
            var failed = new JArray();
            foreach (var id in body["clashIds"]?.Values<string>() ?? Enumerable.Empty<string>())
            {
                try { SetField(set, FindClash(set, id), route, value); updated.Add(id); }
                catch (Refusal refusal) { failed.Add(new JObject { ["clashId"] = id, ["reason"] = refusal.Message }); }
            }
            return Json(new JObject { ["updated"] = updated, ["failed"] = failed });
        }

        private Reply EditClash(Req r)
        {
            var clash = FindClash(Set(r["id"]), r["cid"]);
            foreach (var key in new[] { "clashTitle", "clashDescription" })
                if (r.Obj[key] != null && r.Obj[key].Type != JTokenType.Null) clash[key] = r.Obj[key];
            return Json(clash);
        }

        private Reply AiTitle(Req r)
        {
            var set = Set(r["id"]);
            var clash = FindClash(set, r["cid"]);
            set.Properties.TryGetValue((string)clash["clashGuid"], out var properties);
            var items = new[] { properties?["elementAMetadata"], properties?["elementBMetadata"] }.OfType<JObject>()
                .Select(m => new JObject { ["sourceLabel"] = m["sourceLabel"] ?? m["sourceIdentity"], ["discipline"] = m["discipline"] });
            var title = TitleFrom(new JObject { ["clashModelItems"] = new JArray(items), ["gridLocation"] = clash["gridLocation"] });
            return title == null ? Json(Problem("The clash has no element data to build a title from."), 422) : Json(new JObject { ["title"] = title });
        }

        private Reply ElementProperties(Req r)
        {
            var set = Set(r["id"]);
            int upserted = 0, failed = 0;
            string sample = null;
            foreach (var item in Objects(r.Json))
            {
                var guid = (string)item["clashGuid"];
                if (guid != null && set.Clashes.Any(c => Same((string)c["clashGuid"], guid))) { set.Properties[guid] = item; upserted++; }
                else { failed++; sample = sample ?? "Unknown clash " + guid; }
            }
            return Json(new JObject { ["clashSetId"] = set.Info["id"], ["upserted"] = upserted, ["failed"] = failed, ["errorSample"] = sample });
        }

        private Reply ElementSources(Req r)
        {
            var set = Set(r["id"]);
            var guids = r.Obj["clashGuids"]?.Values<string>().ToList() ?? new List<string>();
            var sources = set.Properties.Where(p => guids.Count == 0 || guids.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                .SelectMany(p => new[] { p.Value["elementAMetadata"], p.Value["elementBMetadata"] }).OfType<JObject>()
                .Select(m => (string)m["sourceLabel"] ?? (string)m["sourceIdentity"]).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct();
            return Json(new JObject { ["clashSetId"] = set.Info["id"], ["sources"] = new JArray(sources) });
        }

        private Reply FinalizePublish(Req r)
        {
            var set = Set(r["id"]);
            if (!set.PublishOperations.Contains((string)r.Obj["publishOperationId"] ?? "")) throw Refuse(404, "The publish operation was not found in this clash set.");
            bool analyze = Matrix((string)set.Info["clashPriorityAssignmentMatrixId"]) != null;
            if (analyze) Analyze(set);
            return Json(new JObject { ["state"] = "Finalized", ["expectedClashes"] = set.Clashes.Count, ["propertyDocuments"] = set.Properties.Count, ["analysisQueued"] = analyze });
        }

        /// <summary>Names each clash's grid location after the nearest grid line and the nearest line crossing it.</summary>
        private Reply ComputeLocations(Req r)
        {
            var set = Set(r["id"]);
            var lines = Objects(set.Grid?["lines"]).Where(l => l["start"] is JArray s && s.Count >= 2 && l["end"] is JArray e && e.Count >= 2).ToList();
            int located = 0;
            foreach (var clash in set.Clashes)
            {
                if (lines.Count == 0 || !set.Properties.TryGetValue((string)clash["clashGuid"], out var p) || !(p["clashPoint"] is JArray point) || point.Count < 2) continue;
                double x = (double)point[0], y = (double)point[1];
                var first = lines.OrderBy(l => Distance(x, y, l)).First();
                var second = lines.Where(l => Math.Abs(Cross(first, l)) > 0.1).OrderBy(l => Distance(x, y, l)).FirstOrDefault();
                clash["gridLocation"] = second == null ? (string)first["label"] : first["label"] + "-" + second["label"];
                located++;
            }
            return Json(new JObject { ["clashSetId"] = set.Info["id"], ["located"] = located }, 202);
        }

        private static double Distance(double x, double y, JToken line)
        {
            double ax = (double)line["start"][0], ay = (double)line["start"][1], bx = (double)line["end"][0], by = (double)line["end"][1];
            double dx = bx - ax, dy = by - ay, length = dx * dx + dy * dy;
            double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / length));
            return Math.Sqrt(Math.Pow(x - ax - t * dx, 2) + Math.Pow(y - ay - t * dy, 2));
        }

        /// <summary>The sine of the angle between two lines (0 for parallel lines).</summary>
        private static double Cross(JToken a, JToken b)
        {
            double ax = (double)a["end"][0] - (double)a["start"][0], ay = (double)a["end"][1] - (double)a["start"][1];
            double bx = (double)b["end"][0] - (double)b["start"][0], by = (double)b["end"][1] - (double)b["start"][1];
            double norm = Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
            return norm == 0 ? 0 : (ax * by - ay * bx) / norm;
        }

        private Reply AddAttachment(Req r, JArray list)
        {
            var file = r.Parts.FirstOrDefault(p => p.FileName != null) ?? throw Refuse(400, "The attachment has no file.");
            var id = NewId();
            _files[r.Path + "/" + id] = file.Data;
            list.Add(new JObject
            {
                ["id"] = id, ["kind"] = r.Field("kind")?.Text, ["caption"] = r.Field("caption")?.Text, ["sessionId"] = r.Field("sessionId")?.Text,
                ["fileName"] = file.FileName, ["bytes"] = file.Data.Length, ["createdAt"] = Now()
            });
            return Json(new JObject { ["id"] = id }, 201);
        }

        private Reply StoredFile(Req r, string contentType)
            => _files.TryGetValue(r.Path, out var bytes) ? File(bytes, contentType) : throw Refuse(404, "Nothing was uploaded here.");

        /// <summary>A clash's viewpoint image or model; a clash not stored yet answers 404, which the client retries.</summary>
        private Reply StoreClashFile(Req r, string kind, string jsonPart)
        {
            var clash = FindClash(Set(r["id"]), r["cid"]);
            var file = r.Field("file") ?? throw Refuse(400, "The upload has no file part.");
            _files[r.Path] = file.Data;
            clash[kind] = new JObject
            {
                ["bytes"] = file.Data.Length, ["uploadedAt"] = Now(), [jsonPart] = r.Field(jsonPart) is Part part ? JToken.Parse(part.Text) : null,
                ["anchor"] = r.Query["ax"] == null ? null : new JArray(new[] { "ax", "ay", "az" }.Select(k => double.Parse(r.Query[k], CultureInfo.InvariantCulture)))
            };
            return NoContent();
        }

        private Reply StoreGroupFile(Req r)
        {
            var set = Set(r["id"]);
            var gid = r["gid"];
            if (!set.Clashes.Any(c => Same((string)c["navGroupGuid"], gid)) && !set.PendingGroups.Concat(set.GroupReports).Any(g => Same((string)g["webGroupId"], gid) || Same((string)g["navGroupGuid"], gid)))
                throw Refuse(404, "The group was not found in this clash set.");
            _files[r.Path] = (r.Field("file") ?? throw Refuse(400, "The upload has no file part.")).Data;
            return NoContent();
        }

        /// <summary>The web app's side of group sync: a group made there waits to be applied in the model.</summary>
        private Reply CreateGroup(Req r)
        {
            var set = Set(r["id"]);
            var name = ((string)r.Obj["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw Refuse(400, "The group needs a name.");
            var members = r.Obj["memberClashGuids"]?.Values<string>().ToList() ?? new List<string>();
            foreach (var guid in members) FindClash(set, guid);
            var group = new JObject
            {
                ["webGroupId"] = NewId(), ["name"] = name, ["desiredOp"] = "create", ["navGroupGuid"] = null, ["navGroupGuids"] = new JArray(), ["memberClashGuids"] = new JArray(members)
            };
            set.PendingGroups.Add(group);
            return Json(group, 201);
        }

        private Reply GroupSyncReport(Req r)
        {
            var set = Set(r["id"]);
            var results = Objects(r.Obj["results"]).ToList();
            foreach (var result in results)
            {
                set.GroupReports.Add(result);
                // A group applied without error is no longer pending; its members now carry the model's group.
                if (!string.IsNullOrWhiteSpace((string)result["error"])) continue;
                var pending = set.PendingGroups.FirstOrDefault(g => (string)g["webGroupId"] == (string)result["webGroupId"]);
                if (pending == null) continue;
                set.PendingGroups.Remove(pending);
                foreach (var guid in pending["memberClashGuids"].Values<string>())
                    if (set.Clashes.FirstOrDefault(c => Same((string)c["clashGuid"], guid)) is JObject member)
                    {
                        member["navGroupGuid"] = result["navGroupGuid"];
                        member["navGroupName"] = pending["name"];
                    }
            }
            return Json(new JObject { ["accepted"] = results.Count });
        }

        private Reply Export(Req r, bool background)
        {
            var set = Set(r["id"]);
            var body = r.Obj;
            if (!Same(((string)body["format"] ?? "csv").Trim(), "csv")) throw Refuse(400, "This server exports CSV only; choose the CSV format.");
            var numbers = body["clashNumbers"]?.Values<int>().ToList() ?? new List<int>();
            var sessionId = (string)body["sessionId"];
            var reviewed = sessionId == null ? null : CoordinationSession(set, sessionId)["reviewedClashIds"].Values<string>().ToList();
            var rows = set.Clashes.Where(c => (numbers.Count == 0 || numbers.Contains((int)c["clashNumber"])) && (reviewed == null || reviewed.Contains((string)c["id"]))).ToList();
            if (!background && rows.Count > MaxSyncExportClashes)
                return Json(new JObject { ["message"] = rows.Count + " clashes are too many for a direct export; it runs as a background job." }, 413);
            var csv = Csv(new[] { "Number", "Title", "Description", "Status", "Priority", "Contact", "Due date", "Closed", "Clash test", "Type", "Distance", "Grid", "Guid" },
                rows.Select(c => new[]
                {
                    (string)c["clashNumber"], (string)c["clashTitle"], (string)c["clashDescription"], NameOf(c["recommendedStatus"]), NameOf(c["recommendedPriority"]),
                    NameOf(c["recommendedContact"]), (string)c["dueDate"], (string)c["isClosed"], (string)c["clashTest"], (string)c["clashType"], (string)c["clashDistance"],
                    (string)c["gridLocation"], (string)c["clashGuid"]
                }));
            var fileName = Regex.Replace((string)set.Info["name"], @"[^\w.-]+", "_") + ".csv";
            return background ? Json(NewJob(set, csv, fileName), 202) : File(csv, "text/csv", fileName);
        }

        private static byte[] Csv(string[] header, IEnumerable<string[]> rows)
        {
            string Cell(string v) => v == null ? "" : v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            var lines = new[] { header }.Concat(rows).Select(row => string.Join(",", row.Select(Cell)));
            return Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
        }

        private JObject NewJob(ClashSet set, byte[] bytes, string fileName)
        {
            var id = NewId();
            _jobs[id] = ((string)set.Info["id"], bytes, fileName);
            return new JObject { ["jobId"] = id, ["status"] = "completed", ["errorSample"] = null };
        }

        private (string SetId, byte[] Bytes, string FileName) Job(Req r)
            => _jobs.TryGetValue(r["job"], out var job) && job.SetId == r["id"] ? job : throw Refuse(404, "The job was not found.");

        private Reply JobStatus(Req r) { Job(r); return Json(new JObject { ["jobId"] = r["job"], ["status"] = "completed", ["errorSample"] = null }); }

        private Reply JobDownload(Req r) { var job = Job(r); return File(job.Bytes, "text/csv", job.FileName); }

        private static JObject ActiveSession(ClashSet set) => set.Sessions.FirstOrDefault(s => (string)s["status"] == "Active");

        private static JObject CoordinationSession(ClashSet set, string id)
            => set.Sessions.FirstOrDefault(s => (string)s["id"] == id) ?? throw Refuse(404, "The coordination session was not found in this clash set.");

        /// <summary>The web app's side: a session starts now, or later when it is scheduled.</summary>
        private Reply StartSession(Req r)
        {
            var set = Set(r["id"]);
            var title = ((string)r.Obj["title"])?.Trim();
            if (string.IsNullOrEmpty(title)) throw Refuse(400, "The session needs a title.");
            var scheduled = (DateTimeOffset?)r.Obj["scheduledStart"];
            bool later = scheduled > DateTimeOffset.UtcNow;
            if (!later && ActiveSession(set) != null) throw Refuse(409, "Another coordination session is active in this clash set.");
            var session = new JObject
            {
                ["id"] = NewId(), ["clashSetId"] = set.Info["id"], ["organizationId"] = OrganizationId, ["title"] = title, ["status"] = later ? "Scheduled" : "Active",
                ["summaryStatus"] = null, ["startedAt"] = later ? null : Now(), ["scheduledStart"] = scheduled, ["endedAt"] = null, ["reviewedCount"] = 0, ["changeCount"] = 0,
                ["noteCount"] = 0, ["decisionCount"] = 0, ["actionItemCount"] = 0, ["aiSummary"] = null, ["reviewedClashIds"] = new JArray(), ["notes"] = new JArray(), ["attachments"] = new JArray()
            };
            set.Sessions.Add(session);
            return Json(session, 201);
        }

        private JObject OpenSession(Req r, out ClashSet set, out JObject clash)
        {
            set = Set(r["id"]);
            var session = CoordinationSession(set, r["sid"]);
            clash = FindClash(set, r["cid"]);
            if ((string)session["status"] != "Active") throw Refuse(409, "The coordination session is not active.");
            return session;
        }

        private Reply Reviewed(Req r)
        {
            var session = OpenSession(r, out _, out var clash);
            var ids = (JArray)session["reviewedClashIds"];
            var known = ids.FirstOrDefault(t => (string)t == (string)clash["id"]);
            bool reviewed = (bool?)r.Obj["reviewed"] ?? throw Refuse(400, "reviewed is missing.");
            if (reviewed && known == null) ids.Add(clash["id"]);
            if (!reviewed) known?.Remove();
            session["reviewedCount"] = ids.Count;
            return Json(new JObject { ["clashId"] = clash["id"], ["reviewed"] = reviewed });
        }

        private Reply AddNote(Req r)
        {
            var session = OpenSession(r, out _, out var clash);
            var text = ((string)r.Obj["text"])?.Trim();
            if (string.IsNullOrEmpty(text)) throw Refuse(400, "The note is empty.");
            var attachmentIds = r.Obj["attachmentIds"]?.Values<string>().ToList() ?? new List<string>();
            if (attachmentIds.Except(session["attachments"].Select(a => (string)a["id"])).Any()) throw Refuse(400, "The note names an attachment this session does not have.");
            ((JArray)session["notes"]).Add(new JObject { ["clashId"] = clash["id"], ["text"] = text, ["attachmentIds"] = new JArray(attachmentIds), ["authorName"] = FullName, ["createdAt"] = Now() });
            session["noteCount"] = ((JArray)session["notes"]).Count;
            return Json(new JObject { ["noteCount"] = session["noteCount"] });
        }

        private Reply EndSession(Req r)
        {
            var set = Set(r["id"]);
            var session = CoordinationSession(set, r["sid"]);
            if ((string)session["status"] == "Ended") throw Refuse(409, "The coordination session has already ended.");
            session["status"] = "Ended";
            session["endedAt"] = Now();
            session["summaryStatus"] = "Completed";
            var notes = session["notes"].Select(n => (string)n["text"]).Take(5).ToList();
            session["aiSummary"] = new JObject
            {
                ["text"] = session["title"] + ": " + session["reviewedCount"] + " of " + set.Clashes.Count + " clashes reviewed, " + session["changeCount"] + " changes, "
                    + session["noteCount"] + " notes." + (notes.Count == 0 ? "" : " Notes: " + string.Join("; ", notes) + ".")
            };
            return Json(session);
        }

        /// <summary>The closing report of a session, as a finished job (CSV: the counts, then one row per reviewed clash unless detail=false).</summary>
        private Reply SessionReport(Req r)
        {
            var set = Set(r["id"]);
            var session = CoordinationSession(set, r["sid"]);
            var rows = new List<string[]>
            {
                new[] { "Title", (string)session["title"] }, new[] { "Status", (string)session["status"] }, new[] { "Reviewed", (string)session["reviewedCount"] },
                new[] { "Changes", (string)session["changeCount"] }, new[] { "Notes", (string)session["noteCount"] }
            };
            if (r.Query["detail"] != "false")
                rows.AddRange(session["reviewedClashIds"].Select(id => FindClash(set, (string)id)).Select(c => new[]
                {
                    (string)c["clashNumber"], (string)c["clashTitle"], NameOf(c["recommendedStatus"]), NameOf(c["recommendedPriority"]),
                    string.Join(" | ", session["notes"].Where(n => (string)n["clashId"] == (string)c["id"]).Select(n => (string)n["text"]))
                }));
            var fileName = Regex.Replace((string)session["title"], @"[^\w.-]+", "_") + "-report.csv";
            return Json(NewJob(set, Csv(new[] { "Session", (string)set.Info["name"] }, rows), fileName));
        }
    }
}
