/*
 * Tests service-layer logic. Covered are localized string lookup and formatting, the title update
 * policies and prefix formatter, and the title review session's counts and recovery JSON. Also
 * covered are the coordination reconciliation planner and building the mixed naming standard from
 * saved settings. Tests that touch process-wide state set it explicitly: the UI culture is forced
 * to invariant, and Settings.Default is restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using Xunit;

namespace LorleVan.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void StringTableIsFoundAndFormatted()
        {
            // Forcing the invariant culture makes the English strings the expected ones on any
            // machine.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("Cancel", LocalizationHelper.GetString("Button_Cancel"));
            Assert.Equal("3 Clashes - Duct vs beam", LocalizationHelper.GetFormattedString("TitleReview_GroupPrefix_Many", 3, "Duct vs beam"));
            Assert.Equal("Deutsch", LocalizationHelper.GetLanguageDisplayName("DE"));
            // A missing key comes back as the key itself rather than null or an exception.
            Assert.Equal("No_Such_Key", LocalizationHelper.GetString("No_Such_Key"));
        }

        [Fact]
        public async Task TitlePoliciesSkipRenamedClashesAndPrefixTheTitle()
        {
            // A clash is skipped as previously updated only with Any and a true flag; Own with
            // true and Any with false both go ahead.
            Assert.True(TitleUpdatePolicy.SkipAsPreviouslyUpdated(UpdatePreviouslyByOption.Any, true));
            Assert.False(TitleUpdatePolicy.SkipAsPreviouslyUpdated(UpdatePreviouslyByOption.Own, true));
            Assert.False(TitleUpdatePolicy.SkipAsPreviouslyUpdated(UpdatePreviouslyByOption.Any, false));

            var request = new ClashTitleRequest { ClashTestName = "MEP vs STR", IncludeClashTestName = true, IncludeOriginalClashTitle = true, UpdatePreviouslyByOption = UpdatePreviouslyByOption.Any };
            // The test name, the original title and the generated title are joined with " - " in
            // that order.
            Assert.Equal("MEP vs STR - Clash7 - Duct vs beam", TitlePrefixFormatter.Format(request, "Duct vs beam", "Clash7"));
            // With neither include flag set, the title stands alone.
            Assert.Equal("Duct vs beam", TitlePrefixFormatter.Format(new ClashTitleRequest(), "Duct vs beam", "Clash7"));

            // The first recorded title, not the current one, is what the title is made from.
            string usedOriginal = null;
            // The generator must receive the snapshot's original title, "Clash1".
            var made = await TitleUpdatePolicy.GenerateEligibleAsync(request, () => Task.FromResult(new TitleHistorySnapshot { OriginalTitle = "Clash1" }),
                o => { usedOriginal = o; return Task.FromResult(TitleResult.Ok("t")); }, CancellationToken.None);
            Assert.Equal(TitleOutcome.Success, made.Outcome);
            Assert.Equal("Clash1", usedOriginal);
            // With a prior record and the Any option, the result is Skipped and the generator is
            // never called, since calling it would throw.
            var skipped = await TitleUpdatePolicy.GenerateEligibleAsync(request, () => Task.FromResult(new TitleHistorySnapshot { HasPriorRecord = true }),
                o => throw new InvalidOperationException("not reached"), CancellationToken.None);
            Assert.Equal(TitleOutcome.Skipped, skipped.Outcome);

            // A title that differs from the original is kept; one still equal to it may be
            // replaced.
            Assert.False(TitleUpdatePolicy.CanApplyTitle("Clash7", "Renamed by hand", "New", false));
            Assert.True(TitleUpdatePolicy.CanApplyTitle("Clash7", "Clash7", "New", false));
        }

        [Fact]
        public void TitleSessionCountsReviewAndRecoversProposals()
        {
            var session = new TitleGenerationSession(null);
            // Local helper that adds a pending row whose original and displayed titles are the
            // given letter.
            TitleReviewRow Row(string title) => session.AddPendingRow(new ClashTitleRequest { Guid = Guid.NewGuid(), OriginalClashTitle = title }, title, "T", title, false);
            var a = Row("A"); var b = Row("B"); var c = Row("C"); var d = Row("D");
            session.RecordResult(a, TitleResult.Ok("Duct vs beam"));
            session.RecordResult(b, TitleResult.Ok("Pipe vs wall"));
            session.RecordResult(c, TitleResult.Skip("not new"));
            Assert.False(session.Halted);
            // Of two successes, one skip and one failure, only the non-retryable failure halts the
            // session.
            session.RecordResult(d, TitleResult.Fail("no model", retryable: false));
            Assert.True(session.Halted);

            // Setting UserTitle marks the row Edited.
            b.UserTitle = "Pipe crossing wall";
            session.Reject(a);
            Assert.Equal(ReviewRowStatus.Edited, b.Status);
            Assert.Equal(new[] { b }, session.AcceptedRows);
            // Rejecting a moves it out of the generated count, so each of the four counts is 1 and
            // only b is accepted.
            Assert.Equal((1, 1, 1, 1), (session.GeneratedCount, session.RejectedCount, session.SkippedCount, session.FailedCount));
            // A failed row cannot be accepted.
            Assert.False(d.CanAccept);

            // With false only accepted rows are written, carrying the edited title and the
            // WasEdited flag; with true all four rows are written.
            var recovered = TitleGenerationSession.ParseRecoveryJson(session.ToRecoveryJson(false));
            Assert.Equal("Pipe crossing wall", recovered.Single().ProposedTitle);
            Assert.True(recovered.Single().WasEdited);
            Assert.Equal(4, TitleGenerationSession.ParseRecoveryJson(session.ToRecoveryJson(true)).Count);
            // Unparseable input gives null, not an exception or an empty list.
            Assert.Null(TitleGenerationSession.ParseRecoveryJson("not json"));
        }

        [Fact]
        public void CoordinationRepairPlanCreatesUpdatesRemovesAndLeavesForeignItems()
        {
            var setA = new CoordinationSearchSetDefinition { Key = "a", Name = "Ducts" };
            var setB = new CoordinationSearchSetDefinition { Key = "b", Name = "Beams" };
            // The package asks for sets a, b and c and for test r1 joining a and b.
            var package = new CoordinationMaterializationPackage
            {
                SearchSets = { setA, setB, new CoordinationSearchSetDefinition { Key = "c", Name = "Walls" } },
                ClashTests = { new CoordinationClashTestDefinition { RuleId = "r1", Name = "Ducts vs Beams", SetAKey = "a", SetBKey = "b" } }
            };
            // Installed records: a matches the package hash, b holds a stale "old" hash, and gone
            // is no longer in the package.
            var installed = new List<CoordinationInstalledArtifact>
            {
                new CoordinationInstalledArtifact { Key = "set:a", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "1", InstalledDefinitionHash = CoordinationDefinitionHash.ForObject(setA) },
                new CoordinationInstalledArtifact { Key = "set:b", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "2", InstalledDefinitionHash = "old" },
                new CoordinationInstalledArtifact { Key = "set:gone", Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = "3", InstalledDefinitionHash = "x" }
            };
            // set:c exists in the document with native id 9 but was never installed, so it is not
            // managed.
            var observed = new List<CoordinationObservedArtifact>
            {
                new CoordinationObservedArtifact { Key = "set:a", NativeId = "1", DefinitionHash = installed[0].InstalledDefinitionHash },
                new CoordinationObservedArtifact { Key = "set:b", NativeId = "2", DefinitionHash = "old" },
                new CoordinationObservedArtifact { Key = "set:gone", NativeId = "3", DefinitionHash = "x" },
                new CoordinationObservedArtifact { Key = "set:c", NativeId = "9", DefinitionHash = "unmanaged" }
            };
            var plan = CoordinationReconciliationPlanner.Plan(package, installed, observed).Items.ToDictionary(i => i.Key, i => i.Action);
            // a's hash matches, so it is Unchanged. b's differs, so it is an Update. c exists
            // unmanaged, so it is a Conflict rather than an overwrite. r1 is a Create, and gone is
            // a Remove.
            Assert.Equal(CoordinationReconcileAction.Unchanged, plan["set:a"]);
            Assert.Equal(CoordinationReconcileAction.Update, plan["set:b"]);
            Assert.Equal(CoordinationReconcileAction.Conflict, plan["set:c"]);
            Assert.Equal(CoordinationReconcileAction.Create, plan["test:r1"]);
            Assert.Equal(CoordinationReconcileAction.Remove, plan["set:gone"]);

            // A set the package dropped stays while a test that is kept still uses it.
            observed[2].ReferencedByTestIds.Add("kept-test");
            Assert.Equal(CoordinationReconcileAction.Conflict, CoordinationReconciliationPlanner.Plan(package, installed, observed).Items.Single(i => i.Key == "set:gone").Action);
        }

        [Fact]
        public void MixedStandardIsMadeOfTheStandardsSavedInSettings()
        {
            var settings = LorleVan.Shared.Properties.Settings.Default;
            // Kept so finally can restore the shared settings value.
            var saved = settings.mixedIncludedStandards;
            try
            {
                // Standard names are localized, so the keys are resolved through the string table.
                var basic = LocalizationHelper.GetString("NamingStandard_Basic");
                var byDiscipline = LocalizationHelper.GetString("NamingStandard_ByDiscipline");
                settings.mixedIncludedStandards = MixedComposition.Serialize(new[] { byDiscipline, basic });
                var mixed = new NamingStandardService().GetStandardByName(LocalizationHelper.GetString("NamingStandard_Mixed")).Value;
                // The expected example joins the included standards' patterns with " or ".
                Assert.Equal("[Name1] vs. [Name2] or [Name1] ([Discipline1]) clash with [Name2] ([Discipline2])", mixed.Example);
            }
            finally { settings.mixedIncludedStandards = saved; }
        }
    }
}
