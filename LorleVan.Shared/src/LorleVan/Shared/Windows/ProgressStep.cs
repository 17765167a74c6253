/*
 * Tracks one step of a workflow's progress: a key, a title, a state and an optional detail text.
 * State and Detail raise PropertyChanged only when their value really changes, so bound views
 * refresh without redundant updates.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Progress step tracking for workflow progress
    /// </summary>
    public class ProgressStep : INotifyPropertyChanged
    {
        private ProgressStepState _state;
        private string _detail;

        public string Key { get; set; }

        public string Title { get; set; }

        public ProgressStepState State
        {
            get => _state;
            set
            {
                if (_state == value)
                {
                    return;
                }
                _state = value;
                OnPropertyChanged();
            }
        }

        public string Detail
        {
            get => _detail;
            set
            {
                if (_detail == value)
                {
                    return;
                }
                _detail = value;
                OnPropertyChanged();
                // HasDetail has no setter and is computed from _detail, so its change must be
                // announced here by hand.
                OnPropertyChanged(nameof(HasDetail));
            }
        }

        public bool HasDetail => !string.IsNullOrEmpty(_detail);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
