// Stand-in for the Navisworks host API's managed interop (Autodesk.Navisworks.Api.Interop): the host's clash
// result highlighting and "current issue"; here they select the result's items and remember the result.
using System.Linq;
using Autodesk.Navisworks.Api.Clash;

namespace Autodesk.Navisworks.Api.Interop
{
    /// <summary>A document's inner state, which the highlighter and current issue hang off.</summary>
    public class LcOpState
    {
        internal LcOpState(Document doc) { Document = doc; }
        internal Document Document { get; }
        internal LcClClashResultHighlighter Highlighter;
        internal LcClCurrentIssue CurrentIssue;
    }

    public class LcClClashDisplaySettings
    {
        public bool HideOther { get; set; }
        public bool DimOther { get; set; }
    }

    public class LcClCurrentIssue
    {
        internal ClashTest Test;
        internal SavedItem Issue;
        public static LcClCurrentIssue GetInstance(LcOpState state) => state.CurrentIssue ?? (state.CurrentIssue = new LcClCurrentIssue());
        public ClashTest GetCurrentTest() => Test;
        public SavedItem GetCurrentIssueAsSavedItem() => Issue;
    }

    public class LcClClashResultHighlighter
    {
        private readonly LcOpState _state;
        private ClashTest _test;
        private LcClClashResultHighlighter(LcOpState state) { _state = state; }

        public static LcClClashResultHighlighter GetInstance(LcOpState state) => state.Highlighter ?? (state.Highlighter = new LcClClashResultHighlighter(state));
        public LcClClashDisplaySettings DisplaySettings { get; } = new LcClClashDisplaySettings();
        public bool IsResultHighlighting() => _test != null;
        public void BeginResultHighlighting(ClashTest test) => _test = test;
        public void EndResultHighlighting() => _test = null;

        /// <summary>Makes the result the current issue and selects its items.</summary>
        public void HighlightResult(SavedItem clash, ClashTest test)
        {
            var issue = LcClCurrentIssue.GetInstance(_state);
            issue.Test = test;
            issue.Issue = clash;
            var items = (clash is ClashResultGroup g ? g.Children.OfType<ClashResult>() : new[] { clash as ClashResult })
                .Where(r => r != null).SelectMany(r => new[] { r.Item1, r.Item2 }).Where(i => i != null);
            _state.Document.CurrentSelection.CopyFrom(items);
        }
    }
}
