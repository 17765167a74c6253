/*
 * Wraps the server's coordination-session, attachment, cloud-matrix and context-library endpoints
 * for the shared ApiClient. The session and attachment methods check their ids first and send
 * through ExecuteWithTokenRefreshAsync. They log and return an empty list, false or null rather
 * than throw. The matrix and context methods throw InvalidOperationException with a message meant
 * for the user. They go through SendPublishOperationAsync with a per-call timeout, and every
 * identifier placed in their routes passes through Segment. Matrix writes carry the revision the
 * caller last read, so that a stale assignment comes back from the server as a 412 or 409 and
 * becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorleVan.Shared;
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared
{
	public partial class ApiClient : IModelSourceMappingsApi, IPreparedMatrixClient
	{
		/// <summary>
		/// Request limit shared by MatrixRequestAsync, ContextLibraryRequestAsync and
		/// ContextLegacyRevisionAsync.
		/// </summary>
		private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

		/// <summary>
		/// Fifteen-minute limit used only for native context tile uploads, whose bodies can be
		/// large.
		/// </summary>
		private static readonly TimeSpan LongOperationTimeout = TimeSpan.FromMinutes(15);

		private static readonly TimeSpan ProjectsLookupTimeout = TimeSpan.FromSeconds(10);

		private static readonly TimeSpan ClashPublishStatusTimeout = TimeSpan.FromSeconds(10);

		private static readonly TimeSpan EntitlementProbeTimeout = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Read once when the type initialises, so changing the variable later has no effect until
		/// restart; only the exact value "1" turns it on, and "true" or " 1" leaves it off.
		/// </summary>
		private static readonly bool RequestCompressionEnabled = string.Equals(Environment.GetEnvironmentVariable("LORLEVAN_COMPRESS_UPLOADS"), "1", StringComparison.Ordinal);

		/// <summary>
		/// Lists a clash set's coordination sessions and never throws: a blank id, a non-success
		/// status and any exception all yield a new empty list, so an empty result does not prove
		/// the set has no sessions.
		/// </summary>
		public async Task<List<IxlaZo.Shared.Models.CoordinationSessionDto>> GetCoordinationSessionsAsync(
			string clashSetId)
		{
			// A blank id returns at once, without any network call.
			if (string.IsNullOrWhiteSpace(clashSetId))
				return new List<IxlaZo.Shared.Models.CoordinationSessionDto>();

			try
			{
				var endpoint = $"clash-sets/{clashSetId}/coordination-sessions";
				// The GET is handed over as a delegate, so ExecuteWithTokenRefreshAsync starts the
				// request itself instead of receiving one already in flight.
				var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"Get coordination sessions failed for set {ClashSetId}. Status code: {StatusCode}",
						clashSetId,
						response.StatusCode);
					return new List<IxlaZo.Shared.Models.CoordinationSessionDto>();
				}

				var json = await response.Content.ReadAsStringAsync();
				// A literal JSON null body deserializes to null and is turned into an empty list
				// here.
				return JsonConvert.DeserializeObject<List<IxlaZo.Shared.Models.CoordinationSessionDto>>(json)
					?? new List<IxlaZo.Shared.Models.CoordinationSessionDto>();
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Get coordination sessions threw for set {ClashSetId}", clashSetId);
				return new List<IxlaZo.Shared.Models.CoordinationSessionDto>();
			}
		}

		/// <summary>
		/// Records one clash's reviewed state inside a coordination session.
		/// The body is a small JSON <c>{"reviewed": bool}</c> posted through
		/// <see cref="ExecuteWithTokenRefreshAsync"/>. Returns false on any
		/// failure instead of throwing.
		/// </summary>
		public async Task<bool> SetSessionClashReviewedAsync(
			string clashSetId,
			string sessionId,
			string clashId,
			bool reviewed)
		{
			if (string.IsNullOrWhiteSpace(clashSetId)
				|| string.IsNullOrWhiteSpace(sessionId)
				|| string.IsNullOrWhiteSpace(clashId))
			{
				return false;
			}

			try
			{
				var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/clashes/{clashId}/reviewed";
				// Serialized once, outside the delegate, as {"reviewed":true} or
				// {"reviewed":false}.
				var json = JsonConvert.SerializeObject(new { reviewed });

				var response = await ExecuteWithTokenRefreshAsync(async () =>
				{
					// The content is built inside the delegate, so each run of the delegate sends
					// a fresh content object rather than one already used.
					var content = new StringContent(json, Encoding.UTF8, "application/json");
					return await _httpClient.PostAsync(endpoint, content);
				});

				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"Set session clash reviewed failed for clash {ClashId} in session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
						clashId,
						sessionId,
						clashSetId,
						response.StatusCode);
				}

				return response.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
				Logger.Warn(
					ex,
					"Set session clash reviewed threw for clash {ClashId} in session {SessionId} (set {ClashSetId})",
					clashId,
					sessionId,
					clashSetId);
				return false;
			}
		}

		/// <summary>
		/// Ends a coordination session by posting to its <c>end</c> endpoint.
		/// Tolerant of everything and returns a bool.
		/// </summary>
		public async Task<bool> EndCoordinationSessionAsync(string clashSetId, string sessionId)
		{
			if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId))
				return false;

			try
			{
				var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/end";
				// A POST with no body; the route alone says which session ends.
				var response = await ExecuteWithTokenRefreshAsync(() =>
					_httpClient.PostAsync(endpoint, null));

				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"End coordination session failed for session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
						sessionId, clashSetId, response.StatusCode);
				}
				return response.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "End coordination session threw for session {SessionId} (set {ClashSetId})",
					sessionId, clashSetId);
				return false;
			}
		}

		/// <summary>
		/// Reads the organisation's auto-mark-reviewed setting from
		/// <c>GET /organizations/{id}</c>.
		///
		/// A missing org ID, a non-success response or any error returns
		/// <c>null</c>; no exception escapes.
		/// </summary>
		public async Task<bool?> GetOrgAutoMarkReviewedAsync(string organizationId)
		{
			if (string.IsNullOrWhiteSpace(organizationId))
				return null;

			try
			{
				var endpoint = $"organizations/{organizationId}";
				var response = await ExecuteWithTokenRefreshAsync(() =>
					_httpClient.GetAsync(endpoint));

				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"Get org auto-mark-reviewed failed for org {OrganizationId}. Status code: {StatusCode}",
						organizationId,
						response.StatusCode);
					return null;
				}

				var json = await response.Content.ReadAsStringAsync();
				// Turning the organisation JSON into true, false or null is left to
				// OrgSettingsParsing.ParseOrgAutoMark.
				return OrgSettingsParsing.ParseOrgAutoMark(json);
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Get org auto-mark-reviewed threw for org {OrganizationId}", organizationId);
				return null;
			}
		}

		/// <summary>
		/// Uploads a PNG as a multipart/form-data file part with a plain
		/// <c>kind</c> form field, and returns the attachment id the server
		/// assigned it. The request goes through
		/// <see cref="ExecuteWithTokenRefreshAsync"/>.
		///
		/// <paramref name="pngBytes"/> null/empty, any non-success response, or
		/// any error all return null.
		/// </summary>
		public async Task<string> UploadSessionAttachmentAsync(
			string clashSetId,
			string sessionId,
			byte[] pngBytes,
			string kind)
		{
			if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId))
				return null;
			// An empty array counts as no image and is rejected just like null.
			if (pngBytes == null || pngBytes.Length == 0)
				return null;

			var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/attachments";

			try
			{
				var response = await ExecuteWithTokenRefreshAsync(async () =>
				{
					// Disposing the multipart after the POST also disposes the parts added to it,
					// and a new multipart is built each time the delegate runs.
					using (var multipart = new MultipartFormDataContent())
					{
						var fileContent = new ByteArrayContent(pngBytes);
						fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
						// The file part is always named "file" and carries the fixed file name
						// "capture.png", whatever the bytes hold.
						multipart.Add(fileContent, "file", "capture.png");
						// A null kind still sends the field, with an empty value.
						multipart.Add(new StringContent(kind ?? string.Empty), "kind");
						return await _httpClient.PostAsync(endpoint, multipart);
					}
				});

				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"Session attachment upload failed for session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
						sessionId,
						clashSetId,
						response.StatusCode);
					return null;
				}
				var json = await response.Content.ReadAsStringAsync();
				// A body that is not a JSON object makes Parse throw, which the catch turns into
				// null; a missing "id" also gives null.
				var id = JObject.Parse(json)["id"]?.ToString();
				return id;
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Session attachment upload threw for session {SessionId} (set {ClashSetId})",
					sessionId, clashSetId);
				return null;
			}
		}

		/// <summary>
		/// Uploads a set-level clash attachment (PNG) as multipart/form-data
		/// and returns the attachment id the server assigned it, or null on
		/// any failure. Same shape as <see cref="UploadSessionAttachmentAsync"/>,
		/// with a clash endpoint and optional <c>caption</c> and
		/// <c>sessionId</c> form fields.
		///
		/// <paramref name="pngBytes"/> null/empty or any failure returns null
		/// rather than throwing.
		/// </summary>
		public async Task<string> UploadClashAttachmentAsync(
			string clashSetId,
			string clashId,
			byte[] pngBytes,
			string kind,
			string caption = null,
			string sessionId = null)
		{
			if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
				return null;
			if (pngBytes == null || pngBytes.Length == 0)
				return null;

			var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/attachments";

			try
			{
				var response = await ExecuteWithTokenRefreshAsync(async () =>
				{
					using (var multipart = new MultipartFormDataContent())
					{
						var fileContent = new ByteArrayContent(pngBytes);
						fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
						multipart.Add(fileContent, "file", "capture.png");
						multipart.Add(new StringContent(kind ?? string.Empty), "kind");
						// Caption and session id are added only when they are non-blank, so blank
						// values leave those fields out instead of sending them empty.
						if (!string.IsNullOrWhiteSpace(caption))
							multipart.Add(new StringContent(caption), "caption");
						if (!string.IsNullOrWhiteSpace(sessionId))
							multipart.Add(new StringContent(sessionId), "sessionId");
						return await _httpClient.PostAsync(endpoint, multipart);
					}
				});

				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"Clash attachment upload failed for clash {ClashId} (set {ClashSetId}). Status code: {StatusCode}",
						clashId,
						clashSetId,
						response.StatusCode);
					return null;
				}
				var json = await response.Content.ReadAsStringAsync();
				var id = JObject.Parse(json)["id"]?.ToString();
				return id;
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Clash attachment upload threw for clash {ClashId} (set {ClashSetId})",
					clashId, clashSetId);
				return null;
			}
		}

		/// <summary>
		/// Downloads a set-level clash attachment's raw bytes, the read
		/// counterpart to <see cref="UploadClashAttachmentAsync"/>. Returns null
		/// on a non-success response or any error.
		/// </summary>
		public async Task<byte[]> DownloadClashAttachmentAsync(string clashSetId, string clashId, string attachmentId)
		{
			if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId)
				|| string.IsNullOrWhiteSpace(attachmentId))
				return null;

			try
			{
				var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/attachments/{attachmentId}";
				var response = await ExecuteWithTokenRefreshAsync(() =>
					_httpClient.GetAsync(endpoint));

				// A non-success status returns null without logging; only exceptions are logged.
				if (!response.IsSuccessStatusCode)
					return null;

				// The whole attachment is buffered in memory.
				return await response.Content.ReadAsByteArrayAsync();
			}
			catch (Exception ex)
			{
				Logger.Warn(
					ex,
					"Clash attachment download failed for {AttachmentId} (clash {ClashId})",
					attachmentId,
					clashId);
				return null;
			}
		}

		/// <summary>
		/// Saves a JSON {text, attachmentIds} note against a specific clash
		/// within a coordination session. Returns false on a non-success
		/// response or any error rather than throwing.
		/// </summary>
		public async Task<bool> AddSessionClashNoteAsync(
			string clashSetId,
			string sessionId,
			string clashId,
			string text,
			List<string> attachmentIds)
		{
			// Blank note text is rejected as well as blank ids, so an attachment-only note cannot
			// be sent.
			if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId)
				|| string.IsNullOrWhiteSpace(clashId) || string.IsNullOrWhiteSpace(text))
				return false;

			try
			{
				var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/clashes/{clashId}/notes";
				// A null list is sent as an empty array, so the body always has both keys, e.g.
				// {"text":"Moved duct","attachmentIds":[]}.
				var json = JsonConvert.SerializeObject(new { text, attachmentIds = attachmentIds ?? new List<string>() });

				var response = await ExecuteWithTokenRefreshAsync(async () =>
				{
					var content = new StringContent(json, Encoding.UTF8, "application/json");
					return await _httpClient.PostAsync(endpoint, content);
				});

				if (!response.IsSuccessStatusCode)
				{
					Logger.Warn(
						"Add session clash note failed for clash {ClashId} in session {SessionId} (set {ClashSetId}). Status code: {StatusCode}",
						clashId,
						sessionId,
						clashSetId,
						response.StatusCode);
				}

				return response.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
				Logger.Warn(
					ex,
					"Add session clash note threw for clash {ClashId} in session {SessionId} (set {ClashSetId})",
					clashId,
					sessionId,
					clashSetId);
				return false;
			}
		}

		/// <summary>
		/// Reads a set's matrix assignment. The direct casts come after RequireMatrixProtocol has
		/// checked that the version is 1. Explicit is true only when assignmentMode equals
		/// "Explicit" in any case; a missing mode gives false. Revision is the value that
		/// ApplyAsync and EnqueueAnalysisAsync later send back.
		/// </summary>
		async Task<PreparedMatrixAssignment> IPreparedMatrixClient.ReadAsync(string setId, CancellationToken ct)
		{
			var document = await MatrixRequestAsync(HttpMethod.Get, $"clashsets/{Segment(setId)}/matrix-assignment", null, null, ct);
			RequireMatrixProtocol(document);
			return new PreparedMatrixAssignment {
				ProtocolVersion = (int)document["protocolVersion"],
				MatrixId = (string)document["matrixId"],
				Explicit = string.Equals((string)document["assignmentMode"], "Explicit", StringComparison.OrdinalIgnoreCase),
				Revision = (string)document["revision"]
			};
		}

		/// <summary>
		/// Returns normally only when the server answers "valid": true; a missing or false flag
		/// throws, and any HTTP failure has already thrown inside MatrixRequestAsync.
		/// </summary>
		async Task IPreparedMatrixClient.ValidateAsync(
			string matrixId,
			string existingSetId,
			string projectId,
			CancellationToken ct)
		{
			var document = await MatrixRequestAsync(
				HttpMethod.Post,
				"clashsets/matrix-assignment/validate",
				new { matrixId, existingSetId, projectId },
				null,
				ct);
			RequireMatrixProtocol(document);
			if (!((bool?)document["valid"]).GetValueOrDefault())
			{
				throw new InvalidOperationException(
					"This matrix is unavailable for the destination. Choose another matrix or use the default choice.");
			}
		}

		async Task<PreparedMatrixAssignment> IPreparedMatrixClient.ApplyAsync(
			string setId,
			string matrixId,
			string expectedRevision,
			CancellationToken ct)
		{
			// A blank revision is refused before any request, so a write never goes out without a
			// concurrency check.
			if (string.IsNullOrWhiteSpace(expectedRevision))
			{
				throw new InvalidOperationException("Refresh and review the cloud matrix assignment before retrying.");
			}
			// A null matrixId clears the assignment with a DELETE; any other value is set with a
			// PUT, e.g. setId "a b" and matrixId "m1" give "clashsets/a%20b/matrix/m1". An
			// empty-string matrixId is not null, so Segment throws ArgumentException.
			var route = $"clashsets/{Segment(setId)}/matrix" + (matrixId == null ? "" : $"/{Segment(matrixId)}");
			await MatrixRequestAsync(matrixId == null ? HttpMethod.Delete : HttpMethod.Put, route, null,
				request => request.Headers.TryAddWithoutValidation("X-LorleVan-Matrix-Revision", expectedRevision), ct);
			// The assignment is read again so the caller gets the new revision; the PUT or DELETE
			// reply must still parse as a JSON object, or MatrixRequestAsync throws.
			return await ((IPreparedMatrixClient)this).ReadAsync(setId, ct);
		}

		/// <summary>
		/// Queues analysis for a set, keyed by requestKey and guarded by the revision header, and
		/// returns the server's status string, or "Completed" or "Queued" as worked out below.
		/// </summary>
		async Task<string> IPreparedMatrixClient.EnqueueAnalysisAsync(
			string setId,
			string requestKey,
			string expectedRevision,
			CancellationToken ct)
		{
			var acknowledgement = await MatrixRequestAsync(
				HttpMethod.Post,
				$"clashsets/{Segment(setId)}/analyze",
				null,
				request => {
					request.Headers.TryAddWithoutValidation("X-LorleVan-Analysis-Request-Key", requestKey);
					request.Headers.TryAddWithoutValidation("X-LorleVan-Matrix-Revision", expectedRevision);
				},
				ct);
			// An acknowledgement without a job id is treated as a failure even when the HTTP
			// status was a success.
			if (string.IsNullOrWhiteSpace((string)acknowledgement["jobId"]))
			{
				throw new InvalidOperationException("Analysis was not acknowledged. Check or retry the matrix stage.");
			}
			if (string.Equals((string)acknowledgement["status"], "AlreadyAccepted", StringComparison.Ordinal))
			{
				// Do not present a retry as fresh work until the server confirms the
				// existing job for this exact set has completed.
				var assignment = await MatrixRequestAsync(
					HttpMethod.Get,
					$"clashsets/{Segment(setId)}/matrix-assignment",
					null,
					null,
					ct);
				// "Completed" is returned only when the stored job id equals the acknowledged one
				// and its status is Completed in any case. Otherwise control falls through and the
				// "AlreadyAccepted" status is returned unchanged. This follow-up read skips the
				// protocol check.
				if (string.Equals((string)assignment["analysisJobId"],
					(string)acknowledgement["jobId"], StringComparison.Ordinal)
					&& string.Equals((string)assignment["analysisStatus"],
					"Completed", StringComparison.OrdinalIgnoreCase))
				{
					return "Completed";
				}
			}
			// A missing status is reported as "Queued".
			return (string)acknowledgement["status"] ?? "Queued";
		}

		/// <summary>
		/// A null document, a missing protocolVersion and any version other than 1 all throw, e.g.
		/// a server sending 2 is refused.
		/// </summary>
		private static void RequireMatrixProtocol(JObject value)
		{
			if (((int?)value?["protocolVersion"]).GetValueOrDefault() != 1)
			{
				throw new InvalidOperationException(
					"Update the server to use explicit cloud matrix choices. Ordinary publication remains available with the default choice.");
			}
		}

		/// <summary>
		/// Sends one matrix request and returns its body as a JObject. It throws on 412 or 409, on
		/// any other failure status, and on a success whose body is not a JSON object.
		/// </summary>
		private async Task<JObject> MatrixRequestAsync(HttpMethod method, string path, object payload,
			Action<HttpRequestMessage> configure, CancellationToken ct)
		{
			// Serialized once; the content factory below turns the same string into new content
			// each time it is called.
			var json = payload == null ? null : JsonConvert.SerializeObject(payload);
			// Matrix calls use the default two-minute limit.
			using (var response = await SendPublishOperationAsync(method, path,
				json == null ? (Func<HttpContent>)null : () => BuildJsonContent(json), configure,
				DefaultTimeout, ct).ConfigureAwait(false))
			{
				// The body is read before the status is checked, so error branches can quote the
				// server's detail.
				var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				JObject document = null;
				// A body that is not a JSON object, such as plain text, an array or an empty body,
				// leaves document null instead of throwing here.
				try { document = JObject.Parse(text); } catch (JsonException) { }
				// Precondition failed and conflict both mean the assignment or its analysis moved
				// on; the message comes from detail, then message, then a fixed text.
				if (response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed
					|| response.StatusCode == System.Net.HttpStatusCode.Conflict)
				{
					var detail = (string)document?["detail"]
						?? (string)document?["message"]
						?? "The cloud matrix or its analysis changed. Review the current assignment before retrying; clashes are already preserved.";
					throw new InvalidOperationException(detail);
				}
				if (!response.IsSuccessStatusCode)
				{
					// The status code is put in the message, e.g. "Cloud matrix request failed
					// (HTTP 500). " followed by detail, message, title or a fixed hint.
					throw new InvalidOperationException(
						"Cloud matrix request failed (HTTP " + ((int)response.StatusCode) + "). "
						+ ((string)document?["detail"]
							?? (string)document?["message"]
							?? (string)document?["title"]
							?? "Refresh the matrix choice or use the default. The server may need an update."));
				}
				// A success whose body could not be parsed as an object still throws, so callers
				// never get null.
				return document ?? throw new InvalidOperationException(
					"The cloud matrix service returned no confirmation.");
			}
		}

		/// <summary>
		/// The capabilities flag makes 404 and 405 count as an outdated server instead of a general
		/// failure.
		/// </summary>
		public Task<ContextLibraryCapabilities> ContextLibraryCapabilitiesAsync(CancellationToken ct)
			=> ContextLibraryRequestAsync<ContextLibraryCapabilities>(HttpMethod.Get, "context-models/capabilities", null, ct, capabilities: true);

		public Task<List<ContextLibraryAsset>> ContextLibraryListAsync(CancellationToken ct)
			=> ContextLibraryRequestAsync<List<ContextLibraryAsset>>(HttpMethod.Get, "context-models", null, ct);

		public Task<ContextLibraryUsage> ContextLibraryUsageAsync(string assetId, CancellationToken ct)
			=> ContextLibraryRequestAsync<ContextLibraryUsage>(HttpMethod.Get, "context-models/" + Segment(assetId) + "/usage", null, ct);

		public Task<NativeContextUploadState> ContextNativeReserveAsync(NativeContextReservation reservation, CancellationToken ct)
			=> ContextLibraryRequestAsync<NativeContextUploadState>(HttpMethod.Post, "context-models/native/reserve", reservation, ct);

		/// <summary>
		/// For AssetId "a1", Version 3 and RequestId "r" the path is
		/// "context-models/a1/native/3/status?requestId=r".
		/// </summary>
		public Task<NativeContextUploadState> ContextNativeStatusAsync(NativeContextUploadState state, CancellationToken ct)
			=> ContextLibraryRequestAsync<NativeContextUploadState>(HttpMethod.Get, GenerationPath(state) + "/status?requestId=" + Segment(state.RequestId), null, ct);

		public Task<NativeContextUploadState> ContextNativeFinalizeAsync(NativeContextUploadState state, CancellationToken ct)
			=> ContextLibraryRequestAsync<NativeContextUploadState>(HttpMethod.Post, GenerationPath(state) + "/finalize", new { requestId = state.RequestId }, ct);

		/// <summary>
		/// Returns null when the server answers 204 or sends an empty body, as
		/// ContextLibraryRequestAsync allows for JToken.
		/// </summary>
		public Task<JToken> ContextNativeCancelAsync(NativeContextUploadState state, CancellationToken ct)
			=> ContextLibraryRequestAsync<JToken>(HttpMethod.Post, GenerationPath(state) + "/cancel", new { requestId = state.RequestId }, ct);

		/// <summary>
		/// Uploads one tile of a native context generation as raw glTF binary with a PUT.
		/// UploadProgressContent reports bytes through the optional callback. The fifteen-minute
		/// limit applies, and the reply is checked only for its status.
		/// </summary>
		public async Task ContextNativeTileAsync(NativeContextUploadState state, string key, byte[] bytes, CancellationToken ct, Action<long> progress = null)
		{
			using (var response = await SendPublishOperationAsync(HttpMethod.Put,
				GenerationPath(state) + "/tiles/" + Segment(key) + "?requestId=" + Segment(state.RequestId),
				() => new UploadProgressContent(bytes, progress, ct)
				{
					Headers = { ContentType = new MediaTypeHeaderValue("model/gltf-binary") }
				}, null, LongOperationTimeout, ct).ConfigureAwait(false))
			{
				await EnsureContextResponse(response, false).ConfigureAwait(false);
			}
		}

		public Task<JArray> ContextLibraryAttachmentsAsync(string setId, CancellationToken ct)
			=> ContextLibraryRequestAsync<JArray>(HttpMethod.Get, "clash-sets/" + Segment(setId) + "/context-assets", null, ct);

		public Task<JToken> ContextLibraryAttachAsync(string setId, string assetId, CancellationToken ct)
			=> ContextLibraryRequestAsync<JToken>(HttpMethod.Post, "clash-sets/" + Segment(setId) + "/context-assets", new { assetId }, ct);

		public Task<JToken> ContextLibraryDetachAsync(string setId, string assetId, CancellationToken ct)
			=> ContextLibraryRequestAsync<JToken>(HttpMethod.Delete, "clash-sets/" + Segment(setId) + "/context-assets/" + Segment(assetId), null, ct);

		/// <summary>
		/// The revision comes from a response header, not the body. A missing header is taken to
		/// mean the server is too old. A header with more than one value makes SingleOrDefault
		/// throw InvalidOperationException.
		/// </summary>
		public async Task<string> ContextLegacyRevisionAsync(string setId, CancellationToken ct)
		{
			using (var response = await SendPublishOperationAsync(HttpMethod.Get,
				"clash-sets/" + Segment(setId) + "/context-manifest", null, null,
				DefaultTimeout, ct).ConfigureAwait(false))
			{
				await EnsureContextResponse(response, false).ConfigureAwait(false);
				if (!response.Headers.TryGetValues("X-Context-Manifest-Revision", out var values))
				{
					throw new InvalidOperationException("This server needs an update before legacy context can be removed safely.");
				}
				var revision = values.SingleOrDefault();
				if (string.IsNullOrWhiteSpace(revision))
				{
					throw new InvalidOperationException("The legacy context revision could not be read.");
				}
				return revision;
			}
		}

		/// <summary>
		/// The revision read by ContextLegacyRevisionAsync is sent back so the server can refuse to
		/// clear a manifest that has changed since.
		/// </summary>
		public Task<JToken> ContextLegacyClearAsync(string setId, string manifestRevision, CancellationToken ct)
			=> ContextLibraryRequestAsync<JToken>(HttpMethod.Post, "clash-sets/" + Segment(setId) + "/context-manifest/clear", new { manifestRevision }, ct);

		/// <summary>
		/// Escapes one route or query piece, e.g. "a/b" becomes "a%2Fb". A blank value throws
		/// ArgumentException rather than InvalidOperationException, and it does so before any
		/// request is sent.
		/// </summary>
		private static string Segment(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A context resource identifier is required.");
			return Uri.EscapeDataString(value);
		}

		/// <summary>
		/// Both AssetId and RequestId are escaped by Segment, but Version is put in as its ToString
		/// text.
		/// </summary>
		private static string GenerationPath(NativeContextUploadState state)
			=> "context-models/" + Segment(state.AssetId) + "/native/" + state.Version.ToString();

		/// <summary>
		/// Sends one context-library request and deserializes its body into T. A 204 returns null
		/// for any T. An empty body returns null only when T is JToken. Any other body that
		/// deserializes to null, including an empty one, throws.
		/// </summary>
		private async Task<T> ContextLibraryRequestAsync<T>(HttpMethod method, string path, object payload, CancellationToken ct, bool capabilities = false) where T : class
		{
			var json = payload == null ? null : JsonConvert.SerializeObject(payload);
			using (var response = await SendPublishOperationAsync(method, path,
				json == null ? (Func<HttpContent>)null : () => BuildJsonContent(json), null,
				DefaultTimeout, ct).ConfigureAwait(false))
			{
				await EnsureContextResponse(response, capabilities).ConfigureAwait(false);
				if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
				var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				// Cancellation is checked after the body arrives, so a request cancelled late is
				// not parsed or returned.
				ct.ThrowIfCancellationRequested();
				if (string.IsNullOrWhiteSpace(text) && typeof(T) == typeof(JToken)) return null;
				var document = JsonConvert.DeserializeObject<T>(text) ?? throw new InvalidOperationException(
					"The context library returned an empty response.");
				return document;
			}
		}

		/// <summary>
		/// Does nothing on success. A 426 always means the server needs an update, and so do 404
		/// and 405 when capabilities is set. Any other failure throws with detail, title or reason
		/// from a JSON body, or else the reason phrase.
		/// </summary>
		private static async Task EnsureContextResponse(HttpResponseMessage response, bool capabilities)
		{
			if (response.IsSuccessStatusCode) return;
			if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired
				|| (capabilities && (response.StatusCode == System.Net.HttpStatusCode.NotFound
					|| response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)))
			{
				throw new InvalidOperationException("This server needs an update before shared context models can be published. No per-clashset upload was attempted.");
			}
			var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			// An empty or non-JSON body makes Parse throw, which is swallowed so that the reason
			// phrase is used instead.
			string detail = null; try { var document = JObject.Parse(body); detail = (string)document["detail"] ?? (string)document["title"] ?? (string)document["reason"]; } catch (JsonException) { }
			throw new InvalidOperationException("Context library request failed (HTTP " + ((int)response.StatusCode).ToString() + "). " + (detail ?? response.ReasonPhrase));
		}

		/// <summary>
		/// Carries a matched rule's recommendations and flags. MatchedRuleOverrideFields starts as
		/// an empty list rather than null.
		/// </summary>
		public sealed class MatchedRuleResult
		{
			public bool Success { get; set; }
			public bool DueDateKnown { get; set; }
			public DateTimeOffset? DueDate { get; set; }
			public WorkflowOptionDto RecommendedStatus { get; set; }
			public WorkflowOptionDto RecommendedPriority { get; set; }
			public ContactOptionDto RecommendedContact { get; set; }
			public string MatchedRuleAssignmentSource { get; set; }
			public List<string> MatchedRuleOverrideFields { get; set; } = new List<string>();
			public string MatchedRuleOverrideEvidence { get; set; }
			public bool MatchedRuleIsStale { get; set; }
			public bool MatchedRuleIsMissing { get; set; }
		}

		private sealed partial class GzipJsonContent : HttpContent
		{
			private readonly byte[] _compressed;
			/// <summary>
			/// Compresses once, at construction, so each later serialization writes the same stored
			/// bytes and no further compression work is done.
			/// </summary>
			public GzipJsonContent(string json)
			{
				// A null json string is compressed as an empty body.
				var raw = Encoding.UTF8.GetBytes(json ?? string.Empty);
				using (var stream = new System.IO.MemoryStream())
				{
					// leaveOpen keeps the MemoryStream usable after the gzip stream is disposed.
					// That dispose writes the gzip footer, so ToArray must run after it to capture
					// a complete stream.
					using (var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionLevel.Fastest, true))
						gzip.Write(raw, 0, raw.Length);
					_compressed = stream.ToArray();
				}
				// The body is declared as UTF-8 JSON with gzip content encoding, so the receiver
				// must decompress it before parsing.
				Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
				Headers.ContentEncoding.Add("gzip");
			}
			protected override System.Threading.Tasks.Task SerializeToStreamAsync(System.IO.Stream stream, System.Net.TransportContext context)
				=> stream.WriteAsync(_compressed, 0, _compressed.Length);
		}
	}
}
