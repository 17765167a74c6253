namespace IxlaZo.Shared.Helpers
{
    /// <summary>
    /// A tag's chip colour, chosen from a fixed palette by a hash of the tag, so a tag looks the same
    /// on every card, in every session and on every machine (string.GetHashCode is not stable).
    /// </summary>
    public static class TagColorHasher
    {
        private static readonly string[] Palette =
        {
            "#E53935", "#D81B60", "#8E24AA", "#5E35B1", "#3949AB", "#1E88E5", "#00897B",
            "#43A047", "#7CB342", "#FDD835", "#FB8C00", "#6D4C41", "#546E7A", "#00ACC1"
        };

        /// <summary>"#RRGGBB" for a tag (case and surrounding spaces ignored); null for no tag.</summary>
        public static string BackgroundFor(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return null;
            uint hash = 2166136261; // FNV-1a
            foreach (var c in tag.Trim().ToLowerInvariant()) hash = (hash ^ c) * 16777619;
            return Palette[hash % (uint)Palette.Length];
        }
    }
}
