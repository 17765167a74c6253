using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Windows
{
    /// <summary>Select only picks tests; Publish also names the web clash set and its project.</summary>
    public enum ClashTestPickerPurpose { Select, Publish }

    public sealed class ClashTestPickerOptions
    {
        public ClashTestPickerPurpose Purpose { get; set; }
        public string InitialClashSetName { get; set; }
    }

    public sealed class ClashTestPickerResult
    {
        public bool Confirmed { get; private set; }
        public List<TestData> Tests { get; private set; } = new List<TestData>();
        public string ClashSetName { get; private set; }
        public string ProjectId { get; private set; }

        public static ClashTestPickerResult Cancelled() => new ClashTestPickerResult();

        /// <summary>Needs at least one test; a publish also needs a valid clash set name (a null project makes the set private).</summary>
        public static bool TryConfirm(ClashTestPickerOptions options, IEnumerable<TestData> tests, string clashSetName, string projectId, out ClashTestPickerResult result)
        {
            result = null;
            var chosen = (tests ?? Enumerable.Empty<TestData>()).Where(t => t != null).ToList();
            string name = null;
            bool publish = options?.Purpose == ClashTestPickerPurpose.Publish;
            // A publish needs a name; a set with no project is private.
            if (chosen.Count == 0 || publish && !ClashSetNamePolicy.TryNormalize(clashSetName, out name)) return false;
            result = new ClashTestPickerResult { Confirmed = true, Tests = chosen, ClashSetName = name, ProjectId = publish ? projectId : null };
            return true;
        }
    }

    public static class ClashSetNamePolicy
    {
        /// <summary>A clash set name is the trimmed text; blank text is no name.</summary>
        public static bool TryNormalize(string text, out string name)
        {
            name = text?.Trim();
            return !string.IsNullOrEmpty(name);
        }
    }
}
