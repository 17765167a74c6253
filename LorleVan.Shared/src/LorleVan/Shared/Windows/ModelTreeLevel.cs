/*
 * A bindable tree node for one level of a model, carrying its identifiers and the Navisworks root
 * item. Only HasOverride and IsMapped raise change notifications, and each also raises the
 * computed property built from it, Label or WarningVisibility, so a bound tree refreshes the text
 * and the warning icon along with the flag. The plain identifier properties do not notify, so
 * changing them after binding does not update the view.
 */
using Autodesk.Navisworks.Api;
using System.ComponentModel;
using System.Windows;

namespace LorleVan.Shared.Windows
{
    public class ModelTreeLevel : INotifyPropertyChanged
    {
        public string DisplayName { get; set; }
        public string LevelIdentity { get; set; }
        public string ShortName { get; set; }
        public string SourceId { get; set; }
        public string SourceFileName { get; set; }
        public ModelItem RootItem { get; set; }

        private bool _hasOverride;
        /// <summary>
        /// Whether this level currently has user-configured override values. Independent of
        /// IsMapped below.
        /// </summary>
        public bool HasOverride
        {
            get => _hasOverride;
            // Label is computed from _hasOverride, so it must be announced too or the tree would
            // keep showing the old text.
            set { _hasOverride = value; OnPropertyChanged(nameof(HasOverride)); OnPropertyChanged(nameof(Label)); }
        }

        /// <summary>The text shown in the tree itself, with an "(override)" cue when HasOverride.</summary>
        public string Label => _hasOverride ? $"{ShortName} (override)" : ShortName;

        // Mirrors ModelTreeSource.IsMapped.
        private bool _isMapped = true;
        /// <summary>
        /// Defaults to true, so a new level shows no warning until it is explicitly marked
        /// unmapped.
        /// </summary>
        public bool IsMapped
        {
            get => _isMapped;
            set { _isMapped = value; OnPropertyChanged(nameof(IsMapped)); OnPropertyChanged(nameof(WarningVisibility)); }
        }

        /// <summary>
        /// Collapsed rather than Hidden, so a mapped level reserves no space for the warning.
        /// </summary>
        public Visibility WarningVisibility => _isMapped ? Visibility.Collapsed : Visibility.Visible;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler may be null when nothing is bound, so the null-conditional call skips the
        /// event in that case.
        /// </summary>
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
