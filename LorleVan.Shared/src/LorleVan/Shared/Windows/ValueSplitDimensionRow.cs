/*
 * Holds one bindable row of a value split: a position, a chosen category and property, and a list
 * of checkable values. Position feeds the Ordinal and TokenHint display strings. Category,
 * Property and RefreshSummary raise change notices for Summary, a localized line that counts the
 * selected values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace LorleVan.Shared.Windows
{
    public sealed class ValueSplitDimensionRow : INotifyPropertyChanged
    {
        private string _category;
        private string _property;
        private int _position;

        public int Position
        {
            get
            {
                return _position;
            }
            set
            {
                // Returning early on an unchanged value avoids raising redundant notifications.
                if (_position == value)
                {
                    return;
                }

                _position = value;
                // Only the derived strings are announced; no notice names Position itself.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ordinal)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TokenHint)));
            }
        }

        public string Ordinal
        {
            get
            {
                return Position + ".";
            }
        }

        public string TokenHint
        {
            get
            {
                // For example, a Position of 2 gives "{label2}  {value2}".
                return "{label" + Position + "}  {value" + Position + "}";
            }
        }

        public string Category
        {
            get
            {
                return _category;
            }
            set
            {
                // There is no equality check here, so every assignment raises a Summary notice.
                _category = value;
                RefreshSummary();
            }
        }

        public string Property
        {
            get
            {
                return _property;
            }
            set
            {
                _property = value;
                RefreshSummary();
            }
        }

        /// <summary>
        /// These four auto-properties raise no change notifications.
        /// </summary>
        public int OperatorIndex { get; set; }

        public bool Truncated { get; set; }

        public string LoadedCategory { get; set; }

        public string LoadedProperty { get; set; }

        /// <summary>
        /// This class does not subscribe to changes in Values, so the selected count in Summary
        /// stays stale until RefreshSummary is called.
        /// </summary>
        public ObservableCollection<ValueCheckItem> Values { get; } = new ObservableCollection<ValueCheckItem>();

        public string Summary
        {
            get
            {
                // A null or whitespace Category shows the prompt text instead, and a null Property
                // is formatted as empty.
                if (!string.IsNullOrWhiteSpace(Category))
                {
                    return Localization.LocalizationHelper.GetFormattedString(
                        "ValueSplit_SelectedSummary",
                        Category,
                        Property ?? string.Empty,
                        System.Linq.Enumerable.Count(Values, v => v.IsSelected));
                }

                return Localization.LocalizationHelper.GetString("ValueSplit_ChooseProperty");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RefreshSummary()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Summary)));
        }
    }
}
