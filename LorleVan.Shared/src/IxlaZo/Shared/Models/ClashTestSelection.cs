using System;
using System.Collections.Generic;

namespace IxlaZo.Shared.Models
{
    /// <summary>A native clash test as the selection lists show it.</summary>
    public class TestData
    {
        public bool IsSelected { get; set; }
        public string TestName { get; set; }
        public string TestType { get; set; }
        public string Guid { get; set; }
        public DateTime LastRun { get; set; }
        public int NumOfClashes { get; set; }
        public int NumOfGroups { get; set; }
        public List<string> AllClashGuids { get; set; } = new List<string>();
        public string Information { get; set; }
    }

    /// <summary>
    /// How a test's result count is compared with the threshold. The list's "Any" item carries
    /// None and the chat window asks for IsGreaterThanOrEqualTo: other names of Any and AtLeast.
    /// </summary>
    public enum ClashResultCountComparison { Any, AtLeast, None = Any, IsGreaterThanOrEqualTo = AtLeast }

    public enum ClashTestSelectionEmptyState { None, NoTests, NoFilterMatches }

    /// <summary>The filter of a clash-test list: name text and a result-count rule.</summary>
    public class ClashTestFilterCriteria
    {
        public string SearchText { get; set; }
        public ClashResultCountComparison ResultComparison { get; set; }
        public int ResultThreshold { get; set; }

        public bool Matches(TestData test)
        {
            if (test == null) return false;
            var text = SearchText?.Trim();
            if (!string.IsNullOrEmpty(text) && (test.TestName ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) return false;
            switch (ResultComparison)
            {
                case ClashResultCountComparison.AtLeast: return test.NumOfClashes >= ResultThreshold;
                default: return true;
            }
        }
    }
}
