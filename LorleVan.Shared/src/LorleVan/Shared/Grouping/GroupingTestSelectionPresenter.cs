/*
 * Backs a searchable multi-select list of clash tests. SetTests wraps each non-null option in a
 * GroupingTestChoice and reapplies the current search. ApplyFilter rebuilds the visible subset and
 * clears the selection of any row the search hides, and SetSelectedIds and SelectAllVisible only
 * select visible rows. Selected ids and totals are recomputed from all rows on each read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.Grouping
{
    public sealed class GroupingTestOption
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int ClashCount { get; set; }
    }

    public sealed class GroupingTestChoice : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Rejects a null option because Id, Name and ClashCount all read through it.
        /// </summary>
        internal GroupingTestChoice(GroupingTestOption option, bool selected)
        {
            Option = option ?? throw new ArgumentNullException(nameof(option));
            _isSelected = selected;
        }

        public GroupingTestOption Option { get; }
        public Guid Id => Option.Id;
        public string Name => Option.Name;
        public int ClashCount => Option.ClashCount;
        /// <summary>
        /// Classified from ClashCount on every read rather than stored.
        /// </summary>
        public ClashTestIssueVolume IssueVolume
            => ClashTestIssueVolumePolicy.Classify(ClashCount);

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only on a real change, so repeated sets of the same value
                // do not notify bound views.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class GroupingTestSelectionPresenter
    {
        private List<GroupingTestChoice> _allRows = new List<GroupingTestChoice>();

        public IReadOnlyList<GroupingTestChoice> VisibleRows { get; private set; }
            = Array.Empty<GroupingTestChoice>();

        public string SearchText { get; private set; } = string.Empty;
        public IReadOnlyList<GroupingTestChoice> AllRows => _allRows;

        public IReadOnlyList<Guid> SelectedIds
            => _allRows.Where(x => x.IsSelected).Select(x => x.Id).ToList();

        public int SelectedCount => _allRows.Count(x => x.IsSelected);

        /// <summary>
        /// Negative counts are clamped to zero so they cannot lower the total; selected counts 3,
        /// -1 and 5 give 8.
        /// </summary>
        public int SelectedClashCount
            => _allRows.Where(x => x.IsSelected).Sum(x => Math.Max(0, x.ClashCount));

        public bool HasTests => _allRows.Count > 0;
        /// <summary>
        /// Separates "the search hides every test" from "no tests are loaded".
        /// </summary>
        public bool HasNoFilterMatches => HasTests && VisibleRows.Count == 0;

        public void SetTests(IEnumerable<GroupingTestOption> tests, IEnumerable<Guid> selectedIds = null)
        {
            var selected = new HashSet<Guid>(selectedIds ?? Enumerable.Empty<Guid>());
            _allRows = (tests ?? Enumerable.Empty<GroupingTestOption>())
                .Where(x => x != null)
                .Select(x => new GroupingTestChoice(x, selected.Contains(x.Id)))
                .ToList();
            // Reapplies the existing search so a reload keeps the filter and clears the selection
            // of rows it hides.
            ApplyFilter(SearchText);
        }

        public void SetSelectedIds(IEnumerable<Guid> selectedIds)
        {
            var selected = new HashSet<Guid>(selectedIds ?? Enumerable.Empty<Guid>());
            // A requested id hidden by the search stays unselected, and every row not requested is
            // cleared.
            var visible = new HashSet<Guid>(VisibleRows.Select(x => x.Id));
            foreach (var row in _allRows)
                row.IsSelected = selected.Contains(row.Id) && visible.Contains(row.Id);
        }

        public void ApplyFilter(string text)
        {
            SearchText = text ?? string.Empty;
            // The trimmed text is matched case-insensitively as a substring. A blank search shows
            // every row, while rows without a name are hidden by any non-blank search.
            string needle = SearchText.Trim();

            VisibleRows = _allRows
                .Where(x => string.IsNullOrEmpty(needle)
                    || (!string.IsNullOrEmpty(x.Name)
                        && x.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            var visible = new HashSet<Guid>(VisibleRows.Select(x => x.Id));
            // Clearing hidden rows keeps SelectedIds and the counts in line with the rows the user
            // can see.
            foreach (var row in _allRows.Where(x => x.IsSelected && !visible.Contains(x.Id)))
                row.IsSelected = false;
        }

        public void SelectAllVisible(bool selected)
        {
            // Rows hidden by the search keep their current state.
            foreach (var row in VisibleRows)
                row.IsSelected = selected;
        }
    }
}
