/*
 * Tests the local AI module end to end: the model catalog and downloader, the llama and whisper
 * sidecar processes, clash title generation and its server fallback, prompt building and output
 * cleanup, and streamed dictation. The helpers at the bottom supply a fixed clash title request,
 * repeatable random payloads, catalog entries carrying the payload's SHA-256, an HttpClient that
 * always fails, 16 kHz PCM tone and silence generators, a WAV file replayed as frames, and a
 * loopback HttpListener that serves one payload with optional Range support. The tests write under
 * LocalAppData and change shared settings such as SelectedLocalModelId, so files and settings
 * outlast each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using LiteDB;
using LorleVan.LocalAi.Models;
using LorleVan.LocalAi.Providers;
using LorleVan.LocalAi.Sidecar;
using LorleVan.LocalAi.Storage;
using LorleVan.LocalAi.Transcription;
using LorleVan.LocalAi.ViewModels;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;
using Xunit;

namespace LorleVan.Tests
{
    public class LocalAiTests
    {
        // ---- model manager ------------------------------------------------------------------

        [Fact]
        public async Task ModelManagerListsCachedCatalogDownloadsVerifiesAndDeletes()
        {
            var payload = Payload(300_000);
            using (var server = new FileServer(payload))
            {
                // The entry downloads from the local server and carries the payload's hash; it is
                // also written into the models folder's .catalog.json.
                var model = CatalogEntry("mm-job", server, payload);
                LocalAppData.EnsureExists();
                File.WriteAllText(Path.Combine(LocalAppData.Models, ".catalog.json"),
                    Newtonsoft.Json.JsonConvert.SerializeObject(new ModelCatalogDocument { Models = { model } }));
                // The catalog's HttpClient fails on every request, so the model listed next can
                // only come from the .catalog.json just written.
                var manager = new ModelManager(new ModelCatalog(Offline()));

                var listed = (await manager.GetAvailableModelsAsync(CancellationToken.None)).Single(m => m.Id == "mm-job");
                Assert.False(listed.IsDownloaded);
                await manager.DownloadAsync(listed, null, CancellationToken.None);
                Assert.True(manager.TryGetModelPath("mm-job", out var path));
                // The finished file must match the served payload byte for byte.
                Assert.Equal(payload, File.ReadAllBytes(path));

                // Lists again after the download, before a row view model is built from listed, so
                // the downloaded state is current when the row reads it.
                await manager.GetAvailableModelsAsync(CancellationToken.None);
                var row = new ModelRowViewModel(listed);
                Assert.True(row.CanSetActive);
                // Choosing the model as the local one is what makes the row report IsActive.
                LocalAiSettings.SelectedLocalModelId = "mm-job";
                Assert.True(row.IsActive);
                // Saved to user.config: a fresh settings object reads it back.
                Assert.Equal("mm-job", new LorleVan.Shared.Properties.Settings().SelectedLocalModelId);

                manager.DeleteModel("mm-job");
                Assert.False(File.Exists(path));
                // After deletion and a fresh listing the row is no longer active and offers a
                // download again.
                await manager.GetAvailableModelsAsync(CancellationToken.None);
                Assert.False(row.IsActive);
                Assert.True(row.CanDownload);
            }
        }

        [Fact]
        public async Task DownloadResumesPartialRestartsWhenRangeIgnoredAndRejectsBadHash()
        {
            var payload = Payload(200_000);
            using (var server = new FileServer(payload))
            {
                var downloader = new ModelDownloader();
                var model = CatalogEntry("resume", server, payload);
                var final = Path.Combine(LocalAppData.Models, model.Filename);
                LocalAppData.EnsureExists();

                // A .partial holding the first 50,000 bytes must lead to a request for
                // "bytes=50000-", with the rest appended to give the full file.
                File.WriteAllBytes(final + ".partial", payload.Take(50_000).ToArray());
                await downloader.DownloadAsync(model, null, CancellationToken.None);
                Assert.Equal("bytes=50000-", server.Ranges.Last());
                Assert.Equal(payload, File.ReadAllBytes(final));

                // A server that ignores Range sends the whole file: the partial must not be appended to.
                server.HonourRange = false;
                // Each case uses its own id, and so its own file name, so no earlier file affects
                // it.
                model = CatalogEntry("restart", server, payload);
                final = Path.Combine(LocalAppData.Models, model.Filename);
                File.WriteAllBytes(final + ".partial", payload.Take(70_000).ToArray());
                await downloader.DownloadAsync(model, null, CancellationToken.None);
                Assert.Equal(payload, File.ReadAllBytes(final));

                // A partial that already holds every byte (stopped during its hash check): the range
                // past its end is refused, and the retry still completes the download.
                server.HonourRange = true;
                model = CatalogEntry("whole", server, payload);
                final = Path.Combine(LocalAppData.Models, model.Filename);
                // A partial of all 200,000 bytes makes the downloader ask for "bytes=200000-",
                // which the server refuses with 416; the download must still end with the full
                // file.
                File.WriteAllBytes(final + ".partial", payload);
                await downloader.DownloadAsync(model, null, CancellationToken.None);
                Assert.Equal(payload, File.ReadAllBytes(final));

                model = CatalogEntry("badhash", server, payload);
                // With the expected hash replaced, the finished bytes fail the check: an
                // IOException is thrown and neither the final file nor the partial is left behind.
                model.Sha256 = new string('0', 64);
                await Assert.ThrowsAsync<IOException>(() => downloader.DownloadAsync(model, null, CancellationToken.None));
                Assert.False(File.Exists(Path.Combine(LocalAppData.Models, model.Filename)));
                Assert.False(File.Exists(Path.Combine(LocalAppData.Models, model.Filename + ".partial")));
            }
        }

        // ---- llama sidecar ------------------------------------------------------------------

        [Fact]
        public async Task LlamaSidecarGivesUpAfterMaxRestartsAndNeedsItsExecutable()
        {
            LocalAppData.EnsureExists();
            var broken = Path.Combine(LocalAppData.Models, "broken.gguf");
            // The file has the .gguf name but not the GGUF content, so the sidecar process exits
            // instead of serving.
            File.WriteAllText(broken, "not a model");
            // With MaxRestartAttempts 2 the sidecar allows three starts in all: the first and two
            // restarts.
            using (var sidecar = new LlamaSidecarManager(new LlamaSidecarOptions { MaxRestartAttempts = 2 }))
            {
                // The stand-in refuses a file without the GGUF magic and exits: first start + 2 restarts.
                for (var i = 0; i < 3; i++)
                    await Assert.ThrowsAsync<InvalidOperationException>(() => sidecar.EnsureRunningAsync(broken, CancellationToken.None));
                Assert.Equal(SidecarState.Failed, sidecar.State);
                // Once Failed, a further call throws at once with a message about not restarting,
                // and no base URL is published.
                var e = await Assert.ThrowsAsync<InvalidOperationException>(() => sidecar.EnsureRunningAsync(broken, CancellationToken.None));
                Assert.Contains("not restarted", e.Message);
                Assert.Null(sidecar.BaseUrl);
            }

            // Points the executable path at a file that does not exist, so starting reports
            // FileNotFoundException.
            using (var missing = new LlamaSidecarManager(new LlamaSidecarOptions { ExecutablePath = Path.Combine(LocalAppData.Root, "none.exe") }))
                await Assert.ThrowsAsync<FileNotFoundException>(() => missing.EnsureRunningAsync(broken, CancellationToken.None));
        }

        // ---- titles -------------------------------------------------------------------------

        [Fact]
        public async Task ClashTitleIsGeneratedThroughTheLocalProviderAndTheLlamaSidecar()
        {
            LocalAppData.EnsureExists();
            // Writes a file named after the model id into the models folder, so the provider
            // created for "title-test" finds a model to load.
            File.WriteAllText(Path.Combine(LocalAppData.Models, "title-test.gguf"), "GGUF weights");
            var provider = ClashTitleProviderFactory.CreateLocalBatchProvider("title-test");
            var result = await provider.GetTitleAsync(Request(), CancellationToken.None);
            Assert.Equal(TitleOutcome.Success, result.Outcome);
            // The title carries both element names and the grid location from Request().
            Assert.Contains("Ø150 CHW Pipe clashing with W12x26 Beam at L2 (240)", result.Title);
        }

        [Fact]
        public async Task LocalFailureHaltsTheRunAndFallsBackToTheServerOnlyOnTheWorkflowTier()
        {
            // An empty selected model makes the local provider fail, while server fallback is
            // switched on.
            LocalAiSettings.SelectedLocalModelId = "";
            LocalAiSettings.AutoFallbackToServer = true;
            var tier = SubscriptionTier.None;
            // The tier delegate reads the local variable, so changing tier between calls changes
            // what the composite sees.
            var composite = new CompositeClashTitleProvider(ClashTitleProviderFactory.CreateLocalProvider(), new ServerTitles(), () => tier);

            var local = await composite.GetTitleAsync(Request(), CancellationToken.None);
            Assert.Equal(TitleOutcome.Failed, local.Outcome);
            // With no subscription tier the local failure is returned as Failed and halts the run,
            // rather than falling back.
            Assert.True(local.HaltRun);

            tier = SubscriptionTier.Workflow;
            // On the Workflow tier the same local failure falls back to the server provider, whose
            // fixed title comes back.
            Assert.Equal("server title", (await composite.GetTitleAsync(Request(), CancellationToken.None)).Title);
        }

        /// <summary>
        /// Server provider that answers every request with the same fixed title and allows one call
        /// at a time.
        /// </summary>
        private sealed class ServerTitles : IClashTitleProvider
        {
            public string Description => "server";
            public int MaxParallelism => 1;
            public Task<TitleResult> GetTitleAsync(ClashTitleRequest request, CancellationToken cancellationToken) =>
                Task.FromResult(TitleResult.Ok("server title"));
        }

        [Fact]
        public void PromptCarriesTheClashDataAndEnglishIsNotTranslated()
        {
            var request = Request();
            // Marking the request as a group switches the prompt to the group wording, with the
            // element count taken from ClashModelItems.
            request.IsGroup = true;
            var user = PromptTemplates.BuildMessages(request).Last();
            Assert.Equal("user", user.Role);
            Assert.Contains("Structure: " + request.NamingStructure, user.Content);
            Assert.Contains("A group of 2 clashing elements:", user.Content);
            // Each element is numbered and lists name, type, category and discipline separated by
            // " | ".
            Assert.Contains("2. Name: W12x26 Beam | Type: Beam | Category: Structural Framing | Discipline: Structural", user.Content);
            Assert.Contains("Location: L2 (240)", user.Content);
            Assert.Contains("\"de\"", PromptTemplates.BuildTranslationMessages("Pipe vs Beam", "de").Last().Content);
            // A null language and regional English such as en-GB both count as English, so no
            // translation step applies; "de" does not.
            Assert.True(PromptTemplates.IsEnglishCode(null) && PromptTemplates.IsEnglishCode("en-GB"));
            Assert.False(PromptTemplates.IsEnglishCode("de"));
        }

        [Fact]
        public void ModelOutputIsCleanedToOneBareTitle()
        {
            // Clean drops the think block, the bold "Title:" label, the surrounding quotes, the
            // trailing period and any lines after the title.
            Assert.Equal("Duct clashing with Beam at L2", TitleOutputSanitizer.Clean("<think>two items...</think>\n\n**Title:** \"Duct clashing with Beam at L2.\"\nThis title names both.", null));
            // A label on its own line and a leading list dash are removed as well.
            Assert.Equal("Pipe vs Wall", TitleOutputSanitizer.Clean("Title:\n- Pipe vs Wall", null));
            // Output that only repeats the second argument, apart from a trailing period, is
            // cleaned to an empty title.
            Assert.Equal("", TitleOutputSanitizer.Clean("Element type and level.", "Element type and level"));
            Assert.Equal("", TitleOutputSanitizer.Clean("  \n ", null));
        }

        // ---- dictation ----------------------------------------------------------------------

        [Fact]
        public async Task DictationCutsAtPausesAndWhisperStandInTranscribesEachSegment()
        {
            var dir = Path.Combine(LocalAppData.Root, "whisper");
            Directory.CreateDirectory(dir);
            var wavPath = Path.Combine(dir, "dictation.wav");
            // Half a second of 440 Hz, a second of silence, half a second of 880 Hz and another
            // second of silence, as 16-bit mono samples at 16 kHz.
            var pcm = Tone(440, 0.5).Concat(Silence(1.0)).Concat(Tone(880, 0.5)).Concat(Silence(1.0)).ToArray();
            File.WriteAllBytes(wavPath, PcmWav.Wrap(pcm, pcm.Length, 16000, 1));
            // Writes a model file at the path the options name, so the whisper sidecar has a file
            // to start with.
            File.WriteAllText(Path.Combine(dir, "ggml-base.bin"), "model");

            var options = new LocalTranscriptionOptions { ModelPath = Path.Combine(dir, "ggml-base.bin") };
            using (var sidecar = new WhisperSidecarManager(options))
            using (var http = new HttpClient())
            {
                var baseUrl = await sidecar.EnsureRunningAsync(null, CancellationToken.None);
                // Segments are sent to the running sidecar with English as the language.
                var transcriber = new WhisperSegmentTranscriber(baseUrl, http, options, sidecar, "en");
                var segments = new List<string>();
                using (var session = new StreamingTranscriptionSession(new WavFileSource(wavPath), transcriber, new StreamingTranscriptionOptions()))
                {
                    session.TextAvailable += (s, text) => { lock (segments) segments.Add(text); };
                    session.Start();
                    // StopAsync returns the segment texts joined with a space; the silence between
                    // the two tones is what splits them into two segments.
                    Assert.Equal("440Hz 880Hz", await session.StopAsync());
                }
                // TextAvailable is raised once per segment, in order.
                Assert.Equal(new[] { "440Hz", "880Hz" }, segments);
            }
        }

        // ---- audit log ----------------------------------------------------------------------

        // ---- helpers ------------------------------------------------------------------------

        private static ClashTitleRequest Request() => new ClashTitleRequest
        {
            NamingStandard = "Detailed Descriptive",
            NamingStructure = "Element, action verb, element, location",
            ClashTestName = "MEP vs Structural",
            ClashData = new ClashModel
            {
                GridLocation = "L2 (240)",
                ClashModelItems = new List<ClashModelItem>
                {
                    new ClashModelItem { Name = "Ø150 CHW Pipe", Type = "Pipe", Category = "Pipes", Discipline = "Plumbing", Layer = "Level 2" },
                    new ClashModelItem { Name = "W12x26 Beam", Type = "Beam", Category = "Structural Framing", Discipline = "Structural", Layer = "Level 2" },
                },
            },
        };

        private static byte[] Payload(int size)
        {
            var bytes = new byte[size];
            // Seeding Random with the size gives the same bytes on every run for a given size.
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Every entry downloads the same payload from the server, but the file name follows the
        /// id, so each id writes its own file; the hash is lowercase hex with the dashes removed.
        /// </summary>
        private static ModelInfo CatalogEntry(string id, FileServer server, byte[] payload)
        {
            using (var sha = SHA256.Create())
                return new ModelInfo
                {
                    Id = id, Name = id, Provider = "Test", Filename = id + ".gguf", Url = server.Url, SizeBytes = payload.Length,
                    Sha256 = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant()
                };
        }

        /// <summary>A client whose every request times out; HttpClient reports its own timeout as a cancellation.</summary>
        private static HttpClient Offline() => new HttpClient(new OfflineHandler());

        /// <summary>
        /// Throws TaskCanceledException for every request, so no request ever gets an answer.
        /// </summary>
        private sealed class OfflineHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => throw new TaskCanceledException();
        }

        /// <summary>
        /// Yields 16000 × seconds samples of a sine with peak 8000, two bytes each: 0.5 s gives
        /// 8,000 samples, or 16,000 bytes.
        /// </summary>
        private static IEnumerable<byte> Tone(double hz, double seconds) =>
            Enumerable.Range(0, (int)(16000 * seconds)).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * hz * i / 16000))));

        /// <summary>
        /// All-zero samples, two bytes each: one second is 32,000 bytes.
        /// </summary>
        private static IEnumerable<byte> Silence(double seconds) => new byte[(int)(16000 * seconds) * 2];

        /// <summary>Plays a 16-bit WAV file as 100 ms frames, the way the microphone delivers them.</summary>
        private sealed class WavFileSource : IAudioSource
        {
            private readonly string _path;
            public WavFileSource(string path) { _path = path; }
            public event EventHandler<PcmFrameEventArgs> FrameAvailable;
            /// <summary>
            /// Subscriptions to Failed are discarded, and the event is never raised.
            /// </summary>
            public event EventHandler<AudioSourceFailedEventArgs> Failed { add { } remove { } }

            public void Start()
            {
                // Skips the first 44 bytes, the size of a canonical WAV header, leaving only the
                // samples.
                var pcm = File.ReadAllBytes(_path).Skip(44).ToArray();
                // 3,200 bytes is 1,600 samples, or 100 ms at 16 kHz; the last frame may be
                // shorter, and its length is passed separately. The dictation WAV holds 96,000
                // sample bytes, exactly 30 frames, all delivered before Start returns.
                for (var i = 0; i < pcm.Length; i += 3200)
                    FrameAvailable?.Invoke(this, new PcmFrameEventArgs(pcm.Skip(i).Take(3200).ToArray(), Math.Min(3200, pcm.Length - i)));
            }

            /// <summary>
            /// Start has already delivered every frame, so stopping has nothing left to do.
            /// </summary>
            public Task StopAsync() => Task.CompletedTask;
            public void Dispose() { }
        }

        /// <summary>Serves one file on 127.0.0.1, honouring "Range: bytes=N-" unless told not to.</summary>
        private sealed class FileServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly byte[] _payload;
            /// <summary>
            /// Holds the Range header of each request, null when there was none, in arrival order;
            /// Serve adds under a lock.
            /// </summary>
            public readonly List<string> Ranges = new List<string>();
            public bool HonourRange = true;
            public string Url { get; }

            public FileServer(byte[] payload)
            {
                _payload = payload;
                // Registers the listener on the bare root and only then appends the file name, so
                // clients request a path below the registered prefix.
                Url = "http://127.0.0.1:" + SidecarProcessUtils.FindFreePort() + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Requests are handled one at a time on a background task until the listener is
                // closed.
                Task.Run(Serve);
                Url += "model.gguf";
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Dispose has closed the listener, which ends the
                    // loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    var range = ctx.Request.Headers["Range"];
                    lock (Ranges) Ranges.Add(range);
                    // "bytes=" is six characters, so "bytes=50000-" gives 50000; when Range is
                    // ignored or absent the reply starts at byte 0.
                    var from = HonourRange && range != null ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
                    if (from >= _payload.Length)
                    {
                        ctx.Response.StatusCode = 416;
                        ctx.Response.AddHeader("Content-Range", "bytes */" + _payload.Length);
                        ctx.Response.Close();
                        continue;
                    }
                    // Any later start is a 206 partial reply with its Content-Range; a start at 0
                    // stays a plain 200.
                    if (from > 0)
                    {
                        ctx.Response.StatusCode = 206;
                        ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + (_payload.Length - 1) + "/" + _payload.Length);
                    }
                    ctx.Response.ContentLength64 = _payload.Length - from;
                    ctx.Response.OutputStream.Write(_payload, from, _payload.Length - from);
                    ctx.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }
    }
}
