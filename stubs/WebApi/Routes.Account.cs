// Stand-in for the product's web API: sign-in and sessions, the subscription answers (unpaid unless a
// test marks a feature paid), the update feed, bug reports, images, notifications and the AI routes
// (titles built from the clash data in the request, stored conversations).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace LorleVan.WebApiStandIn
{
    public sealed partial class WebApiServer
    {
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>(); // token -> session id
        private readonly HashSet<string> _endedSessions = new HashSet<string>();
        private readonly Dictionary<string, int> _challenges = new Dictionary<string, int>(); // MFA challenge -> failed codes
        private readonly HashSet<string> _paid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<JObject> _bugReports = new List<JObject>();
        private readonly List<JObject> _notifications = new List<JObject>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(); // uploaded bytes by path
        private readonly Dictionary<string, JObject> _conversations = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _titleModifications = new Dictionary<string, JObject>(); // record id -> record

        /// <summary>The bug reports received so far (e-mail, userDescription, appVersion, files[{name, data (base64)}]).</summary>
        public IReadOnlyList<JObject> BugReports { get { lock (_gate) return _bugReports.Select(r => (JObject)r.DeepClone()).ToList(); } }

        /// <summary>The clash-title modifications uploaded so far (the local audit's records, one per id).</summary>
        public IReadOnlyList<JObject> TitleModifications { get { lock (_gate) return _titleModifications.Values.Select(r => (JObject)r.DeepClone()).ToList(); } }

        private void MapAccount()
        {
            Map("POST", "auth/login", Login, anonymous: true);
            Map("POST", "auth/mfa/verify", VerifyMfa, anonymous: true);
            Map("POST", "auth/refresh", Refresh, anonymous: true);
            Map("POST", "users/logout", Logout, anonymous: true);
            Map("GET", "updates/feed.xml", r => File(System.Text.Encoding.UTF8.GetBytes(new XElement("item",
                new XElement("version", CurrentVersion), new XElement("url", DownloadUrl), new XElement("mandatory", "false")).ToString()), "application/xml"), anonymous: true);
            Map("POST", "diagnostics/bug-reports/upload", BugReport, anonymous: true);
            Map("POST", "subscription/check", CheckSubscription);
            Map("GET", "clashdata/count/{userId}", r => Json(new JObject { ["count"] = ClashCount(r["userId"]) }));
            Map("GET", "organizations/{orgId}", r => r["orgId"] == OrganizationId
                ? Json(new JObject { ["id"] = OrganizationId, ["settings"] = new JObject { ["autoMarkReviewed"] = false } })
                : throw Refuse(404, "The organization was not found."));
            Map("POST", "images/upload", UploadImage);
            Map("GET", "images/{id}/{name}", r => _files.TryGetValue(r.Path, out var bytes) ? File(bytes, "application/octet-stream") : throw Refuse(404, "The image was not found."), anonymous: true);
            Map("POST", "sendtaskcompletedemail", r =>
            {
                _notifications.Add(new JObject { ["to"] = Email, ["taskName"] = r.Obj["taskName"], ["message"] = r.Obj["message"], ["sentAt"] = Now() });
                return Json(new JObject { ["sent"] = true });
            });

            Map("GET", "ai/chat-prompt-suggestions", r => Json(new JArray(PromptSuggestions().ToArray())));
            Map("GET", "ai/conversations", r => Json(new JArray(_conversations.Values
                .Where(c => string.IsNullOrEmpty(r.Query["sessionId"]) || (string)c["sessionId"] == r.Query["sessionId"])
                .OrderByDescending(c => (bool)c["pinned"]).ThenByDescending(c => (DateTimeOffset)c["updatedAt"]))));
            Map("POST", "ai/conversations", SaveConversation);
            Map("DELETE", "ai/conversations", r => _conversations.Remove(r.Query["sessionId"] ?? "") ? NoContent() : throw Refuse(404, "The conversation was not found."));
            Map("PATCH", "ai/conversations/session/{sid}/{field}", UpdateConversation);
            Map("POST", "ai/enhancetitle", r =>
            {
                var items = r.Json.SelectToken("..clashModelItems");
                var title = items == null ? null : TitleFrom(items.Parent.Parent as JObject);
                return title == null ? Json(Problem("The request names no clash elements to build a title from."), 400) : Json(new JObject { ["title"] = title });
            });
            Map("POST", "clashsets/users/{email}/load", TitleForLoad);
            Map("POST", "clash-title-modifications", TitleModificationsUpload);
        }

        private JObject IssueSession(string sessionId)
        {
            var now = DateTimeOffset.UtcNow;
            var refresh = NewToken();
            _refreshTokens[refresh] = sessionId;
            return new JObject
            {
                ["accessToken"] = Sign(new JObject
                {
                    ["sub"] = UserId, ["email"] = Email, ["name"] = FullName, ["organizationId"] = OrganizationId, ["sid"] = sessionId,
                    ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = (now + AccessTokenLifetime).ToUnixTimeSeconds()
                }),
                ["refreshToken"] = refresh,
                ["expiresIn"] = (int)AccessTokenLifetime.TotalSeconds,
                ["userId"] = UserId,
                ["fullName"] = FullName,
                ["clashDataCount"] = ClashCount(UserId),
                ["entitlementToken"] = EntitlementToken(),
                ["subscriptionTier"] = _paid.Count > 0 ? "Workflow" : "None"
            };
        }

        /// <summary>Issued only while some feature is paid, naming those features.</summary>
        private string EntitlementToken()
        {
            if (_paid.Count == 0) return null;
            var now = DateTimeOffset.UtcNow;
            return Sign(new JObject { ["sub"] = UserId, ["organizationId"] = OrganizationId, ["features"] = new JArray(_paid.ToArray()), ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.AddDays(7).ToUnixTimeSeconds() });
        }

        private Reply Login(Req r)
        {
            var body = r.Obj;
            if (!Same((string)body["email"], Email) || (string)body["password"] != Password)
                return Json(new JObject { ["error"] = "invalid_credentials", ["message"] = "The e-mail address or password is incorrect." }, 401);
            if (MfaCode == null) return Json(IssueSession(NewId()));
            var challenge = NewToken();
            _challenges[challenge] = 0;
            return Json(new JObject { ["error"] = "mfa_required", ["challengeToken"] = challenge, ["message"] = "Enter the code from your authenticator app." }, 401);
        }

        private Reply VerifyMfa(Req r)
        {
            var challenge = (string)r.Obj["challengeToken"] ?? "";
            if (!_challenges.TryGetValue(challenge, out var failures))
                return Json(new JObject { ["error"] = "invalid_challenge", ["message"] = "The sign-in has expired. Sign in again." }, 400);
            if ((string)r.Obj["code"] == MfaCode) { _challenges.Remove(challenge); return Json(IssueSession(NewId())); }
            // Five wrong codes end the challenge.
            if (++failures >= 5) { _challenges.Remove(challenge); return Json(new JObject { ["error"] = "mfa_locked", ["message"] = "Too many wrong codes." }, 429); }
            _challenges[challenge] = failures;
            return Json(new JObject { ["error"] = "invalid_code", ["message"] = "The code is not correct." }, 400);
        }

        /// <summary>Refresh tokens rotate: each is good for one refresh, and a used or revoked one is refused.</summary>
        private Reply Refresh(Req r)
        {
            var token = (string)r.Obj["refreshToken"] ?? "";
            if (!_refreshTokens.TryGetValue(token, out var sessionId) || _endedSessions.Contains(sessionId))
                return Json(new JObject { ["error"] = "invalid_refresh_token", ["message"] = "The session has ended. Sign in again." }, 401);
            _refreshTokens.Remove(token);
            return Json(IssueSession(sessionId));
        }

        private Reply Logout(Req r)
        {
            var token = (string)r.Obj["refreshToken"] ?? "";
            if (_refreshTokens.TryGetValue(token, out var sessionId)) { _refreshTokens.Remove(token); _endedSessions.Add(sessionId); }
            else if (r.User != null) _endedSessions.Add((string)r.User["sid"]);
            return Json(new JObject { ["signedOut"] = true });
        }

        private Reply CheckSubscription(Req r)
        {
            var feature = (string)r.Obj.GetValue("FeatureName", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(feature)) throw Refuse(400, "The request names no feature.");
            bool paid = _paid.Contains(feature);
            return Json(new JObject
            {
                ["hasValidSubscription"] = paid,
                ["message"] = paid ? "Your subscription includes " + feature + "." : "Your subscription does not include " + feature + ".",
                ["entitlementToken"] = paid ? EntitlementToken() : null
            });
        }

        private Reply BugReport(Req r)
        {
            var email = (string)r.User?["email"] ?? r.Field("email")?.Text;
            if (string.IsNullOrWhiteSpace(email)) throw Refuse(400, "An e-mail address is needed to answer the report.");
            var report = new JObject
            {
                ["id"] = NewId(), ["receivedAt"] = Now(), ["email"] = email,
                ["userDescription"] = r.Field("userDescription")?.Text, ["appVersion"] = r.Field("appVersion")?.Text,
                ["files"] = new JArray(r.Parts.Where(p => p.FileName != null).Select(p => new JObject { ["name"] = p.FileName, ["data"] = Convert.ToBase64String(p.Data) }))
            };
            _bugReports.Add(report);
            return Json(new JObject { ["id"] = report["id"] });
        }

        private Reply TitleModificationsUpload(Req r)
        {
            if (!(r.Json is JArray records) || records.Any(m => string.IsNullOrEmpty((string)m["Id"])))
                throw Refuse(400, "The body must be a list of title modifications, each with its Id.");
            foreach (JObject record in records)
            {
                record["uploadedBy"] = (string)r.User["sub"];
                _titleModifications[(string)record["Id"]] = record; // a repeated upload replaces, never doubles
            }
            return Json(new JObject { ["accepted"] = records.Count });
        }

        private Reply UploadImage(Req r)
        {
            var name = (string)r.Obj["fileName"];
            var bytes = (string)r.Obj["fileBytes"] is string b64 && b64.Length > 0 ? Convert.FromBase64String(b64) : null;
            if (string.IsNullOrWhiteSpace(name) || bytes == null) throw Refuse(400, "The image needs a file name and bytes.");
            var path = "images/" + NewId() + "/" + Uri.EscapeDataString(name);
            _files[path] = bytes;
            return Json(new JObject { ["imageUrl"] = BaseUrl + path });
        }

        private int ClashCount(string userId) => _sets.Values.Where(s => (string)s.Info["createdById"] == userId).Sum(s => s.Clashes.Count);

        private IEnumerable<string> PromptSuggestions()
        {
            var recent = _sets.Values.OrderByDescending(s => (DateTimeOffset)s.Info["lastUpdated"]).Take(3).ToList();
            if (recent.Count == 0) return new[] { "Which clash sets have I published?" };
            return recent.SelectMany(s => new[]
            {
                "Summarise the " + s.Clashes.Count(c => !(bool)c["isClosed"]) + " open clashes in " + s.Info["name"],
                "Which clashes in " + s.Info["name"] + " have no status yet?"
            });
        }

        private Reply SaveConversation(Req r)
        {
            var body = r.Obj;
            var id = (string)body["sessionId"] ?? NewId();
            if (!_conversations.TryGetValue(id, out var conversation))
                _conversations[id] = conversation = new JObject { ["sessionId"] = id, ["createdTime"] = Now(), ["title"] = null, ["pinned"] = false, ["clashSetId"] = body["clashSetId"], ["messages"] = new JArray() };
            foreach (var message in Objects(body["messages"])) ((JArray)conversation["messages"]).Add(message);
            // Untitled conversations are named after their first user message.
            var first = Objects(conversation["messages"]).Select(m => (string)m["content"]).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            conversation["title"] = (string)body["title"] ?? (string)conversation["title"] ?? (first == null ? null : first.Length > 60 ? first.Substring(0, 60) + "…" : first);
            conversation["updatedAt"] = Now();
            return Json(conversation);
        }

        private Reply UpdateConversation(Req r)
        {
            if (!_conversations.TryGetValue(r["sid"], out var conversation)) throw Refuse(404, "The conversation was not found.");
            var body = r.Obj;
            switch (r["field"])
            {
                case "pin": conversation["pinned"] = (bool?)body["pinned"] ?? throw Refuse(400, "pinned is missing."); break;
                case "title": conversation["title"] = (string)body["title"] is string t && t.Trim().Length > 0 ? t.Trim() : throw Refuse(400, "The title is empty."); break;
                case "matrix-assignment": conversation["clashPriorityAssignmentMatrixId"] = body["clashPriorityAssignmentMatrixId"]; break;
                case "clashset-assignment":
                    var setId = (string)body["clashSetId"];
                    if (setId != null && !_sets.ContainsKey(setId)) throw Refuse(404, "The clash set was not found.");
                    conversation["clashSetId"] = setId;
                    break;
                default: throw Refuse(404, "No route /" + r.Path);
            }
            conversation["updatedAt"] = Now();
            return Json(conversation);
        }

        /// <summary>A title from the elements in the clash data: "Duct (Mechanical) vs Beam (Structural) at C-4".</summary>
        private static string TitleFrom(JObject clashData)
        {
            var names = Objects(clashData?["clashModelItems"]).Select(i =>
            {
                var what = new[] { "category", "type", "name", "sourceLabel", "layer" }.Select(k => (string)i[k]).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                var discipline = (string)i["discipline"];
                return what == null ? null : string.IsNullOrWhiteSpace(discipline) || Same(discipline, what) ? what.Trim() : what.Trim() + " (" + discipline.Trim() + ")";
            }).Where(n => n != null).Distinct().ToList();
            if (names.Count == 0) return null;
            var title = names.Count == 1 ? names[0] + " vs " + names[0] : string.Join(" vs ", names);
            var grid = (string)clashData["gridLocation"];
            return string.IsNullOrWhiteSpace(grid) ? title : title + " at " + grid.Trim();
        }

        private Reply TitleForLoad(Req r)
        {
            if (!Same(r["email"], (string)r.User["email"])) throw Refuse(403, "Titles can only be requested for your own account.");
            var body = r.Obj;
            var title = TitleFrom(body["clashdata"] as JObject);
            if (title == null) throw Refuse(400, "The clash data names no elements to build a title from.");
            if ((bool?)body["includeClashTestName"] == true && !string.IsNullOrWhiteSpace((string)body["clashTestName"])) title = body["clashTestName"] + " - " + title;
            if ((bool?)body["includeOriginalClashTitle"] == true && !string.IsNullOrWhiteSpace((string)body["originalClashTitle"])) title = body["originalClashTitle"] + " - " + title;
            return Json(new JObject { ["title"] = title, ["guid"] = body["guid"] });
        }
    }
}
