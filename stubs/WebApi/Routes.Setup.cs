// Stand-in for the product's web API: clash matrices and rules, priority and status options, a clash
// set's matrix assignment and its analysis (the matrix's rules applied to the clashes' element
// sources), coordination profiles (their class inventory, matrix generation, and the search sets and
// clash tests built from both), model-source
// mappings, context manifests and tiles, and the context-model library.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorleVan.WebApiStandIn
{
    public sealed partial class WebApiServer
    {
        private const int RuleLimit = 5000;
        private static readonly string[] DefaultPriorities = { "Critical", "High", "Medium", "Low" };
        private static readonly string[] DefaultStatuses = { "New", "Active", "Reviewed", "Approved", "Resolved" };
        private static readonly string[] Colors = { "#D32F2F", "#F57C00", "#FBC02D", "#388E3C", "#1976D2", "#7B1FA2", "#5D4037" };

        private readonly Dictionary<string, JObject> _matrices = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _profiles = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _mappings = new Dictionary<string, JObject>(); // "projectId|federation" -> set
        private readonly Dictionary<string, JObject> _assets = new Dictionary<string, JObject>();
        private readonly Dictionary<string, (JObject Reservation, JObject State)> _uploads = new Dictionary<string, (JObject, JObject)>(); // by request id

        private void MapSetup()
        {
            Map("POST", "clash-matrices/check-limit", r =>
            {
                int classes = (int?)r.Obj["classCount"] ?? 0, rules = classes * (classes + 1) / 2;
                return Json(new JObject
                {
                    ["canCreateMatrix"] = rules <= RuleLimit, ["ruleLimit"] = RuleLimit, ["hardRuleLimit"] = RuleLimit, ["maxEntryCount"] = RuleLimit,
                    ["ruleStorageKind"] = "inline", ["supportsPagedRules"] = false, ["rulePageSize"] = 0, ["protocolVersion"] = 1
                });
            });
            Map("GET", "clash-matrices", r => Json(new JArray(_matrices.Values)));
            Map("POST", "clash-matrices", r => Json(SaveMatrix(r.Obj), 201));
            Map("GET", "clash-matrices/{m}", r => Json(FindMatrix(r["m"])));
            Map("DELETE", "clash-matrices/{m}", r =>
            {
                FindMatrix(r["m"]);
                if (_sets.Values.Any(s => (string)s.Info["clashPriorityAssignmentMatrixId"] == r["m"])) throw Refuse(409, "A clash set uses this matrix.");
                _matrices.Remove(r["m"]);
                return NoContent();
            });
            Map("POST", "clash-matrices/{m}/rules", r => Json(SaveRule(FindMatrix(r["m"]), null, r.Obj), 201));
            Map("PUT", "clash-matrices/{m}/rules/{rule}", r => Json(SaveRule(FindMatrix(r["m"]), r["rule"], r.Obj)));
            Map("DELETE", "clash-matrices/{m}/rules/{rule}", r =>
            {
                var matrix = FindMatrix(r["m"]);
                (Rules(matrix).FirstOrDefault(x => (string)x["id"] == r["rule"]) ?? throw Refuse(404, "The rule was not found.")).Remove();
                Touch(matrix);
                return NoContent();
            });
            Map("GET", "clash-matrices/{m}/rules/all", r => Json(FindMatrix(r["m"])["rules"]));
            Map("PUT", "clash-matrices/{m}/metadata", r =>
            {
                var matrix = FindMatrix(r["m"]);
                if (string.IsNullOrWhiteSpace((string)r.Obj["name"])) throw Refuse(400, "The matrix needs a name.");
                matrix["name"] = r.Obj["name"];
                matrix["description"] = r.Obj["description"];
                return Json(matrix);
            });
            Map("GET", "clash-matrices/{m}/unique-classes", r => Json(new JObject
            {
                ["matrixId"] = r["m"], ["classes"] = new JArray(Rules(FindMatrix(r["m"])).SelectMany(x => new[] { (string)x["classA"], (string)x["classB"] }).Distinct().OrderBy(c => c))
            }));
            Map("GET", "clash-matrices/{m}/priority-options", r => { FindMatrix(r["m"]); return Json(new JObject { ["priorityOptions"] = new JArray(Options(r["m"], "priority")) }); });
            Map("GET", "clash-matrices/{m}/status-options", r => { FindMatrix(r["m"]); return Json(new JObject { ["statusOptions"] = new JArray(Options(r["m"], "status")) }); });
            Map("GET", "clash-sets/{id}/dependent-matrices", r =>
            {
                var matrix = Matrix((string)Set(r["id"]).Info["clashPriorityAssignmentMatrixId"]);
                return Json(new JObject { ["clashSetId"] = r["id"], ["dependentMatrices"] = new JArray(new[] { matrix }.Where(m => m != null).Select(m => new JObject { ["id"] = m["id"], ["name"] = m["name"] })) });
            });

            // The prepared publication's matrix protocol (note: "clashsets", without the hyphen).
            Map("GET", "clashsets/{set}/matrix-assignment", r => Json(Assignment(Set(r["set"]))));
            Map("POST", "clashsets/matrix-assignment/validate", r =>
            {
                var setId = (string)r.Obj["existingSetId"];
                bool valid = Matrix((string)r.Obj["matrixId"]) != null && (setId == null || _sets.ContainsKey(setId));
                return Json(new JObject { ["protocolVersion"] = 1, ["valid"] = valid });
            });
            Map("PUT", "clashsets/{set}/matrix/{m}", r => AssignMatrix(r, FindMatrix(r["m"])));
            Map("DELETE", "clashsets/{set}/matrix", r => AssignMatrix(r, null));
            Map("POST", "clashsets/{set}/analyze", EnqueueAnalysis);

            Map("GET", "coordination-model-profiles", r => Json(new JArray(_profiles.Values.Select(ProfileView))));
            Map("POST", "coordination-model-profiles", CreateProfile);
            Map("GET", "coordination-model-profiles/{p}", r => Json(ProfileView(Profile(r["p"]))));
            Map("POST", "coordination-model-profiles/{p}/rescan", r =>
            {
                var profile = Revise(r);
                profile["sources"] = r.Obj["sources"] ?? new JArray();
                profile["extractionMapping"] = r.Obj["extractionMapping"];
                profile["classInventory"] = r.Obj["classInventory"] ?? new JArray();
                return Json(ProfileView(profile));
            });
            Map("PUT", "coordination-model-profiles/{p}/matrix", r =>
            {
                var matrix = FindMatrix((string)r.Obj["matrixId"]);
                var profile = Revise(r);
                profile["defaultMatrixId"] = matrix["id"];
                return Json(ProfileView(profile));
            });
            Map("POST", "coordination-model-profiles/{p}/generate-matrix", GenerateMatrix);
            Map("POST", "coordination-model-profiles/{p}/matrix-generation/cancel", r =>
            {
                var operation = Profile(r["p"])["matrixGeneration"] as JObject;
                if ((string)operation?["operationId"] != (string)r.Obj["operationId"]) throw Refuse(404, "The matrix generation was not found.");
                throw Refuse(409, "The matrix generation has already finished.");
            });
            Map("GET", "coordination-model-profiles/{p}/materialization/manifest", r => Json(Materialize(Profile(r["p"]), manifest: true, out _)));
            Map("GET", "coordination-model-profiles/{p}/materialization/pages/{i}", MaterializationPage);
            Map("GET", "coordination-model-profiles/{p}/materialization", r => Json(Materialize(Profile(r["p"]), manifest: false, out _)));
            Map("POST", "coordination-model-profiles/{p}/installation", r =>
            {
                ((JArray)Profile(r["p"])["installations"]).Add(new JObject { ["report"] = r.Obj, ["reportedAt"] = Now() });
                return Json(new JObject { ["recorded"] = true });
            });

            Map("GET", "model-source-mappings/capabilities", r => Json(new JObject { ["explicitAssignments"] = true, ["requiresETag"] = true, ["schemaVersion"] = 1 }));
            Map("GET", "model-source-mappings", r => _mappings.TryGetValue(MappingKey(r), out var set) ? WithETag(set) : throw Refuse(404, "No mappings are saved for this federation."));
            Map("PUT", "model-source-mappings", SaveMappings);
            Map("POST", "model-source-mappings/validate", r =>
            {
                var diagnostics = MappingDiagnostics(r.Obj["sources"]);
                return Json(new JObject { ["valid"] = diagnostics.Count == 0, ["diagnostics"] = new JArray(diagnostics) });
            });

            Map("GET", "clash-sets/{id}/context-manifest", r =>
            {
                var set = Set(r["id"]);
                var reply = Json(set.Manifest ?? new JObject { ["schemaVersion"] = 1, ["tiles"] = new JArray() });
                reply.Headers["X-Context-Manifest-Revision"] = set.ManifestRevision.ToString();
                return reply;
            });
            Map("POST", "clash-sets/{id}/context-manifest", r =>
            {
                var set = Set(r["id"]);
                set.Manifest = r.Obj;
                set.ManifestRevision++;
                return Json(set.Manifest);
            });
            Map("POST", "clash-sets/{id}/context-manifest/clear", r =>
            {
                var set = Set(r["id"]);
                if ((string)r.Obj["manifestRevision"] != set.ManifestRevision.ToString()) throw Refuse(409, "The context manifest changed since it was read.");
                set.Manifest = null;
                foreach (var key in _files.Keys.Where(k => k.StartsWith(r.Path.Replace("context-manifest/clear", "context/"))).ToList()) _files.Remove(key);
                return Json(new JObject { ["manifestRevision"] = (++set.ManifestRevision).ToString() });
            });
            Map("POST", "clash-sets/{id}/context/{tile}", r => { Set(r["id"]); _files[r.Path] = (r.Field("file") ?? throw Refuse(400, "The upload has no file part.")).Data; return NoContent(); });
            Map("DELETE", "clash-sets/{id}/context/{tile}", r => { Set(r["id"]); return _files.Remove(r.Path) ? NoContent() : throw Refuse(404, "The tile was not found."); });

            Map("GET", "context-models/capabilities", r => Json(new JObject
            {
                ["protocolVersion"] = 1, ["libraryEnabled"] = true, ["canPublishNative"] = true, ["maxTileBytes"] = 64L << 20, ["maxTotalBytes"] = 2L << 30
            }));
            Map("GET", "context-models", r => Json(new JArray(_assets.Values.Select(AssetView))));
            Map("GET", "context-models/{asset}/usage", r =>
            {
                var asset = Asset(r["asset"]);
                var sets = _sets.Values.Where(s => s.ContextAssets.Contains(r["asset"])).Select(s => new JObject { ["clashSetId"] = s.Info["id"], ["name"] = s.Info["name"] });
                return Json(new JObject { ["assetRevision"] = asset["revision"], ["usageRevision"] = asset["usageRevision"], ["clashSets"] = new JArray(sets) });
            });
            Map("POST", "context-models/native/reserve", Reserve);
            Map("GET", "context-models/{asset}/native/{v}/status", r => Json(Upload(r, r.Query["requestId"]).State));
            Map("PUT", "context-models/{asset}/native/{v}/tiles/{key}", UploadTile);
            Map("POST", "context-models/{asset}/native/{v}/finalize", FinalizeUpload);
            Map("POST", "context-models/{asset}/native/{v}/cancel", r =>
            {
                var state = Upload(r, (string)r.Obj["requestId"]).State;
                if ((string)state["status"] == "Ready") throw Refuse(409, "The generation is already active.");
                state["status"] = "Cancelled";
                return Json(state);
            });
            Map("GET", "clash-sets/{id}/context-assets", r => Json(new JArray(Set(r["id"]).ContextAssets.Select(id => new JObject
            {
                ["assetId"] = id, ["name"] = _assets[id]["name"], ["version"] = _assets[id]["activeVersion"], ["alignmentState"] = "PendingReview"
            }))));
            Map("POST", "clash-sets/{id}/context-assets", r =>
            {
                var set = Set(r["id"]);
                var asset = Asset((string)r.Obj["assetId"]);
                if (asset["activeVersion"].Type == JTokenType.Null) throw Refuse(409, "The model has no finished version to attach.");
                if (!set.ContextAssets.Contains((string)asset["id"])) { set.ContextAssets.Add((string)asset["id"]); asset["usageRevision"] = (long)asset["usageRevision"] + 1; }
                return Json(new JObject { ["assetId"] = asset["id"], ["clashSetId"] = set.Info["id"] });
            });
            Map("DELETE", "clash-sets/{id}/context-assets/{asset}", r =>
            {
                if (!Set(r["id"]).ContextAssets.Remove(r["asset"])) throw Refuse(404, "The model is not attached to this clash set.");
                Asset(r["asset"])["usageRevision"] = (long)_assets[r["asset"]]["usageRevision"] + 1;
                return NoContent();
            });
        }

        // ---- matrices, options and analysis ----

        private JObject Matrix(string id) => id != null && _matrices.TryGetValue(id, out var matrix) ? matrix : null;

        private JObject FindMatrix(string id) => Matrix(id) ?? throw Refuse(404, "The matrix was not found.");

        private static IEnumerable<JObject> Rules(JObject matrix) => Objects(matrix?["rules"]);

        private static void Touch(JObject matrix)
        {
            matrix["updatedAt"] = Now();
            matrix["rulesRevision"] = (long)matrix["rulesRevision"] + 1;
        }

        private JObject SaveMatrix(JObject body)
        {
            if (string.IsNullOrWhiteSpace((string)body["name"])) throw Refuse(400, "The matrix needs a name.");
            var matrix = new JObject { ["id"] = (string)body["id"] ?? NewId(), ["name"] = body["name"], ["description"] = body["description"], ["rules"] = new JArray(), ["rulesRevision"] = 0 };
            if (_matrices.ContainsKey((string)matrix["id"])) throw Refuse(409, "A matrix with this id already exists.");
            foreach (var rule in Objects(body["rules"])) SaveRule(matrix, null, rule);
            Touch(matrix);
            _matrices[(string)matrix["id"]] = matrix;
            return matrix;
        }

        /// <summary>Adds a rule (ruleId null) or replaces one; a class pair has one rule, in either order.</summary>
        private static JObject SaveRule(JObject matrix, string ruleId, JObject body)
        {
            string a = ((string)body["classA"])?.Trim(), b = ((string)body["classB"])?.Trim();
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) throw Refuse(400, "A rule needs two classes.");
            var existing = ruleId == null ? null : Rules(matrix).FirstOrDefault(x => (string)x["id"] == ruleId) ?? throw Refuse(404, "The rule was not found.");
            if (Rules(matrix).Any(x => x != existing && Pairs(x, a, b))) throw Refuse(409, "The matrix already has a rule for " + a + " and " + b + ".");
            if (Rules(matrix).Count() >= RuleLimit && existing == null) throw Refuse(400, "The matrix has reached its limit of " + RuleLimit + " rules.");
            var rule = new JObject { ["id"] = ruleId ?? (string)body["id"] ?? NewId(), ["classA"] = a, ["classB"] = b, ["priority"] = body["priority"], ["status"] = body["status"] };
            if (existing != null) existing.Replace(rule); else ((JArray)matrix["rules"]).Add(rule);
            Touch(matrix);
            return rule;
        }

        private static bool Pairs(JToken rule, string a, string b)
            => (Same((string)rule["classA"], a) && Same((string)rule["classB"], b)) || (Same((string)rule["classA"], b) && Same((string)rule["classB"], a));

        /// <summary>The organisation's default options plus every name the matrix's rules use.</summary>
        private IEnumerable<JObject> Options(string matrixId, string kind)
        {
            var names = (kind == "priority" ? DefaultPriorities : DefaultStatuses)
                .Concat(Rules(Matrix(matrixId)).Select(x => (string)x[kind]).Where(n => !string.IsNullOrWhiteSpace(n)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return names.Select((name, i) => new JObject
            {
                ["id"] = kind + "-" + name.Trim().ToLowerInvariant().Replace(' ', '-'), ["name"] = name, ["color"] = Colors[i % Colors.Length], ["displayOrder"] = i, ["isActive"] = true
            });
        }

        private JObject Option(string matrixId, string kind, string idOrName)
            => idOrName == null ? null
            : Options(matrixId, kind).FirstOrDefault(o => Same((string)o["id"], idOrName) || Same((string)o["name"], idOrName)) ?? throw Refuse(400, "There is no " + kind + " option " + idOrName + ".");

        private void MatchRule(ClashSet set, JObject clash, string ruleId, bool restoreRuleValues)
        {
            var matrixId = (string)set.Info["clashPriorityAssignmentMatrixId"];
            var rule = ruleId == null ? null : Rules(Matrix(matrixId)).FirstOrDefault(x => (string)x["id"] == ruleId) ?? throw Refuse(404, "The rule is not in the clash set's matrix.");
            clash["matchedClashRuleId"] = ruleId;
            clash["matchedClashRule"] = rule == null ? null : rule["classA"] + " × " + rule["classB"];
            clash["matchedRuleAssignmentSource"] = rule == null ? null : "User";
            clash["matchedRuleIsMissing"] = false;
            if (rule == null || restoreRuleValues || !clash["matchedRuleOverrideFields"].Any()) ApplyRule(matrixId, clash, rule);
        }

        private void ApplyRule(string matrixId, JObject clash, JObject rule)
        {
            clash["recommendedPriority"] = rule == null ? null : Option(matrixId, "priority", (string)rule["priority"]);
            clash["recommendedStatus"] = rule == null ? null : Option(matrixId, "status", (string)rule["status"]);
            clash["matchedRuleOverrideFields"] = new JArray();
            clash["matchedRuleOverrideEvidence"] = null;
        }

        /// <summary>
        /// Runs the clash set's matrix over its clashes: a clash whose two elements' source labels (or
        /// disciplines) form a rule's class pair takes that rule's priority and status, unless set by hand.
        /// A clash without element data cannot be matched and counts as failed.
        /// </summary>
        private void Analyze(ClashSet set)
        {
            var matrixId = (string)set.Info["clashPriorityAssignmentMatrixId"];
            int failed = 0;
            foreach (var clash in set.Clashes)
            {
                set.Properties.TryGetValue((string)clash["clashGuid"], out var p);
                var classes = new[] { p?["elementAMetadata"], p?["elementBMetadata"] }.OfType<JObject>()
                    .Select(m => (string)m["sourceLabel"] ?? (string)m["discipline"]).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                clash["analyzed"] = true;
                if (classes.Count < 2) { failed++; continue; }
                if ((bool)clash["userModified"]) continue;
                var rule = Rules(Matrix(matrixId)).FirstOrDefault(x => Pairs(x, classes[0], classes[1]));
                clash["matchedClashRuleId"] = rule?["id"];
                clash["matchedClashRule"] = rule == null ? null : rule["classA"] + " × " + rule["classB"];
                clash["matchedRuleAssignmentSource"] = rule == null ? null : "Matrix";
                ApplyRule(matrixId, clash, rule);
            }
            set.Info["analysisStatus"] = "Completed";
            set.Info["analysisCompletionDate"] = Now();
            set.Info["lastAnalysisFailedCount"] = failed;
        }

        private JObject Assignment(ClashSet set) => new JObject
        {
            ["protocolVersion"] = 1, ["matrixId"] = set.Info["clashPriorityAssignmentMatrixId"], ["assignmentMode"] = set.Info["matrixAssignmentMode"],
            ["revision"] = set.MatrixRevision.ToString(), ["analysisJobId"] = set.Info["analysisJobId"], ["analysisStatus"] = set.Info["analysisStatus"]
        };

        private static void CheckRevision(Req r, ClashSet set)
        {
            if (r.Headers["X-LorleVan-Matrix-Revision"] != set.MatrixRevision.ToString())
                throw Refuse(412, "The clash set's matrix assignment changed (revision " + set.MatrixRevision + "). Review it before retrying.");
        }

        private Reply AssignMatrix(Req r, JObject matrix)
        {
            var set = Set(r["set"]);
            CheckRevision(r, set);
            set.Info["clashPriorityAssignmentMatrixId"] = matrix?["id"];
            set.Info["matrixAssignmentMode"] = matrix == null ? "Default" : "Explicit";
            set.Info["matrixAssignedDate"] = matrix == null ? null : Now();
            set.Info["analysisStatus"] = "NotStarted";
            set.MatrixRevision++;
            return Json(Assignment(set));
        }

        private Reply EnqueueAnalysis(Req r)
        {
            var set = Set(r["set"]);
            var key = r.Headers["X-LorleVan-Analysis-Request-Key"] ?? NewId();
            if (set.AnalysisRequests.TryGetValue(key, out var earlier)) return Json(new JObject { ["jobId"] = earlier, ["status"] = "AlreadyAccepted" });
            CheckRevision(r, set);
            if (Matrix((string)set.Info["clashPriorityAssignmentMatrixId"]) == null) throw Refuse(409, "Assign a matrix to the clash set before analysing it.");
            var job = NewId();
            set.AnalysisRequests[key] = job;
            set.Info["analysisJobId"] = job;
            Analyze(set);
            return Json(new JObject { ["jobId"] = job, ["status"] = "Completed" });
        }

        // ---- coordination profiles ----

        private JObject Profile(string id) => _profiles.TryGetValue(id, out var profile) ? profile : throw Refuse(404, "The coordination setup was not found.");

        private static JObject ProfileView(JObject profile)
        {
            var view = (JObject)profile.DeepClone();
            view.Remove("installations");
            return view;
        }

        private Reply CreateProfile(Req r)
        {
            var body = r.Obj;
            if (string.IsNullOrWhiteSpace((string)body["name"])) throw Refuse(400, "The coordination setup needs a name.");
            if (!Objects(body["sources"]).Any()) throw Refuse(400, "The coordination setup needs at least one model source.");
            var profile = new JObject
            {
                ["id"] = NewId(), ["name"] = body["name"], ["projectId"] = body["projectId"], ["federationIdentity"] = body["federationIdentity"], ["sources"] = body["sources"],
                ["extractionMapping"] = body["extractionMapping"], ["classInventory"] = body["classInventory"] ?? new JArray(),
                ["revision"] = 1, ["defaultMatrixId"] = null, ["matrixGeneration"] = null, ["installations"] = new JArray()
            };
            _profiles[(string)profile["id"]] = profile;
            return Json(ProfileView(profile), 201);
        }

        private JObject Revise(Req r)
        {
            var profile = Profile(r["p"]);
            if ((long?)r.Obj["expectedRevision"] != (long)profile["revision"]) throw Refuse(412, "The coordination setup changed on the server. Refresh before trying again.");
            profile["revision"] = (long)profile["revision"] + 1;
            return profile;
        }

        /// <summary>The scanned classes the user kept selected.</summary>
        private static List<JObject> Classes(JObject profile) => Objects(profile["classInventory"]).Where(e => (bool?)e["selected"] != false && !string.IsNullOrWhiteSpace((string)e["className"])).ToList();

        /// <summary>A matrix over the profile's scanned classes: one rule for every pair of classes (each with itself too).</summary>
        private Reply GenerateMatrix(Req r)
        {
            var profile = Profile(r["p"]);
            var requestId = (string)r.Obj["requestId"] ?? NewId();
            if ((string)(profile["matrixGeneration"] as JObject)?["requestId"] == requestId)
                return Json(new JObject { ["profile"] = ProfileView(profile), ["operation"] = profile["matrixGeneration"] });
            var names = Classes(profile).Select(e => (string)e["className"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0) throw Refuse(409, "Scan the model sources' classes before generating a matrix.");
            var rules = names.SelectMany((a, i) => names.Skip(i).Select(b => new JObject { ["classA"] = a, ["classB"] = b, ["priority"] = "Medium", ["status"] = "New" }));
            var matrix = SaveMatrix(new JObject { ["name"] = profile["name"] + " matrix", ["description"] = "Generated from " + names.Count + " classes.", ["rules"] = new JArray(rules) });
            profile["defaultMatrixId"] = matrix["id"];
            profile["revision"] = (long)profile["revision"] + 1;
            profile["matrixGeneration"] = new JObject { ["operationId"] = NewId(), ["requestId"] = requestId, ["status"] = 2 /* Completed */, ["message"] = null, ["progress"] = 1.0 };
            return Json(new JObject { ["profile"] = ProfileView(profile), ["operation"] = profile["matrixGeneration"] });
        }

        private const int PageSize = 100;

        /// <summary>
        /// The search sets (one per scanned class: a group per source, level and raw value holding the
        /// class condition, and the discipline condition where the source reads its discipline from a
        /// property) and clash tests (one per rule of the profile's matrix whose classes were scanned).
        /// </summary>
        private JObject Materialize(JObject profile, bool manifest, out List<JArray> pages)
        {
            var matrix = Matrix((string)profile["defaultMatrixId"]) ?? throw Refuse(409, "Generate or choose a matrix for this coordination setup first.");
            var mapping = profile["extractionMapping"] as JObject;
            var classes = Classes(profile).GroupBy(e => (string)e["className"], StringComparer.OrdinalIgnoreCase).ToList();
            if (mapping == null || classes.Count == 0) throw Refuse(409, "Scan the model sources' classes before installing this coordination setup.");
            string KeyOf(string name) => classes.Any(c => Same(c.Key, name)) ? "class-" + Sha256Hex(System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant())).Substring(0, 16) : null;
            JObject Group(JObject variant)
            {
                var sourceId = (string)variant["sourceId"];
                var classProperty = Objects(mapping["perSource"]).FirstOrDefault(p => (string)p["sourceId"] == sourceId)?["classProperty"] ?? throw Refuse(400, "The mapping names no class property for source " + sourceId + ".");
                var assignment = Objects(mapping["sourceAssignments"]?["sources"]).FirstOrDefault(a => (string)a["sourceId"] == sourceId);
                var level = Objects(assignment?["levelOverrides"]).FirstOrDefault(l => Same((string)l["levelIdentity"], (string)variant["levelIdentity"]));
                var discipline = (level?["disciplineBinding"] as JObject) ?? assignment?["disciplineBinding"] as JObject;
                var conditions = new JArray(new JObject { ["property"] = classProperty, ["value"] = variant["rawClass"] });
                if ((int?)discipline?["mode"] == 3 /* ModelProperty */) conditions.Add(new JObject { ["property"] = discipline["property"], ["value"] = variant["rawDiscipline"] });
                return new JObject { ["sourceId"] = sourceId, ["levelIdentity"] = variant["levelIdentity"], ["conditions"] = conditions };
            }
            var searchSets = new JArray(classes.Select(c => new JObject
            {
                ["key"] = KeyOf(c.Key), ["name"] = c.Key, ["folder"] = profile["name"],
                ["groups"] = new JArray(c.SelectMany(e => Objects(e["variants"])).Select(Group))
            }));
            var tests = new JArray();
            var skipped = new JArray();
            var absent = new JArray();
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in Rules(matrix))
            {
                string a = (string)rule["classA"], b = (string)rule["classB"];
                named.Add(a); named.Add(b);
                var missing = new[] { a, b }.Where(n => KeyOf(n) == null).Distinct().ToList();
                if (missing.Count > 0)
                {
                    skipped.Add(new JObject { ["ruleId"] = rule["id"], ["reason"] = "The model has no class " + string.Join(" or ", missing) + "." });
                    foreach (var n in missing) absent.Add(new JObject { ["className"] = n, ["matchDiscipline"] = null });
                    continue;
                }
                // The property order and types are the client's own, so the page hashes agree.
                tests.Add(new JObject
                {
                    ["ruleId"] = rule["id"], ["name"] = a + " vs " + b, ["setAKey"] = KeyOf(a), ["setBKey"] = KeyOf(b),
                    ["selfIntersect"] = Same(a, b), ["detectionType"] = 0, ["toleranceMeters"] = 0.0
                });
            }
            var unused = new JArray(classes.Where(c => !named.Contains(c.Key)).SelectMany(c => c).Select(e => new JObject { ["className"] = e["className"], ["matchDiscipline"] = e["matchDiscipline"] }));
            var result = new JObject
            {
                ["profileId"] = profile["id"], ["profileRevision"] = profile["revision"], ["matrixId"] = matrix["id"], ["matrixUpdatedAt"] = matrix["updatedAt"],
                ["definitionHash"] = Sha256Hex(System.Text.Encoding.UTF8.GetBytes(new JArray(searchSets, tests).ToString(Formatting.None))),
                ["searchSets"] = searchSets, ["warnings"] = new JArray(), ["skippedRules"] = skipped,
                ["matrixEndpointsAbsentFromModel"] = absent, ["modelEndpointsAbsentFromMatrix"] = unused
            };
            pages = Enumerable.Range(0, (tests.Count + PageSize - 1) / PageSize).Select(i => new JArray(tests.Skip(i * PageSize).Take(PageSize))).ToList();
            if (!manifest) { result["clashTests"] = tests; return result; }
            result["matrixRuleGenerationId"] = matrix["id"] + ":" + matrix["rulesRevision"];
            result["matrixRulesRevision"] = matrix["rulesRevision"];
            result["clashTestCount"] = tests.Count;
            result["pageSize"] = PageSize;
            result["pageCount"] = pages.Count;
            result["pageHashes"] = new JArray(pages.Select(p => Sha256Hex(System.Text.Encoding.UTF8.GetBytes(p.ToString(Formatting.None)))));
            return result;
        }

        private Reply MaterializationPage(Req r)
        {
            var profile = Profile(r["p"]);
            var plan = Materialize(profile, manifest: true, out var pages);
            if (r.Query["profileRevision"] != (string)plan["profileRevision"] || r.Query["definitionHash"] != (string)plan["definitionHash"])
                throw Refuse(409, "The coordination plan changed. Refresh before installing.");
            int index = int.TryParse(r["i"], out var i) && i >= 0 && i < (int)plan["pageCount"] ? i : throw Refuse(404, "The page was not found.");
            return Json(new JObject
            {
                ["profileId"] = profile["id"], ["profileRevision"] = plan["profileRevision"], ["definitionHash"] = plan["definitionHash"], ["pageIndex"] = index,
                ["pageCount"] = plan["pageCount"], ["pageHash"] = plan["pageHashes"][index], ["clashTests"] = pages[index]
            });
        }

        // ---- model-source mappings ----

        private static string MappingKey(Req r) => (r.Query["projectId"] ?? "") + "|" + (r.Query["federationIdentity"] ?? "");

        private static Reply WithETag(JObject set)
        {
            var reply = Json(set);
            reply.Headers["ETag"] = "\"" + set["revision"] + "\"";
            return reply;
        }

        private static List<JObject> MappingDiagnostics(JToken sources)
        {
            var diagnostics = new List<JObject>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in Objects(sources))
            {
                var id = (string)source["sourceId"];
                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id.Trim()))
                    diagnostics.Add(new JObject { ["code"] = "invalid_source_id", ["sourceId"] = id, ["affectedCount"] = 1, ["message"] = (source["sourceFileName"] ?? "A source") + " needs a unique source id." });
                else
                    foreach (var (binding, field) in new[] { ("sourceLabelBinding", 0), ("disciplineBinding", 1) })
                        if (((int?)(source[binding] as JObject)?["mode"] ?? 0) == 0)
                            diagnostics.Add(new JObject { ["code"] = "binding_required", ["field"] = field, ["sourceId"] = id, ["affectedCount"] = 1, ["message"] = id + ": the " + binding + " is not set." });
            }
            return diagnostics;
        }

        private Reply SaveMappings(Req r)
        {
            var key = MappingKey(r);
            _mappings.TryGetValue(key, out var current);
            var body = r.Obj;
            var ifMatch = r.Headers["If-Match"];
            if (current != null && ifMatch != null && ifMatch != "\"" + current["revision"] + "\"") throw Refuse(412, "The mappings changed on the server. Reload them before saving.");
            if (((long?)body["expectedRevision"] ?? 0) != ((long?)current?["revision"] ?? 0)) throw Refuse(409, "The mappings changed on the server. Reload them before saving.");
            if ((int?)body["schemaVersion"] != 1) throw Refuse(400, "Only mapping schema version 1 is supported.");
            var problems = MappingDiagnostics(body["sources"]);
            if (problems.Count > 0) throw Refuse(400, (string)problems[0]["message"]);
            var set = new JObject
            {
                ["id"] = current?["id"] ?? NewId(), ["partitionKey"] = OrganizationId, ["organizationId"] = OrganizationId, ["projectId"] = r.Query["projectId"],
                ["federationIdentity"] = r.Query["federationIdentity"], ["schemaVersion"] = 1, ["revision"] = ((long?)current?["revision"] ?? 0) + 1,
                ["sources"] = body["sources"] ?? new JArray(), ["createdAt"] = current?["createdAt"] ?? Now(), ["updatedAt"] = Now()
            };
            _mappings[key] = set;
            return WithETag(set);
        }

        // ---- context-model library ----

        private JObject Asset(string id) => id != null && _assets.TryGetValue(id, out var asset) ? asset : throw Refuse(404, "The context model was not found.");

        private static JObject AssetView(JObject asset) => new JObject
        {
            ["id"] = asset["id"], ["projectId"] = asset["projectId"], ["name"] = asset["name"], ["fingerprint"] = asset["fingerprint"],
            ["sourceBinding"] = asset["sourceBinding"], ["ownedByOrganization"] = asset["ownedByOrganization"], ["activeVersion"] = asset["activeVersion"]
        };

        private Reply Reserve(Req r)
        {
            var body = r.Obj;
            var requestId = (string)body["requestId"];
            if (string.IsNullOrWhiteSpace(requestId)) throw Refuse(400, "The reservation needs a request id.");
            if (_uploads.TryGetValue(requestId, out var earlier)) return Json(earlier.State);
            if (!Objects(body["tiles"]).Any()) throw Refuse(400, "The reservation lists no tiles.");
            var asset = body["assetId"] == null || body["assetId"].Type == JTokenType.Null ? null : Asset((string)body["assetId"]);
            if (asset != null && body["reviewedAssetRevision"] != null && body["reviewedAssetRevision"].Type != JTokenType.Null && (long)body["reviewedAssetRevision"] != (long)asset["revision"])
                throw Refuse(409, "The context model changed since it was reviewed.");
            if (asset == null)
            {
                asset = new JObject
                {
                    ["id"] = NewId(), ["projectId"] = body["projectId"], ["name"] = body["name"], ["fingerprint"] = body["fingerprint"], ["sourceBinding"] = body["sourceBinding"],
                    ["ownedByOrganization"] = (string)body["ownerScope"] == "organization", ["activeVersion"] = null, ["versions"] = 0, ["revision"] = 1, ["usageRevision"] = 1
                };
                _assets[(string)asset["id"]] = asset;
            }
            asset["versions"] = (int)asset["versions"] + 1;
            var state = new JObject
            {
                ["assetId"] = asset["id"], ["version"] = asset["versions"], ["requestId"] = requestId, ["status"] = "Reserved", ["locationStatus"] = "Pending", ["uploadedTileKeys"] = new JArray()
            };
            _uploads[requestId] = (body, state);
            return Json(state);
        }

        private (JObject Reservation, JObject State) Upload(Req r, string requestId)
        {
            if (requestId == null || !_uploads.TryGetValue(requestId, out var upload) || (string)upload.State["assetId"] != r["asset"] || (string)upload.State["version"] != r["v"])
                throw Refuse(404, "The upload was not found.");
            return upload;
        }

        private Reply UploadTile(Req r)
        {
            var (reservation, state) = Upload(r, r.Query["requestId"]);
            if ((string)state["status"] == "Cancelled" || (string)state["status"] == "Ready") throw Refuse(409, "The upload is " + state["status"] + ".");
            var tile = Objects(reservation["tiles"]).FirstOrDefault(t => (string)t["key"] == r["key"]) ?? throw Refuse(400, "The tile is not part of the reservation.");
            if ((long)tile["bytes"] != r.Body.Length || !Same((string)tile["contentHash"], Sha256Hex(r.Body))) throw Refuse(400, "The tile's bytes do not match its size and hash.");
            _files[r.Path] = r.Body;
            if (!state["uploadedTileKeys"].Values<string>().Contains(r["key"])) ((JArray)state["uploadedTileKeys"]).Add(r["key"]);
            state["status"] = "Uploading";
            return NoContent();
        }

        private Reply FinalizeUpload(Req r)
        {
            var (reservation, state) = Upload(r, (string)r.Obj["requestId"]);
            if ((string)state["status"] == "Ready") return Json(state);
            if ((string)state["status"] == "Cancelled") throw Refuse(409, "The upload was cancelled.");
            var missing = Objects(reservation["tiles"]).Select(t => (string)t["key"]).Except(state["uploadedTileKeys"].Values<string>()).ToList();
            if (missing.Count > 0) throw Refuse(409, missing.Count + " tiles have not been uploaded.");
            var asset = Asset((string)state["assetId"]);
            asset["activeVersion"] = state["version"];
            asset["fingerprint"] = reservation["fingerprint"];
            asset["sourceBinding"] = reservation["sourceBinding"];
            asset["revision"] = (long)asset["revision"] + 1;
            state["status"] = "Ready";
            return Json(state);
        }
    }
}
