namespace LorleVan.Shared.Grouping
{
    /// <summary>Which part of a clash's grid location a rule or condition reads.</summary>
    public enum GridComponent { Level, Grid, GridLevel }

    /// <summary>Which element of the clash a property rule reads; the first is the default of a new rule.</summary>
    public enum GroupingSide { A, B, Either, Pair }

    /// <summary>Whether values group as they are or by the rule's numeric bands.</summary>
    public enum BucketingMode { Exact, Bands }

    /// <summary>Where a rule takes its value; element properties are the default of a new rule.</summary>
    public enum GroupingSource { ElementProperty, GridLevel, ClashStatus, ClashDistance }

    /// <summary>How heavy a clash test is to group, by its clash count.</summary>
    public enum ClashTestIssueVolume { None, Normal, Large }

    public static class ClashTestIssueVolumePolicy
    {
        /// <summary>Above this many clashes a test is large: grouping it walks every result.</summary>
        public const int LargeThreshold = 1000;

        public static ClashTestIssueVolume Classify(int clashCount)
            => clashCount <= 0 ? ClashTestIssueVolume.None
                : clashCount > LargeThreshold ? ClashTestIssueVolume.Large : ClashTestIssueVolume.Normal;
    }
}
