/*
 * Backs a clash-test picker by wrapping each TestData in a ClashTestSelectionRow and keeping both
 * the full row list and a filtered visible list, with counts and summaries exposed for binding
 * through INotifyPropertyChanged. A user change to a row's IsSelected calls back into the
 * presenter. Bulk operations set rows silently and then raise the selection properties once.
 * Changing the search text, comparison or threshold rebuilds the visible list and deselects rows
 * that became hidden. Range toggling works from a remembered anchor guid, which is looked up among
 * the visible rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services;

/// <summary>
/// Immutable pair of a test count and its summed result count; IsEmpty looks only at the test
/// count.
/// </summary>
public sealed class ClashTestSelectionSummary
{
    public ClashTestSelectionSummary(int testCount, long resultCount)
    {
        TestCount = testCount;
        ResultCount = resultCount;
    }

    public int TestCount { get; }
    public long ResultCount { get; }
    public bool IsEmpty => TestCount == 0;
}

/// <summary>
/// The row's own flag is the source of truth, and every SetSelected call copies it into
/// Test.IsSelected.
/// </summary>
public sealed class ClashTestSelectionRow : INotifyPropertyChanged
{
    private readonly Action _selectionChanged;
    private bool _isSelected;

    internal ClashTestSelectionRow(
        TestData test,
        bool isSelected,
        Action selectionChanged)
    {
        Test = test ?? throw new ArgumentNullException(nameof(test));
        _selectionChanged = selectionChanged;
        // Initial state is applied without calling the presenter back, so building rows in
        // SetTests raises no presenter events per row.
        SetSelected(isSelected, notifyPresenter: false);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public TestData Test { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetSelected(value, notifyPresenter: true);
    }

    public string TestName => Test.TestName;
    public DateTime LastRun => Test.LastRun;
    public int NumOfClashes => Test.NumOfClashes;
    public int NumOfGroups => Test.NumOfGroups;
    public string TestType => Test.TestType;
    public string Guid => Test.Guid;
    public string Information => Test.Information;

    internal bool SetSelected(bool value, bool notifyPresenter)
    {
        // When the value is unchanged it still writes Test.IsSelected, re-syncing the model if it
        // was altered elsewhere, but it raises nothing and returns false.
        if (_isSelected == value)
        {
            Test.IsSelected = value;
            return false;
        }

        _isSelected = value;
        Test.IsSelected = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));

        if (notifyPresenter)
        {
            _selectionChanged?.Invoke();
        }

        // Returns true only on an actual change. Bulk callers OR these results to decide whether
        // to raise the selection state once at the end.
        return true;
    }
}

/// <summary>
/// Selection state for a clash-test picker.  It owns the complete set, filtered
/// projection, anchor, and count calculations.
/// </summary>
public sealed class ClashTestSelectionPresenter : INotifyPropertyChanged
{
    private string _searchText;
    private string _selectionAnchorGuid;

    /// <summary>
    /// _visibleRows is rebuilt from _allRows by ApplyFilter, so it keeps the same order and holds
    /// the same row instances.
    /// </summary>
    private IReadOnlyList<ClashTestSelectionRow> _allRows =
        Array.Empty<ClashTestSelectionRow>();
    private IReadOnlyList<ClashTestSelectionRow> _visibleRows =
        Array.Empty<ClashTestSelectionRow>();

    private ClashResultCountComparison _resultComparison =
        ClashResultCountComparison.AtLeast;
    private int _resultThreshold = 1;

    public ClashTestSelectionPresenter()
    {
    }

    public ClashTestSelectionPresenter(
        IEnumerable<TestData> tests,
        bool initiallySelectAll = false)
    {
        SetTests(tests, initiallySelectAll);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public IReadOnlyList<ClashTestSelectionRow> AllRows => _allRows;
    public IReadOnlyList<ClashTestSelectionRow> VisibleRows => _visibleRows;
    /// <summary>
    /// Rebuilt as a new list on every read, in the order of the full row list.
    /// </summary>
    public IReadOnlyList<TestData> SelectedTests => _allRows
        .Where(row => row.IsSelected)
        .Select(row => row.Test)
        .ToList();

    public string SelectionAnchorGuid => _selectionAnchorGuid;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (string.Equals(_searchText, value, StringComparison.Ordinal))
            {
                return;
            }

            _searchText = value;
            Raise(nameof(SearchText));
            ApplyFilter();
        }
    }

    public ClashResultCountComparison ResultComparison
    {
        get => _resultComparison;
        set
        {
            if (_resultComparison == value)
            {
                return;
            }

            _resultComparison = value;
            Raise(nameof(ResultComparison));
            // IsResultThresholdEnabled derives from the comparison, so it is raised alongside it.
            Raise(nameof(IsResultThresholdEnabled));
            ApplyFilter();
        }
    }

    public int ResultThreshold
    {
        get => _resultThreshold;
        set
        {
            // Negative values clamp to 0. If 0 is already stored, setting -5 then raises nothing
            // and does not refilter.
            var normalized = Math.Max(
                0,
                value);
            if (_resultThreshold == normalized)
            {
                return;
            }

            _resultThreshold = normalized;
            Raise(nameof(ResultThreshold));
            ApplyFilter();
        }
    }

    public bool IsResultThresholdEnabled =>
        ResultComparison != ClashResultCountComparison.Any;

    public int TotalTestCount => _allRows.Count;
    public long TotalResultCount => SumResults(_allRows);

    public int VisibleTestCount => _visibleRows.Count;
    public long VisibleResultCount => SumResults(_visibleRows);

    public int SelectedTestCount => _allRows.Count(row => row.IsSelected);
    public long SelectedResultCount =>
        SumResults(_allRows.Where(row => row.IsSelected));

    public ClashTestSelectionSummary VisibleSummary =>
        new(VisibleTestCount, VisibleResultCount);
    public ClashTestSelectionSummary SelectedSummary =>
        new(SelectedTestCount, SelectedResultCount);

    public bool HasTests => _allRows.Count > 0;
    /// <summary>
    /// True only when tests exist but the filter hides all of them, which lets EmptyState tell no
    /// tests apart from no matches.
    /// </summary>
    public bool HasNoFilterMatches => HasTests && _visibleRows.Count == 0;
    public bool CanConfirm => SelectedTestCount > 0;
    /// <summary>
    /// False for an empty visible list, so a select-all control reads as unchecked when nothing is
    /// shown.
    /// </summary>
    public bool AreAllVisibleSelected =>
        _visibleRows.Count > 0 && _visibleRows.All(row => row.IsSelected);

    public ClashTestSelectionEmptyState EmptyState
    {
        get
        {
            if (!HasTests)
            {
                return ClashTestSelectionEmptyState.NoTests;
            }

            return HasNoFilterMatches
                ? ClashTestSelectionEmptyState.NoFilterMatches
                : ClashTestSelectionEmptyState.None;
        }
    }

    public void SetTests(
        IEnumerable<TestData> tests,
        bool initiallySelectAll = false)
    {
        // The old anchor guid may not exist among the new rows, so it is cleared.
        _selectionAnchorGuid = null;
        // Null tests are skipped, and every row shares this presenter's SelectionChanged callback.
        _allRows = (tests ?? Enumerable.Empty<TestData>())
            .Where(test => test != null)
            .Select(test => new ClashTestSelectionRow(
                test,
                initiallySelectAll,
                SelectionChanged))
            .ToList();

        Raise(nameof(AllRows));
        // Totals are raised first. ApplyFilter then deselects any hidden rows, which matters when
        // initiallySelectAll is true, before the selection state for the new rows is raised.
        RaiseTotalState();
        ApplyFilter();
        RaiseSelectionState();
    }

    public void RememberSelectionAnchor(ClashTestSelectionRow row)
    {
        // Only a visible row can become the anchor; otherwise the previous anchor stays.
        if (row != null && _visibleRows.Contains(row))
        {
            _selectionAnchorGuid = row.Guid;
        }
    }

    /// <summary>
    /// The new state is the inverse of the target's current state. It is applied to the target
    /// alone, or with extendFromAnchor to every visible row between the anchor and the target
    /// inclusive.
    /// </summary>
    public bool ToggleVisibleRow(ClashTestSelectionRow target, bool extendFromAnchor)
    {
        // The target is located by guid among the visible rows, so a null, hidden or guid-less
        // target returns false without changing anything.
        var targetIndex = IndexOfVisible(target?.Guid);
        if (targetIndex < 0)
        {
            return false;
        }

        var shouldSelect = !target.IsSelected;
        var anchorIndex = extendFromAnchor
            ? IndexOfVisible(_selectionAnchorGuid)
            : -1;
        var changed = false;

        // With no usable anchor (not extending, or the anchor is unset or hidden), only the target
        // is toggled and it becomes the new anchor. A range toggle leaves the anchor where it was.
        if (anchorIndex < 0)
        {
            changed = target.SetSelected(shouldSelect, notifyPresenter: false);
            _selectionAnchorGuid = target.Guid;
        }
        else
        {
            // Example: anchor at visible index 5 and an unselected target at 2 gives start 2 and
            // end 5, so rows 2 through 5 all become selected, including any already selected.
            var start = Math.Min(anchorIndex, targetIndex);
            var end = Math.Max(anchorIndex, targetIndex);
            for (var i = start; i <= end; i++)
            {
                changed |= _visibleRows[i].SetSelected(
                    shouldSelect,
                    notifyPresenter: false);
            }
        }

        // Rows were set silently, so the selection properties are raised here once, and only when
        // something changed.
        if (changed)
        {
            RaiseSelectionState();
        }

        return changed;
    }

    /// <summary>
    /// Touches only visible rows, so passing false clears those while leaving any selected hidden
    /// row as it is.
    /// </summary>
    public void SelectAllVisible(bool selected = true)
    {
        var changed = false;
        foreach (var row in _visibleRows)
        {
            changed |= row.SetSelected(selected, notifyPresenter: false);
        }

        if (changed)
        {
            RaiseSelectionState();
        }
    }

    /// <summary>
    /// Unlike SelectAllVisible(false), this clears every row, hidden ones included.
    /// </summary>
    public void DeselectAll()
    {
        var changed = false;
        foreach (var row in _allRows)
        {
            changed |= row.SetSelected(false, notifyPresenter: false);
        }

        if (changed)
        {
            RaiseSelectionState();
        }
    }

    private void ApplyFilter()
    {
        var criteria = new ClashTestFilterCriteria
        {
            SearchText = SearchText,
            ResultComparison = ResultComparison,
            ResultThreshold = ResultThreshold
        };

        var visible = _allRows
            .Where(row => criteria.Matches(row.Test))
            .ToList();
        // ClashTestSelectionRow does not override equality, so the set matches rows by reference.
        var visibleSet = new HashSet<ClashTestSelectionRow>(visible);

        // Tests hidden by the filter are deselected so the selection never
        // includes tests the user cannot see.
        var selectionChanged = false;
        foreach (var row in _allRows)
        {
            if (!visibleSet.Contains(row) && row.IsSelected)
            {
                selectionChanged |= row.SetSelected(false, notifyPresenter: false);
            }
        }

        _visibleRows = visible;
        Raise(nameof(VisibleRows));
        RaiseVisibleState();

        if (selectionChanged)
        {
            RaiseSelectionState();
        }
        else
        {
            // The full selection was unchanged, but the selectable subset changed.
            Raise(nameof(AreAllVisibleSelected));
        }
    }

    private void SelectionChanged()
    {
        RaiseSelectionState();
    }

    private void RaiseTotalState()
    {
        Raise(nameof(TotalTestCount));
        Raise(nameof(TotalResultCount));
        Raise(nameof(HasTests));
    }

    private void RaiseVisibleState()
    {
        Raise(nameof(VisibleTestCount));
        Raise(nameof(VisibleResultCount));
        Raise(nameof(VisibleSummary));
        Raise(nameof(HasNoFilterMatches));
        Raise(nameof(EmptyState));
    }

    private void RaiseSelectionState()
    {
        Raise(nameof(SelectedTests));
        Raise(nameof(SelectedTestCount));
        Raise(nameof(SelectedResultCount));
        Raise(nameof(SelectedSummary));
        Raise(nameof(CanConfirm));
        Raise(nameof(AreAllVisibleSelected));
    }

    private static long SumResults(IEnumerable<ClashTestSelectionRow> rows)
    {
        // Negative clash counts count as zero, and each value is widened to long before summing so
        // that large totals do not overflow int.
        return rows.Sum(row => (long)Math.Max(0, row.NumOfClashes));
    }

    private void Raise(string propertyName)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Linear ordinal search for the first visible row with this guid. A null or empty guid gives
    /// -1, so rows without a guid can be neither toggled nor used as an anchor.
    /// </summary>
    private int IndexOfVisible(string guid)
    {
        if (string.IsNullOrEmpty(guid))
        {
            return -1;
        }

        for (var i = 0; i < _visibleRows.Count; i++)
        {
            if (string.Equals(
                    _visibleRows[i].Guid,
                    guid,
                    StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
