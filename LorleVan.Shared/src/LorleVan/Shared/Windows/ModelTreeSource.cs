/*
 * A bindable tree node for one model source that owns its list of levels. HasAnyOverride is not
 * kept in step with the levels automatically: a level changing its own HasOverride does not reach
 * the source, so a caller has to call RefreshHasAnyOverride after changing overrides for the
 * "(overrides)" label to update. IsMapped drives WarningVisibility the same way it does on a
 * level.
 */
using Autodesk.Navisworks.Api;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace LorleVan.Shared.Windows
{
    public class ModelTreeSource : INotifyPropertyChanged
    {
        public string DisplayName { get; set; }
        public string SourceId { get; set; }
        public string SourceFileName { get; set; }
        public ModelItem RootItem { get; set; }
        /// <summary>
        /// A plain List with no collection notifications, so adding or removing levels after
        /// binding does not refresh a bound view.
        /// </summary>
        public List<ModelTreeLevel> Levels { get; set; } = new();

        private bool _hasAnyOverride;
        /// <summary>Whether any of this source's levels has user-configured override values
        /// (ModelTreeLevel.HasOverride).</summary>
        public bool HasAnyOverride
        {
            get => _hasAnyOverride;
            set { _hasAnyOverride = value; OnPropertyChanged(nameof(HasAnyOverride)); OnPropertyChanged(nameof(Label)); }
        }

        /// <summary>The display name plus an "(overrides)" cue when any of this model's levels has
        /// user-configured override values.</summary>
        public string Label => _hasAnyOverride ? $"{DisplayName} (overrides)" : DisplayName;

        public void RefreshHasAnyOverride()
        {
            // A null or empty Levels list gives false; for example, three levels with one override
            // give true.
            HasAnyOverride = Levels?.Any(l => l.HasOverride) == true;
        }

        /// <summary>
        /// Starts true, so a new source hides its warning until it is marked unmapped.
        /// </summary>
        private bool _isMapped = true;
        public bool IsMapped
        {
            get => _isMapped;
            set { _isMapped = value; OnPropertyChanged(nameof(IsMapped)); OnPropertyChanged(nameof(WarningVisibility)); }
        }

        public Visibility WarningVisibility => _isMapped ? Visibility.Collapsed : Visibility.Visible;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
