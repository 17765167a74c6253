/*
 * A selection entry that displays its DisplayName and counts two entries as equal when their
 * SourceFileName values match ignoring case, whatever their display names are.
 */
using System;

namespace LorleVan.Shared.Windows
{
    public class ModelSelectionItem
    {
        public string DisplayName { get; set; }
        public string SourceFileName { get; set; }

        public override string ToString() => DisplayName;
        public override bool Equals(object obj) => obj is ModelSelectionItem m && string.Equals(SourceFileName, m.SourceFileName, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => SourceFileName?.GetHashCode() ?? 0;
    }
}
