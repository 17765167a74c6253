namespace LorleVan.Shared.Windows
{
    /// <summary>A target-language choice; a null code follows the current UI language.</summary>
    public sealed class LanguageOption
    {
        public string LanguageCode { get; set; }
        public string DisplayName { get; set; }
        public override string ToString() => DisplayName;
    }
}
