using System;
using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using IxlaZo.Shared.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>The rules the chat's jobs rest on: export arguments, inline images, the session banner, review marking, the activity window.</summary>
    public class AssistantRulesTests
    {
        [Fact]
        public void Export_request_errors_name_what_is_wrong()
        {
            Assert.NotNull(ExportRequestBuilder.ParseClashNumbers(new JArray(3, "three"), out _));
            Assert.Null(ExportRequestBuilder.ParseClashNumbers(new JArray("#4", 4, 7), out var numbers));
            Assert.Equal(new[] { 4, 7 }, numbers);

            var a = new ClashCardItem { ClashSetId = "A", ClashNumber = 1, IsSelected = true };
            var b = new ClashCardItem { ClashSetId = "B", ClashNumber = 2, IsSelected = true };
            var none = new List<int>();
            Assert.Contains("pdf", ExportRequestBuilder.Build("pdf", "all", none, null, new List<ClashCardItem> { a }, null).Error);
            Assert.False(ExportRequestBuilder.Build("csv", "selected", none, null, new List<ClashCardItem>(), "A").Success);
            Assert.False(ExportRequestBuilder.Build("csv", "selected", none, null, new List<ClashCardItem> { a, b }, null).Success);
            Assert.False(ExportRequestBuilder.Build("csv", "all", none, null, new List<ClashCardItem>(), null).Success);

            // The file name tells the format; numbers named in the call win over the scope.
            var build = ExportRequestBuilder.Build(null, "selected", new List<int> { 5 }, "open.bcf", new List<ClashCardItem> { a }, "A");
            Assert.Equal("bcf", build.Request.Format);
            Assert.Equal(new[] { 5 }, build.Request.ClashNumbers);
        }

        [Fact]
        public void Only_image_links_are_inlined()
        {
            var markdown = "See ![a](https://x/img.png \"t\"), [link](https://x/img.png) and ![b](https://x/other.png)";
            Assert.Equal(new[] { "https://x/img.png", "https://x/other.png" }, ChatImageInliner.FindImageUrls(markdown));
            Assert.Equal("See ![a](data:image/png;base64,AA \"t\"), [link](https://x/img.png) and ![b](https://x/other.png)",
                ChatImageInliner.Apply(markdown, new Dictionary<string, string> { ["https://x/img.png"] = "data:image/png;base64,AA" }));
        }

        [Fact]
        public void Session_banner_and_review_capture_follow_the_session()
        {
            var presenter = new ConversationPresenter(a => a(), null, true);
            int cleared = 0;
            SessionMinutesItem watched = null;
            presenter.ActiveSessionCleared += () => cleared++;
            presenter.SessionMinutesWatchRequested += m => watched = m;
            presenter.ApplySessionState(new SessionStatusPayload { SessionId = "s1", Status = "Active" });
            presenter.OnSessionEndedIfActive(new SessionEndedPayload { SessionId = "s0", ClashSetId = "A" });
            Assert.Equal("s1", presenter.GetActiveSessionAmbient().SessionId);
            presenter.OnSessionEndedIfActive(new SessionEndedPayload { SessionId = "s1", ClashSetId = "A", SummaryStatus = "Pending" });
            Assert.Null(presenter.GetActiveSessionAmbient());
            Assert.Equal(1, cleared);
            Assert.Same(watched, presenter.Items.OfType<SessionMinutesItem>().Single());

            // Auto-marking off: the session is kept for captures but nothing is marked.
            var capture = new SessionReviewCapture();
            capture.SessionStarted("s1", false);
            Assert.Equal("s1", capture.ActiveSessionId);
            Assert.False(capture.ShouldMark("g1"));
            capture.SessionStarted("s1", true);
            Assert.True(capture.ShouldMark("g1"));
            Assert.False(capture.ShouldMark("G1"));
            // A clash selected in the model is marked once it has stayed selected for the dwell time.
            var t = DateTimeOffset.UtcNow;
            Assert.Null(capture.ObserveActiveClash("g2", t));
            Assert.Null(capture.ObserveActiveClash("g2", t.AddSeconds(1)));
            Assert.Equal("g2", capture.ObserveActiveClash("g2", t + SessionReviewCapture.DwellTime));
            Assert.Null(capture.ObserveActiveClash("g2", t.AddSeconds(10)));
        }

        [Fact]
        public void Session_activity_window_shows_the_newest_entries_of_a_kind()
        {
            var t = DateTimeOffset.UtcNow;
            var activity = CoordinationSessionActivityPresenter.Build(new CoordinationSessionDto
            {
                Activity = new List<SessionActivityEntry>
                {
                    new SessionActivityEntry { Kind = "Ended", Timestamp = t.AddMinutes(3), Source = "Web" },
                    new SessionActivityEntry { Kind = "Started", Timestamp = t, Source = "Navisworks" },
                    new SessionActivityEntry { Kind = "Review", Timestamp = t.AddMinutes(1), Source = "Navisworks" },
                    new SessionActivityEntry { Kind = "Note", Timestamp = t.AddMinutes(2), Source = "Web" }
                }
            });
            var window = CoordinationSessionActivityPresenter.Window(activity, null, null, 2);
            Assert.Equal(new[] { "Note", "Ended" }, window.Entries.Select(e => e.Kind));
            Assert.True(window.HasEarlier);
            Assert.Equal(new[] { "Lifecycle", "Review", "Note" }, window.ObservedKinds);
            Assert.Equal(new[] { "Started", "Ended" }, CoordinationSessionActivityPresenter.Window(activity, "Lifecycle", null, 100).Entries.Select(e => e.Kind));
        }
    }
}
