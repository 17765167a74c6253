/*
 * Hosts the WPF workspace where the analyzed clash results of one clash set are reviewed and then
 * written into the active Navisworks document. On load it restores saved sync preferences and
 * fetches the analyzed clashes. It then builds the priority and status option lists with their
 * mapping combo boxes, and finally loads the tag library and the pending web clash groups. Each
 * async step rechecks the active flag, so a deactivated view stops. Ticking tags repaints the
 * summary charts from the cached response without another server call, and the same tag filter
 * narrows which clashes the sync writes. Syncing maps cloud priority, status and contact values
 * through the combo-box selections, applies ticked groups first, wraps the edits in one undo
 * transaction and confirms to the server only after an uncancelled run; a print command snapshots
 * the summary into a paginated fixed document.
 */
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using IxlaZo.Shared;
using IxlaZo.Shared.Assistant;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Color = System.Windows.Media.Color;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;
using ClashPriority = LorleVan.Shared.Models.ClashPriority;
using ContactRecord = LorleVan.Shared.Models.Contact;
using Document = Autodesk.Navisworks.Api.Document;

namespace LorleVan.Shared.Windows
{
    public partial class ClashSyncWorkspaceView : UserControl
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Identifies the clash set for every server call, for the browser link and for log lines.
        /// It is set once in the constructor and never changes afterwards.
        /// </summary>
        private readonly string _clashSetId;
        /// <summary>
        /// The unfiltered server response from the last successful load. Tag filtering projects
        /// copies from it and never replaces it, so clearing the filter can repaint the full set at
        /// once; the sync also reads from it. Null until the first successful load.
        /// </summary>
        private AnalyzedClashesResponse _response;
        /// <summary>
        /// Priority options ordered by DisplayOrder. Each entry becomes one labelled mapping row,
        /// and its Name is the key both for finding that row again and for the saved mapping
        /// string.
        /// </summary>
        private List<ClashPriorityOption> _priorityOptions;
        /// <summary>
        /// Status options with retired entries already removed. When the list is null or empty, the
        /// status panel is not rebuilt and GetStatusMapping falls back to its built-in table.
        /// </summary>
        private List<ClashStatusOption> _statusOptions;

        // Hex lookup keyed by option Name so the color breakdown can paint
        // bars the same shade the canvas uses for each recommendation. Built
        // once per loaded response from the union of priorities/statuses
        // across all clashes.
        private Dictionary<string, string> _priorityColorByName;
        /// <summary>
        /// Same lookup for statuses. BuildColorLookups replaces both dictionaries on every
        /// PopulateUI call, so they always reflect the response last painted, which may be a
        /// tag-filtered subset.
        /// </summary>
        private Dictionary<string, string> _statusColorByName;

        /// <summary>
        /// Raised when the host should close the view: from the close button and from a failed
        /// initial load.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Raised only after the clashes were written without cancellation and the server
        /// confirmation call returned.
        /// </summary>
        public event EventHandler SyncCompleted;
        /// <summary>
        /// Cleared by Deactivate. Every async loader checks it again after each await, so work that
        /// resumes after the view was dismissed returns without touching the UI.
        /// </summary>
        private bool _isActive = true;

        /// <summary>
        /// Row model for one tag checkbox. Its PropertyChanged for IsSelected is what triggers a
        /// chart repaint, through the TagEntry_PropertyChanged handler that LoadTagLibraryAsync
        /// attaches.
        /// </summary>
        public sealed class TagFilterEntry : INotifyPropertyChanged
        {
            private bool _isSelected;

            public string Name { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Shows the count only when it is positive. For example, Name "Ducts" with Count 12
            /// gives "Ducts (12)", while Count 0 gives just "Ducts".
            /// </summary>
            public string Label { get { return Count > 0 ? string.Format("{0} ({1})", Name, Count) : Name; } }

            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    // Equal values return early, so writing a row's current state again never
                    // raises a notification and never triggers a repaint.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Bound as ItemsSource of the tag list in the constructor. Rows are thrown away and
        /// rebuilt on each tag-library load rather than updated in place.
        /// </summary>
        private readonly ObservableCollection<TagFilterEntry> _tagEntries =
            new ObservableCollection<TagFilterEntry>();

        /// <summary>
        /// One pending web clash group offered for the model sync. Only IsSelected changes after
        /// creation, and the ids of the ticked rows are read once, when the sync starts.
        /// </summary>
        public sealed class GroupSyncChoice : INotifyPropertyChanged
        {
            private bool _isSelected;

            /// <summary>The web clash-group id — the unique handle each choice carries.</summary>
            public string WebGroupId { get; set; }

            /// <summary>Display text; carries the clash count (or the delete direction).</summary>
            public string Label { get; set; }

            /// <summary>
            /// Changes notify only the checkbox binding. Nothing in this view listens to them,
            /// because group choices take effect only when SyncClashesToNavisworks reads them.
            /// </summary>
            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Row model shared by the legend lists and the stacked bars. Value is the raw count,
        /// Percentage its share of the bar total, and AdjustedCount how many of those rows had the
        /// field overridden.
        /// </summary>
        public class StatisticItem
        {
            public string Key { get; set; }
            public int Value { get; set; }
            public double Percentage { get; set; }
            public int AdjustedCount { get; set; }
            public string Hex { get; set; }

            public string AdjustedText
            {
                get
                {
                    // Empty when nothing was overridden, so the legend shows no suffix for that
                    // bucket.
                    if (AdjustedCount <= 0) return string.Empty;
                    return string.Format(CultureInfo.CurrentCulture, LocalizationHelper.GetString("AnalyzedClashSummary_AdjustedCount"), AdjustedCount);
                }
            }

            public string LegendText
            {
                // Example: Value 3 out of a bar total of 12 gives Percentage 25 and the text "3
                // (25.0%)". With AdjustedCount 2, the localized adjusted text is appended after a
                // middle dot.
                get { return string.Format("{0} ({1:F1}%)", Value, Percentage) + (AdjustedCount > 0 ? " · " + AdjustedText : string.Empty); }
            }

            /// <summary>
            /// Default brush for items built without a resolved colour, such as the contact and
            /// rule lists. RenderStackedBar replaces it with the bucket's own hex.
            /// </summary>
            public Brush BarBrush { get; set; } = new SolidColorBrush(Color.FromRgb(52, 152, 219));
        }

        /// <summary>
        /// Bound to the group checklist in the constructor. It is cleared and refilled on every
        /// group-list load.
        /// </summary>
        private readonly ObservableCollection<GroupSyncChoice> _groupSyncEntries =
            new ObservableCollection<GroupSyncChoice>();

        /// <summary>
        /// Only wires state here. All server work waits for Loaded, so the named XAML elements
        /// exist and the view is in the tree before any request starts.
        /// </summary>
        public ClashSyncWorkspaceView(string clashSetId)
        {
            InitializeComponent();
            _clashSetId = clashSetId;
            // The null checks let construction continue when a named list is absent from the XAML.
            // Otherwise the ObservableCollections feed the lists directly.
            if (TagFilterList != null) TagFilterList.ItemsSource = _tagEntries;
            if (GroupSyncList != null) GroupSyncList.ItemsSource = _groupSyncEntries;
            Logger.Debug("ClashSyncWorkspaceView initialized for ClashSetId: " + clashSetId);

            Loaded += ClashSyncWorkspaceView_Loaded;
        }

        /// <summary>
        /// Only flips the flag. Requests already in flight still complete, but their continuations
        /// return at the next _isActive check instead of updating this view.
        /// </summary>
        public void Deactivate()
        {
            _isActive = false;
        }

        /// <summary>
        /// Runs the initial load in a fixed order: settings first so the checkboxes are ready, then
        /// clashes and options, then tags, then groups. Each step is awaited and the active flag is
        /// rechecked between steps. WPF can raise Loaded again when the control is re-added to the
        /// tree, which repeats this whole sequence.
        /// </summary>
        private async void ClashSyncWorkspaceView_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSyncSettings();
            // Uses the default closeOnFailure, so a failed first load asks the host to close the
            // view.
            await LoadAnalyzedClashDataAsync();
            if (!_isActive) return;
            // Tags load after the clashes so that, when a tag selection survives,
            // RebuildUiFromTagFilter has a response to filter.
            await LoadTagLibraryAsync();
            if (!_isActive) return;
            await LoadGroupSyncListAsync();
        }

        /// <summary>
        /// Always fetches the tag library from the server so the panel lists
        /// every tag that exists on this clash set, not just tags the
        /// currently loaded clashes happen to carry. Matching is
        /// case-insensitive.
        ///
        /// Keeps any previously-selected names selected across a refresh so
        /// the user doesn't lose their tag selection on the refresh button.
        /// </summary>
        private async Task LoadTagLibraryAsync()
        {
            // A dismissed view makes no request at all.
            if (!_isActive) return;

            try
            {
                // Preserve any selection that survives the reload.
                var previouslySelected = new HashSet<string>(
                    _tagEntries.Where(t => t.IsSelected).Select(t => t.Name),
                    StringComparer.OrdinalIgnoreCase);

                // The continuation resumes on the dispatcher context captured by the await, which
                // the collection and visibility updates below rely on. The view is checked again
                // right after, so a dismissed view keeps its old rows untouched.
                var (response, isSuccess) = await Global.ApiClient.GetClashSetTagsAsync(_clashSetId);
                if (!_isActive) return;

                // Detach handlers before clearing so a Clear() doesn't fire
                // PropertyChanged on the rows we're about to throw away.
                foreach (var existing in _tagEntries)
                {
                    existing.PropertyChanged -= TagEntry_PropertyChanged;
                }
                _tagEntries.Clear();

                // An unsuccessful call, a null payload and an empty list all end in the same
                // state: no rows and a collapsed panel. Any earlier selection is lost in these
                // cases because the rows were already cleared above.
                if (!isSuccess || response?.Tags == null || response.Tags.Count == 0)
                {
                    SetTagFilterVisibility(false);
                    return;
                }

                foreach (var item in response.Tags)
                {
                    // Null entries and blank names are dropped. A blank name could never be
                    // matched by the filter anyway.
                    if (string.IsNullOrWhiteSpace(item?.Name)) continue;
                    // IsSelected is set in the initializer before the handler is attached, so
                    // restoring a selection raises no repaint per row. At most one rebuild happens
                    // after the loop instead.
                    var entry = new TagFilterEntry
                    {
                        Name = item.Name,
                        Count = item.Count,
                        IsSelected = previouslySelected.Contains(item.Name)
                    };
                    entry.PropertyChanged += TagEntry_PropertyChanged;
                    _tagEntries.Add(entry);
                }

                SetTagFilterVisibility(true);

                // If the user had a filter going into a refresh, re-render so
                // the contact / rule breakdowns reflect the same filtered
                // subset rather than the full set.
                if (previouslySelected.Count > 0)
                {
                    RebuildUiFromTagFilter();
                }
            }
            catch (Exception ex)
            {
                // Tag filter is a convenience, not a precondition. Log and
                // hide the panel rather than blocking the sync workflow.
                Logger.Warn(ex, "Failed to load tag library for {ClashSetId}; tag filter hidden", _clashSetId);
                SetTagFilterVisibility(false);
            }
        }

        /// <summary>
        /// Toggles both the tag-filter section and its column so that when
        /// there are no tags, the neighbouring content reclaims the full width.
        /// </summary>
        private void SetTagFilterVisibility(bool isVisible)
        {
            if (TagFilterSection != null) TagFilterSection.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            if (TagFilterColumn != null)
            {
                TagFilterColumn.Width = isVisible
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(0);
            }
        }

        private void TagSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // The suppression scope turns N PropertyChanged notifications into a single rebuild
            // after the using block ends. Without it, ticking every row would repaint all charts
            // once per row.
            using (SuppressTagRepaints())
            {
                foreach (var entry in _tagEntries) entry.IsSelected = true;
            }
            RebuildUiFromTagFilter();
        }

        private void TagClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            using (SuppressTagRepaints())
            {
                foreach (var entry in _tagEntries) entry.IsSelected = false;
            }
            // Clearing every row makes GetSelectedTagFilter return null, so this repaint shows the
            // unfiltered cached response.
            RebuildUiFromTagFilter();
        }

        /// <summary>
        /// Depth of the active suppression scopes. While it is above zero, tag checkbox changes do
        /// not repaint.
        /// </summary>
        private int _suppressTagRepaints;
        /// <summary>
        /// Disposable handed out by SuppressTagRepaints. Disposing it decrements the depth, floored
        /// at zero, so an extra Dispose cannot drive the counter negative.
        /// </summary>
        private sealed class TagRepaintScope : IDisposable
        {
            private readonly ClashSyncWorkspaceView _owner;
            public TagRepaintScope(ClashSyncWorkspaceView owner) { _owner = owner; }
            public void Dispose() { _owner._suppressTagRepaints = Math.Max(0, _owner._suppressTagRepaints - 1); }
        }
        /// <summary>
        /// Meant for a using block: the increment happens here and the matching decrement in
        /// Dispose, so repaints resume even if the loop inside the block throws.
        /// </summary>
        private IDisposable SuppressTagRepaints()
        {
            _suppressTagRepaints++;
            return new TagRepaintScope(this);
        }

        private void TagEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes matter; any other property name is ignored.
            if (e.PropertyName != "IsSelected") return;
            if (_suppressTagRepaints > 0) return;
            RebuildUiFromTagFilter();
        }

        /// <summary>
        /// Returns the set of selected tag names, or null if none are selected
        /// (which downstream callers interpret as "no filter").
        /// </summary>
        private HashSet<string> GetSelectedTagFilter()
        {
            var selected = _tagEntries.Where(t => t.IsSelected).Select(t => t.Name).ToList();
            // Returns null rather than an empty set to mean "no filter". An empty set would match
            // no clash and would hide everything in both the charts and the sync.
            if (selected.Count == 0) return null;
            // The case-insensitive set makes a panel tag "Ducts" match "ducts" on a clash, both in
            // BuildFilteredResponse and in the sync.
            return new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
        }

        // -- Group sync choice (web → model) ---------------------------------

        /// <summary>
        /// Populates the “also sync these clash groups” checklist with the cloud
        /// clash groups pending for the model. The sync always writes clashes;
        /// this is the optional extra that carries grouping/deletion across.
        /// </summary>
        private async Task LoadGroupSyncListAsync()
        {
            if (!_isActive) return;

            try
            {
                // Cleared before the request, so a failure or an empty result leaves no stale
                // choices. Selection is not carried over, so every reload ticks all groups again.
                _groupSyncEntries.Clear();

                // No cancellation token is passed. The _isActive check after the await is the only
                // way a dismissed view stops here.
                var pending = await Global.ApiClient.GetPendingGroupSyncAsync(_clashSetId, System.Threading.CancellationToken.None);
                if (!_isActive) return;

                if (pending == null || pending.Count == 0)
                {
                    if (GroupSyncSection != null) GroupSyncSection.Visibility = Visibility.Collapsed;
                    return;
                }

                foreach (var group in pending)
                {
                    // Null entries and groups without a web id are skipped, because the sync
                    // applies groups by id.
                    if (group == null || string.IsNullOrEmpty(group.WebGroupId)) continue;

                    // DesiredOp is compared case-insensitively. Any value other than Delete gets a
                    // label with its member count.
                    bool isDelete = string.Equals(group.DesiredOp, "Delete", StringComparison.OrdinalIgnoreCase);
                    // A null member list counts as zero, so such a group is labelled with "(0)".
                    int count = group.MemberClashGuids?.Count ?? 0;
                    string label = isDelete
                        ? group.Name + " — remove from model"
                        : string.Format("{0} ({1})", group.Name, count);

                    // Every group starts ticked, so syncing without touching the list applies all
                    // pending groups.
                    _groupSyncEntries.Add(new GroupSyncChoice
                    {
                        WebGroupId = group.WebGroupId,
                        Label = label,
                        IsSelected = true
                    });
                }

                // Shown only if at least one entry survived the skipping above. A server list made
                // only of unusable entries still collapses the section.
                if (GroupSyncSection != null)
                    GroupSyncSection.Visibility = _groupSyncEntries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // A failure here only hides the section. The clash sync itself does not depend on
                // this list.
                Logger.Warn(ex, "Failed to load pending clash groups for {ClashSetId}; group-sync selection hidden", _clashSetId);
                if (GroupSyncSection != null) GroupSyncSection.Visibility = Visibility.Collapsed;
            }
        }

        private void GroupSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // No repaint is needed, because group choices affect nothing until the sync reads
            // them.
            foreach (var entry in _groupSyncEntries) entry.IsSelected = true;
        }

        private void GroupClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _groupSyncEntries) entry.IsSelected = false;
        }

        /// <summary>The web clash-group ids the user ticked for the model sync.</summary>
        private List<string> GetSelectedGroupIds()
        {
            // Returns an empty list when nothing is ticked. That empty list is still passed to the
            // group coordinator.
            return _groupSyncEntries.Where(g => g.IsSelected).Select(g => g.WebGroupId).ToList();
        }

        /// <summary>
        /// Redraws the contact-breakdown / status / priority / rule UI from
        /// the currently-loaded clashes with the current tag filter applied,
        /// without re-hitting the server. Side-effect free with respect to
        /// _response so the filter can flip back to "all" instantly.
        /// </summary>
        private void RebuildUiFromTagFilter()
        {
            // There is nothing to filter before the first successful load, so a tag change at that
            // point is ignored.
            if (_response == null) return;

            var tagFilter = GetSelectedTagFilter();
            // With no filter, the cached response itself is painted. Otherwise a projected copy is
            // painted and _response stays unchanged.
            var filteredResponse = tagFilter == null
                ? _response
                : BuildFilteredResponse(_response, tagFilter);

            try
            {
                PopulateUI(filteredResponse);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to repaint UI for tag filter");
            }
        }

        /// <summary>
        /// Returns a shallow projection of <paramref name="source"/> whose
        /// AnalyzedClashes list contains only the rows that carry at least
        /// one of the selected tag names. Recomputes <see cref="AnalysisStatistics"/>
        /// from that subset so every applicable UI renderer can reuse its
        /// existing code path against the filtered data.
        ///
        /// Aggregates that can't be recomputed from row data alone
        /// (matrix IDs, analysis timestamps) are passed through untouched.
        /// </summary>
        private static AnalyzedClashesResponse BuildFilteredResponse(
            AnalyzedClashesResponse source,
            HashSet<string> tagFilter)
        {
            // A clash is kept when any of its non-blank tags is in the selected set, so selecting
            // two tags shows the union of their clashes. Clashes with a null tag list never pass a
            // filter.
            var filteredClashes = source.AnalyzedClashes
                .Where(c => c.Tags != null && c.Tags.Any(t => !string.IsNullOrWhiteSpace(t) && tagFilter.Contains(t)))
                .ToList();

            // A clash counts as matched when either the rule id or the rule name is non-blank, so
            // a row with only a rule name still counts. The rest are unmatched, so the two counts
            // always add up to the filtered total.
            int matchedCount = filteredClashes.Count(c => !string.IsNullOrWhiteSpace(c.MatchedClashRuleId) || !string.IsNullOrWhiteSpace(c.MatchedClashRule));
            int unmatchedCount = filteredClashes.Count - matchedCount;

            // Every figure is recounted from the kept rows. Example: 5 kept clashes with
            // priorities High, high, Low and two blanks give PriorityDistribution High:2, Low:1.
            // Blank names are left out of every distribution but still count toward TotalAnalyzed.
            // Companies and rules are ranked by count and cut to ten entries; PopulateUI sorts
            // them again, so the dictionary order does not matter.
            var filteredStats = new AnalysisStatistics
            {
                TotalAnalyzed = filteredClashes.Count,
                WithMatchedRules = matchedCount,
                WithoutMatchedRules = unmatchedCount,
                WithOverriddenRuleValues = filteredClashes.Count(c =>
                    c.MatchedRuleOverrideFields != null && c.MatchedRuleOverrideFields.Count > 0),
                WithStaleMatchedRules = filteredClashes.Count(c => c.MatchedRuleIsStale),
                PriorityDistribution = filteredClashes
                    .Where(c => !string.IsNullOrWhiteSpace(c.RecommendedPriority?.Name))
                    .GroupBy(c => c.RecommendedPriority.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase),
                StatusDistribution = filteredClashes
                    .Where(c => !string.IsNullOrWhiteSpace(c.RecommendedStatus?.Name))
                    .GroupBy(c => c.RecommendedStatus.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase),
                TopContactCompanies = filteredClashes
                    .Where(c => !string.IsNullOrWhiteSpace(c.RecommendedContact?.Company))
                    .GroupBy(c => c.RecommendedContact.Company, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Take(10)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase),
                TopMatchedRules = filteredClashes
                    .Where(c => !string.IsNullOrWhiteSpace(c.MatchedClashRule))
                    .GroupBy(c => c.MatchedClashRule, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Take(10)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase)
            };

            // Only these properties are carried over. TotalAnalyzedClashes becomes the filtered
            // count, so the header total and the ready-to-sync line show the size of the subset.
            return new AnalyzedClashesResponse
            {
                ClashSetId = source.ClashSetId,
                ClashSetName = source.ClashSetName,
                TotalAnalyzedClashes = filteredClashes.Count,
                AnalysisStatus = source.AnalysisStatus,
                AnalysisCompletionDate = source.AnalysisCompletionDate,
                MatrixAssignedDate = source.MatrixAssignedDate,
                ClashPriorityAssignmentMatrixId = source.ClashPriorityAssignmentMatrixId,
                AnalyzedClashes = filteredClashes,
                Statistics = filteredStats
            };
        }

        /// <summary>
        /// Restores checkbox, radio and comment state from user settings, then calls
        /// SyncSettingsChanged so that panel enabling and the sync button match the restored
        /// values. It runs before any server call, so no mapping rows exist yet; the saved mappings
        /// are restored later, when those rows are built.
        /// </summary>
        private void LoadSyncSettings()
        {
            try
            {
                SyncPriorityCheckBox.IsChecked = Properties.Settings.Default.SyncRecommendedPriority;
                SyncStatusCheckBox.IsChecked = Properties.Settings.Default.SyncRecommendedStatus;
                SyncContactCheckBox.IsChecked = Properties.Settings.Default.SyncRecommendedContact;
                AddCommentCheckBox.IsChecked = Properties.Settings.Default.AddSyncComment;

                // A missing setting falls back to Name, and any unrecognised stored value also
                // lands in the default branch.
                string contactType = Properties.Settings.Default.SyncContactType ?? "Name";
                switch (contactType)
                {
                    case "Email":
                        SyncContactEmailRadio.IsChecked = true;
                        break;
                    case "Company":
                        SyncContactCompanyRadio.IsChecked = true;
                        break;
                    default:
                        SyncContactNameRadio.IsChecked = true;
                        break;
                }

                string comment = Properties.Settings.Default.SyncCommentText;
                // An empty stored comment keeps whatever text the XAML set.
                if (!string.IsNullOrEmpty(comment))
                    CommentTextBox.Text = comment;

                SyncSettingsChanged(null, null);
                Logger.Debug($"Loaded sync settings - Priority: {SyncPriorityCheckBox.IsChecked}, Contact: {SyncContactCheckBox.IsChecked}, Type: {contactType}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error loading sync settings");
                // On failure, priority sync and contact sync by name become the defaults. Status
                // and comment stay as they were.
                SyncPriorityCheckBox.IsChecked = true;
                SyncContactCheckBox.IsChecked = true;
                SyncContactNameRadio.IsChecked = true;
                SyncSettingsChanged(null, null);
            }
        }

        /// <summary>
        /// Copies the current controls into user settings and persists them. It is called from the
        /// sync button before the no-clash check, so preferences are saved even when nothing gets
        /// synced. Failures are logged and never block the sync.
        /// </summary>
        private void SaveSyncSettings()
        {
            try
            {
                Properties.Settings.Default.SyncRecommendedPriority = SyncPriorityCheckBox.IsChecked ?? false;
                Properties.Settings.Default.SyncRecommendedStatus = SyncStatusCheckBox.IsChecked ?? false;
                Properties.Settings.Default.SyncRecommendedContact = SyncContactCheckBox.IsChecked ?? false;
                Properties.Settings.Default.SyncContactType = GetSelectedContactSyncType();
                Properties.Settings.Default.AddSyncComment = AddCommentCheckBox.IsChecked ?? false;
                Properties.Settings.Default.SyncCommentText = CommentTextBox.Text;

                // Manually save priority mappings since we're using a dynamic collection
                SavePriorityMappings();

                // Manually save status mappings
                SaveStatusMappings();

                // A single Save call persists every field, including the two mapping strings
                // assigned just above.
                Properties.Settings.Default.Save();
                Logger.Debug("Sync settings saved successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error saving sync settings");
            }
        }

        /// <summary>
        /// Save status mappings manually by extracting SelectedIndex from each dynamically created ComboBox
        /// </summary>
        private void SaveStatusMappings()
        {
            try
            {
                // Without options there are no rows, and the stored string is left as it was
                // rather than cleared.
                if (_statusOptions == null || !_statusOptions.Any())
                {
                    Logger.Debug("No status options to save");
                    return;
                }

                // Extract SelectedIndex from each status mapping ComboBox
                var mappingData = new Dictionary<string, int>();

                // Rows are looked up by label text equal to the option name. A row that cannot be
                // found adds nothing, so that name drops out of the stored string.
                foreach (var status in _statusOptions)
                {
                    // Comboboxes are INSIDE a Grid in the StackPanel (with statusName as TextBlock in Grid.Column 0)
                    var comboBox = FindComboBoxInPanel(StatusMappingPanel, status.Name);
                    if (comboBox != null)
                    {
                        // Stores the position in the fixed Navisworks list, not the enum itself:
                        // for statuses, index 0 is New and index 4 is Resolved.
                        mappingData[status.Name] = comboBox.SelectedIndex;
                    }
                }

                // Serialize to string (format: "Name1:Index1|Name2:Index2|...")
                var entries = mappingData.Select(kvp => $"{kvp.Key}:{kvp.Value}");
                // Example: rows Open set to New and Closed set to Resolved serialize to
                // "Open:0|Closed:4".
                string mappingString = string.Join("|", entries);

                // Only assigned here; SaveSyncSettings performs the Save.
                Properties.Settings.Default.StatusMappings = mappingString;
                Logger.Debug($"Saved {mappingData.Count} status mappings");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error saving status mappings");
            }
        }

        /// <summary>
        /// Load status mappings from settings and apply to dynamically created ComboBoxes
        /// </summary>
        private void LoadStatusMappings()
        {
            try
            {
                string mappingString = Properties.Settings.Default.StatusMappings;
                if (string.IsNullOrEmpty(mappingString))
                {
                    Logger.Debug("No saved status mappings found");
                    return; // No saved mappings, keep defaults
                }

                // Deserialize from string
                var mappingData = new Dictionary<string, int>();
                // Parsing reverses the save format. Pieces that do not split into exactly two
                // parts, or whose index is not an integer, are skipped, so one bad entry does not
                // discard the rest.
                var entries = mappingString.Split('|');
                foreach (var entry in entries)
                {
                    var parts = entry.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[1], out int index))
                    {
                        // If a name appears twice, the later entry overwrites the earlier one.
                        mappingData[parts[0]] = index;
                    }
                }

                if (!mappingData.Any())
                {
                    Logger.Debug("Empty status mappings deserialized");
                    return;
                }

                // Apply saved mappings to ComboBoxes
                foreach (var kvp in mappingData)
                {
                    // Comboboxes are INSIDE a Grid in the StackPanel (with statusName as TextBlock in Grid.Column 0)
                    var comboBox = FindComboBoxInPanel(StatusMappingPanel, kvp.Key);
                    // An index outside the current item list is ignored and the keyword default
                    // stays. Names with no matching row are ignored too, and they survive in
                    // settings only until the next save, which rebuilds the string from the
                    // current rows.
                    if (comboBox != null && kvp.Value >= 0 && kvp.Value < comboBox.Items.Count)
                    {
                        comboBox.SelectedIndex = kvp.Value;
                    }
                }

                Logger.Debug($"Loaded {mappingData.Count} status mappings");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error loading status mappings");
                // Ignore errors, keep defaults
            }
        }

        /// <summary>
        /// Save priority mappings manually by extracting SelectedIndex from each dynamically created ComboBox
        /// </summary>
        private void SavePriorityMappings()
        {
            try
            {
                if (_priorityOptions == null || !_priorityOptions.Any())
                {
                    Logger.Debug("No priority options to save");
                    return;
                }

                // Extract SelectedIndex from each priority mapping ComboBox
                var mappingData = new Dictionary<string, int>();

                foreach (var priority in _priorityOptions)
                {
                    // Comboboxes are INSIDE a Grid in the StackPanel (with priorityName as TextBlock in Grid.Column 0)
                    var comboBox = FindComboBoxInPanel(PriorityMappingPanel, priority.Name);
                    if (comboBox != null)
                    {
                        // Index 0 is High, 1 is Medium and 2 is Low. This matches the item order
                        // built in PopulatePriorityMappingComboBoxes and the switch in
                        // GetPriorityFromComboBoxIndex.
                        mappingData[priority.Name] = comboBox.SelectedIndex;
                    }
                }

                // Serialize to string (format: "Name1:Index1|Name2:Index2|...")
                var entries = mappingData.Select(kvp => $"{kvp.Key}:{kvp.Value}");
                string mappingString = string.Join("|", entries);

                Properties.Settings.Default.PriorityMappings = mappingString;
                Logger.Debug($"Saved {mappingData.Count} priority mappings");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error saving priority mappings");
                // Ignore errors, don't block sync operation
            }
        }

        /// <summary>
        /// Load priority mappings from settings and apply to dynamically created ComboBoxes
        /// </summary>
        private void LoadPriorityMappings()
        {
            try
            {
                // Called at the end of PopulatePriorityMappingComboBoxes, after the rows with
                // their keyword defaults exist, so saved choices override those defaults.
                string mappingString = Properties.Settings.Default.PriorityMappings;
                if (string.IsNullOrEmpty(mappingString))
                {
                    Logger.Debug("No saved priority mappings found");
                    return; // No saved mappings, keep defaults
                }

                // Deserialize from string
                var mappingData = new Dictionary<string, int>();
                var entries = mappingString.Split('|');
                foreach (var entry in entries)
                {
                    var parts = entry.Split(':');
                    // Same parsing as for the status mappings: "High:0|Moderate:1" restores High
                    // to index 0 and Moderate to index 1.
                    if (parts.Length == 2 && int.TryParse(parts[1], out int index))
                    {
                        mappingData[parts[0]] = index;
                    }
                }

                if (!mappingData.Any())
                {
                    Logger.Debug("Empty priority mappings deserialized");
                    return;
                }

                // Apply saved mappings to ComboBoxes
                foreach (var kvp in mappingData)
                {
                    // Comboboxes are INSIDE a Grid in the StackPanel (with priorityName as TextBlock in Grid.Column 0)
                    var comboBox = FindComboBoxInPanel(PriorityMappingPanel, kvp.Key);
                    // Bounds check against the three items, so a stored index of 5 is skipped and
                    // the default remains.
                    if (comboBox != null && kvp.Value >= 0 && kvp.Value < comboBox.Items.Count)
                    {
                        comboBox.SelectedIndex = kvp.Value;
                    }
                }

                Logger.Debug($"Loaded {mappingData.Count} priority mappings");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error loading priority mappings");
                // Ignore errors, keep defaults
            }
        }

        /// <summary>
        /// Fetches the clash set's analyzed clashes, stores them in _response, rebuilds the option
        /// lists and mapping rows, then paints the summary. closeOnFailure decides whether a failed
        /// or throwing call asks the host to close; only the initial load passes true. The busy
        /// indicator is hidden in finally on every path, including the early return when the view
        /// was deactivated mid-request.
        /// </summary>
        private async Task LoadAnalyzedClashDataAsync(bool closeOnFailure = true)
        {
            if (!_isActive) return;

            try
            {
                // Honor the scope selection: when the user picked
                // "All clashes" we ask the server to include unanalyzed rows.
                bool includeUnanalyzed = ScopeAllClashesRadio != null && ScopeAllClashesRadio.IsChecked == true;
                Logger.Info($"Loading clash data for ClashSetId: {_clashSetId} (closeOnFailure={closeOnFailure}, includeUnanalyzed={includeUnanalyzed})");

                BusyIndicator.Visibility = Visibility.Visible;

                var (response, isSuccess) = await Global.ApiClient.GetAnalyzedClashesForClashSetAsync(_clashSetId, includeUnanalyzed);
                if (!_isActive) return;

                // A failed call leaves _response, and the summary painted from any earlier load,
                // in place.
                if (!isSuccess || response == null)
                {
                    Logger.Warn("Failed to load analyzed clash data for ClashSetId: " + _clashSetId);
                    System.Windows.MessageBox.Show(LocalizationHelper.GetString("Error_FailedToLoadAnalyzedClashes"), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    if (closeOnFailure)
                        CloseRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Stored before the options are built and the summary painted, so later tag
                // repaints and the sync read this response.
                _response = response;
                Logger.Info($"Successfully loaded {response.TotalAnalyzedClashes} analyzed clashes");

                // Load priority and status options from the matrix
                await LoadMatrixOptionsAsync(response);

                // Populate UI
                PopulateUI(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception loading analyzed clash data for ClashSetId: " + _clashSetId);
                System.Windows.MessageBox.Show(LocalizationHelper.GetString("Error_UnexpectedError"), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                if (closeOnFailure)
                    CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                BusyIndicator.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reloads clashes, tags and groups in sequence while the button is disabled, so a second
        /// click cannot start an overlapping reload. The button is enabled again in finally, even
        /// if a step throws.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Refresh button clicked");
            if (RefreshButton != null) RefreshButton.IsEnabled = false;
            try
            {
                // Refresh must preserve a workspace that was useful before the
                // user clicked Refresh. Only the initial open is allowed to
                // close itself on failure.
                await LoadAnalyzedClashDataAsync(closeOnFailure: false);
                // The clash step above painted the unfiltered response. This tag reload then
                // reapplies any selection that survives, so the charts end up filtered again.
                await LoadTagLibraryAsync();
                await LoadGroupSyncListAsync();
            }
            finally
            {
                if (RefreshButton != null) RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Populate option pools used by UI mapping controls.
        /// Primary source: analyzed clash payload embedded option sets.
        /// Fallback source: matrix status/priority endpoints.
        /// </summary>
        private async Task LoadMatrixOptionsAsync(AnalyzedClashesResponse response)
        {
            try
            {
                // The null-conditional reads accept a null response, which then takes the endpoint
                // path with a null matrix id.
                var embeddedPriorities = response?.AvailablePriorities;
                var embeddedStatuses = response?.AvailableStatuses;

                bool hasEmbeddedPriorities = embeddedPriorities != null && embeddedPriorities.Count > 0;
                bool hasEmbeddedStatuses = embeddedStatuses != null && embeddedStatuses.Count > 0;

                // The embedded lists are used when either one has items. The other list then
                // becomes empty rather than being fetched from the endpoints.
                if (hasEmbeddedPriorities || hasEmbeddedStatuses)
                {
                    // Priorities are only ordered; statuses below are also filtered.
                    _priorityOptions = (embeddedPriorities ?? new List<Models.ClashPriorityOption>())
                        .OrderBy(p => p.DisplayOrder)
                        .ToList();

                    // Hide statuses the service retired, so picking one here
                    // can never disagree with the board.
                    _statusOptions = (embeddedStatuses ?? new List<Models.ClashStatusOption>())
                        .Where(s => s != null && !WorkflowStatusPolicy.IsRetired(s.Id, s.Name))
                        .OrderBy(s => s.DisplayOrder)
                        .ToList();

                    Logger.Info($"Using embedded option pools: {_priorityOptions.Count} priorities, {_statusOptions.Count} statuses");
                }
                else
                {
                    await LoadOptionsFromMatrixEndpointsAsync(response?.ClashPriorityAssignmentMatrixId);
                }

                // Populate mapping UI dynamically based on loaded options.
                PopulatePriorityMappingComboBoxes();
                // Status rows are built without restoring saved choices, so LoadStatusMappings
                // runs next for that. Priority rows restore theirs inside
                // PopulatePriorityMappingComboBoxes.
                PopulateStatusMappingComboBoxes();

                // Load saved status mappings after the option labels are built.
                LoadStatusMappings();
            }
            catch (Exception ex)
            {
                // On error both lists become empty, so the mapping getters fall back to their
                // built-in tables. Rows built before the failure stay on screen.
                Logger.Error(ex, "Error loading matrix options");
                _priorityOptions = new List<Models.ClashPriorityOption>();
                _statusOptions = new List<Models.ClashStatusOption>();
            }
        }

        /// <summary>
        /// Fallback source for the option lists: two separate requests for the active priority and
        /// status options of the assignment matrix. Each list is set independently, so one failing
        /// request still leaves the other usable.
        /// </summary>
        private async Task LoadOptionsFromMatrixEndpointsAsync(string matrixId)
        {
            // Without an id, both lists keep their previous values, which are null on a first
            // load. The populate methods then skip, and the mapping getters use their defaults.
            if (string.IsNullOrEmpty(matrixId))
            {
                Logger.Warn("No matrix ID provided, cannot load priority/status options");
                return;
            }

            Logger.Info("Loading priority and status options for matrix: " + matrixId);

            var (prioritiesResponse, prioritiesSuccess) = await Global.ApiClient.GetMatrixPriorityOptionsAsync(matrixId, activeOnly: true);
            if (prioritiesSuccess && prioritiesResponse != null)
            {
                _priorityOptions = prioritiesResponse.PriorityOptions.OrderBy(p => p.DisplayOrder).ToList();
                Logger.Info($"Loaded {_priorityOptions.Count} priority options");
            }
            else
            {
                Logger.Warn("Failed to load priority options, using empty list");
                _priorityOptions = new List<Models.ClashPriorityOption>();
            }

            var (statusResponse, statusSuccess) = await Global.ApiClient.GetMatrixStatusOptionsAsync(matrixId, activeOnly: true);
            if (statusSuccess && statusResponse != null)
            {
                // Retired statuses are removed here as well, so both sources produce the same kind
                // of list.
                _statusOptions = statusResponse.StatusOptions
                    .Where(s => s != null && !WorkflowStatusPolicy.IsRetired(s.Id, s.Name))
                    .OrderBy(s => s.DisplayOrder)
                    .ToList();
                Logger.Info($"Loaded {_statusOptions.Count} status options");
            }
            else
            {
                Logger.Warn("Failed to load status options, using empty list");
                _statusOptions = new List<Models.ClashStatusOption>();
            }
        }

        /// <summary>
        /// Dynamically populate priority mapping ComboBoxes based on loaded matrix options
        /// </summary>
        private void PopulatePriorityMappingComboBoxes()
        {
            try
            {
                // With no options the method returns before clearing, so rows from an earlier load
                // stay visible.
                if (_priorityOptions == null || !_priorityOptions.Any())
                {
                    Logger.Warn("No priority options loaded, skipping priority mapping UI");
                    return;
                }

                // Clear existing controls from the panel
                PriorityMappingPanel.Children.Clear();

                // Add header
                var header = new TextBlock
                {
                    Text = LocalizationHelper.GetString("AnalyzedClashSummary_MapPriorities"),
                    Margin = new Thickness(0, 0, 0, 8),
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                    FontSize = 12
                };
                PriorityMappingPanel.Children.Add(header);

                // Available Navisworks priority mappings
                var navisworksOptions = new List<(string Name, ClashPriority Priority)>
                {
                    ("High", ClashPriority.High),
                    ("Medium", ClashPriority.Medium),
                    ("Low", ClashPriority.Low)
                };

                // Sort priority options by DisplayOrder
                var sortedOptions = _priorityOptions.OrderBy(p => p.DisplayOrder).ToList();

                // Create a ComboBox for each priority option
                foreach (var priorityOption in sortedOptions)
                {
                    // Create a grid for label and combo box
                    var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 5) };
                    // Each row is a two-column grid: a fixed 120-wide label column and a star
                    // column for the combo box. FindComboBoxInPanel depends on this shape, finding
                    // the grid by its TextBlock and then returning its ComboBox.
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(120) });
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Priority label
                    var label = new TextBlock
                    {
                        Text = priorityOption.Name,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.SemiBold
                    };
                    // The label text is the raw option name, and that exact string is how the row
                    // is found again later.
                    System.Windows.Controls.Grid.SetColumn(label, 0);
                    grid.Children.Add(label);

                    // ComboBox for Navisworks priority mapping
                    var comboBox = new System.Windows.Controls.ComboBox
                    {
                        Width = 150,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Name = "PriorityMapping_" + new string(priorityOption.Name.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray())
                    };
                    // The element name set above keeps only letters, digits and underscores after
                    // a fixed prefix, so a name such as "P1 - Critical" still yields a valid
                    // element name. Nothing in this view looks rows up by that name.
                    System.Windows.Controls.Grid.SetColumn(comboBox, 1);

                    // Add items to ComboBox
                    foreach (var (name, priority) in navisworksOptions)
                    {
                        // Each item carries its enum value in Tag. GetPriorityMapping reads the
                        // Tag, so the display text can change without affecting the mapping.
                        var item = new ComboBoxItem
                        {
                            Content = name,
                            Tag = priority // Store enum value for later retrieval
                        };
                        comboBox.Items.Add(item);
                    }

                    // Set default selection based on keyword matching
                    var defaultPriority = GetDefaultNavisworksPriorityForName(priorityOption.Name);
                    // All three enum values are in the list, so FindIndex finds the keyword
                    // default. The Medium fallback below only guards the index range.
                    var defaultIndex = navisworksOptions.FindIndex(p => p.Priority == defaultPriority);
                    if (defaultIndex >= 0 && defaultIndex < comboBox.Items.Count)
                    {
                        comboBox.SelectedIndex = defaultIndex;
                    }
                    else
                    {
                        comboBox.SelectedIndex = 1; // Default to Medium if no match found
                    }

                    grid.Children.Add(comboBox);

                    // Add to panel
                    PriorityMappingPanel.Children.Add(grid);
                }

                // Apply saved mappings after UI is created
                LoadPriorityMappings();

                Logger.Debug("Priority mapping ComboBoxes dynamically populated");
            }
            catch (Exception ex)
            {
                // Errors are logged only; rows added before the failure remain in the panel.
                Logger.Error(ex, "Error populating priority mapping ComboBoxes");
            }
        }

        /// <summary>
        /// Determines the best Navisworks priority mapping based on the priority name
        /// </summary>
        private ClashPriority GetDefaultNavisworksPriorityForName(string priorityName)
        {
            if (string.IsNullOrWhiteSpace(priorityName))
                return ClashPriority.Medium;

            // Keywords are tested in order on the lower-cased name, and the first hit wins:
            // "Urgent Fix" gives High, "Informational" gives Low through "info", and "Moderate"
            // falls through to Medium. Because the High keywords are tested first, a name
            // containing both "high" and "low" maps to High.
            string lowerName = priorityName.ToLower();

            // Critical/Urgent priorities map to High
            if (lowerName.Contains("critical") || lowerName.Contains("urgent") || lowerName.Contains("high"))
                return ClashPriority.High;

            // Low priorities map to Low
            if (lowerName.Contains("low") || lowerName.Contains("minor") || lowerName.Contains("info"))
                return ClashPriority.Low;

            // Everything else maps to Medium
            return ClashPriority.Medium;
        }

        /// <summary>
        /// Dynamically populate status mapping ComboBoxes based on loaded matrix options
        /// </summary>
        private void PopulateStatusMappingComboBoxes()
        {
            try
            {
                if (_statusOptions == null || !_statusOptions.Any())
                {
                    Logger.Warn("No status options loaded, skipping status mapping UI");
                    return;
                }

                // Clear existing controls from the panel
                StatusMappingPanel.Children.Clear();

                // Add header
                var header = new TextBlock
                {
                    Text = LocalizationHelper.GetString("AnalyzedClashSummary_MapStatuses"),
                    Margin = new Thickness(0, 0, 0, 8),
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                    FontSize = 12
                };
                StatusMappingPanel.Children.Add(header);

                // Available Navisworks status mappings
                var navisworksOptions = new List<(string Name, ClashResultStatus Status)>
                {
                    ("New", ClashResultStatus.New),
                    ("Active", ClashResultStatus.Active),
                    ("Reviewed", ClashResultStatus.Reviewed),
                    ("Approved", ClashResultStatus.Approved),
                    ("Resolved", ClashResultStatus.Resolved)
                };

                // Sort status options by DisplayOrder
                var sortedOptions = _statusOptions.OrderBy(s => s.DisplayOrder).ToList();

                // Create a ComboBox for each status option
                foreach (var statusOption in sortedOptions)
                {
                    // Create a grid for label and combo box
                    var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 5) };
                    // Same two-column row shape as the priority panel, which the status lookups
                    // depend on.
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(120) });
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Status label
                    var label = new TextBlock
                    {
                        Text = statusOption.Name,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.SemiBold
                    };
                    System.Windows.Controls.Grid.SetColumn(label, 0);
                    grid.Children.Add(label);

                    // ComboBox for Navisworks status mapping
                    var comboBox = new System.Windows.Controls.ComboBox
                    {
                        Width = 150,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Name = "StatusMapping_" + statusOption.Name.Replace(" ", "").Replace("-", "")
                    };
                    // Unlike the priority rows, this element name only removes spaces and hyphens
                    // from the option name.
                    System.Windows.Controls.Grid.SetColumn(comboBox, 1);

                    // Add items to ComboBox
                    foreach (var (name, status) in navisworksOptions)
                    {
                        // Five items in a fixed order: New, Active, Reviewed, Approved, Resolved.
                        // Saved status mappings store positions in this order.
                        var item = new ComboBoxItem
                        {
                            Content = name,
                            Tag = status // Store enum value for later retrieval
                        };
                        comboBox.Items.Add(item);
                    }

                    // Set default selection based on keyword matching
                    var defaultStatus = GetDefaultNavisworksStatusForName(statusOption.Name);
                    // The default comes from GetDefaultNavisworksStatusForName. Every value it
                    // returns is in the list, so the Active fallback below only guards the index
                    // range.
                    var defaultIndex = navisworksOptions.FindIndex(s => s.Status == defaultStatus);
                    if (defaultIndex >= 0 && defaultIndex < comboBox.Items.Count)
                    {
                        comboBox.SelectedIndex = defaultIndex;
                    }
                    else
                    {
                        comboBox.SelectedIndex = 1; // Default to Active if no match found
                    }

                    grid.Children.Add(comboBox);

                    // Add to panel
                    StatusMappingPanel.Children.Add(grid);
                }

                Logger.Info($"Created {_statusOptions.Count} status mapping UI elements");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error populating status mapping ComboBoxes");
            }
        }

        /// <summary>
        /// Reads the current status combo boxes into a name-to-enum table used during the sync. The
        /// keys use the default case-sensitive comparer, so a clash's recommended status name must
        /// match an option name exactly to be written. Any row without a selection, or with an
        /// untagged item, gets its keyword default.
        /// </summary>
        private Dictionary<string, ClashResultStatus> GetStatusMapping()
        {
            var mapping = new Dictionary<string, ClashResultStatus>();

            try
            {
                // Dynamic status mapping based on loaded options
                if (_statusOptions != null && _statusOptions.Any())
                {
                    foreach (var status in _statusOptions)
                    {
                        // Comboboxes are INSIDE a Grid in the StackPanel (with statusName as TextBlock in Grid.Column 0)
                        var comboBox = FindComboBoxInPanel(StatusMappingPanel, status.Name);

                        if (comboBox != null && comboBox.SelectedItem is ComboBoxItem selectedItem)
                        {
                            // Get the ClashResultStatus from the Tag property
                            if (selectedItem.Tag is ClashResultStatus navisworksStatus)
                            {
                                mapping[status.Name] = navisworksStatus;
                            }
                            else
                            {
                                Logger.Warn($"ComboBox for {status.Name} has invalid Tag, using default");
                                mapping[status.Name] = GetDefaultNavisworksStatusForName(status.Name);
                            }
                        }
                        else
                        {
                            Logger.Warn($"ComboBox not found or no selection for {status.Name}, using default");
                            mapping[status.Name] = GetDefaultNavisworksStatusForName(status.Name);
                        }
                    }

                    Logger.Debug($"Status mapping created with {mapping.Count} entries: {string.Join(", ", mapping.Select(kvp => $"{kvp.Key}→{kvp.Value}"))}");
                }
                else
                {
                    // Fallback to hardcoded mapping
                    Logger.Warn("No status options loaded, using default mappings");
                    // Built-in table used when no options were loaded. Only these three exact
                    // names are mapped; any other recommended status is logged as unmapped during
                    // the sync.
                    mapping["Open"] = ClashResultStatus.New;
                    mapping["In Progress"] = ClashResultStatus.Active;
                    mapping["Resolved"] = ClashResultStatus.Resolved;
                }
            }
            catch (Exception ex)
            {
                // Entries already added by the loop before an exception stay, and these defaults
                // are added alongside them.
                Logger.Error(ex, "Error creating status mapping, using defaults");
                mapping["Open"] = ClashResultStatus.New;
                mapping["In Progress"] = ClashResultStatus.Active;
                mapping["Resolved"] = ClashResultStatus.Resolved;
            }

            return mapping;
        }

        /// <summary>
        /// Finds a ComboBox within a StackPanel by searching for a Grid containing a TextBlock with the specified label text
        /// </summary>
        private ComboBox FindComboBoxInPanel(StackPanel panel, string labelText)
        {
            // Scans only the direct Grid children of the panel, so the header TextBlock is never a
            // candidate. Label comparison is exact and ordinal: with two options of the same name
            // the first row wins, and null is returned when no row matches.
            foreach (var child in panel.Children)
            {
                if (child is System.Windows.Controls.Grid grid)
                {
                    var label = grid.Children.OfType<TextBlock>().FirstOrDefault(tb => tb.Text == labelText);
                    if (label != null)
                    {
                        // Found the grid containing the label, return the ComboBox in the same grid
                        return grid.Children.OfType<ComboBox>().FirstOrDefault();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Determines the best Navisworks status mapping based on the status name
        /// </summary>
        private ClashResultStatus GetDefaultNavisworksStatusForName(string statusName)
        {
            if (string.IsNullOrEmpty(statusName))
                return ClashResultStatus.Active;

            // The order of the tests decides overlaps. "Reopened" contains "open" and gives New;
            // "Reviewed and Approved" hits "review" before "approved" and gives Reviewed;
            // "Completed" gives Resolved. A name with no keyword, such as "Deferred", gives
            // Active.
            string lowerName = statusName.ToLower();

            // Map based on common keywords
            if (lowerName.Contains("open") || lowerName.Contains("new"))
                return ClashResultStatus.New;
            if (lowerName.Contains("progress") || lowerName.Contains("active") || lowerName.Contains("working"))
                return ClashResultStatus.Active;
            if (lowerName.Contains("review"))
                return ClashResultStatus.Reviewed;
            if (lowerName.Contains("resolved") || lowerName.Contains("fixed") || lowerName.Contains("complete"))
                return ClashResultStatus.Resolved;
            if (lowerName.Contains("approved") || lowerName.Contains("accepted"))
                return ClashResultStatus.Approved;

            return ClashResultStatus.Active;
        }

        /// <summary>
        /// Builds a Name→Hex lookup from the clash objects' own
        /// RecommendedPriority/RecommendedStatus blocks. The union catches
        /// options whose Color is only present on a subset of clashes.
        /// </summary>
        private void BuildColorLookups(AnalyzedClashesResponse response)
        {
            // New dictionaries on every call, so colours from a previous response never linger.
            // Name matching is case-insensitive.
            _priorityColorByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _statusColorByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (response?.AnalyzedClashes == null) return;

            foreach (var clash in response.AnalyzedClashes)
            {
                var priorityName = clash.RecommendedPriority?.Name;
                var priorityHex = clash.RecommendedPriority?.Color;
                // The nested option colour is preferred. The clash's flat colour field is used
                // only when the nested one is blank.
                if (string.IsNullOrWhiteSpace(priorityHex)) priorityHex = clash.RecommendedPriorityColor;
                // When several clashes carry the same name with different hex values, the last one
                // seen wins.
                if (!string.IsNullOrWhiteSpace(priorityName) && !string.IsNullOrWhiteSpace(priorityHex))
                    _priorityColorByName[priorityName] = priorityHex;

                var statusName = clash.RecommendedStatus?.Name;
                var statusHex = clash.RecommendedStatus?.Color;
                if (string.IsNullOrWhiteSpace(statusHex)) statusHex = clash.RecommendedStatusColor;
                if (!string.IsNullOrWhiteSpace(statusName) && !string.IsNullOrWhiteSpace(statusHex))
                    _statusColorByName[statusName] = statusHex;
            }
        }

        /// <summary>
        /// Looks up the configured hex for a bucket name. Falls back to
        /// a stable keyword guess so a bar is still readable when the catalogue
        /// has no Color for that option.
        /// </summary>
        private string ResolveBucketHex(string name, Dictionary<string, string> lookup)
        {
            // Returns the catalogue hex only when the name is non-empty and the stored value is
            // non-blank; otherwise it returns the keyword guess.
            if (lookup != null && !string.IsNullOrEmpty(name) && lookup.TryGetValue(name, out var hex) && !string.IsNullOrWhiteSpace(hex))
                return hex;
            return KeywordFallbackHex(name);
        }

        /// <summary>
        /// Maps common bucket keywords to a palette hex as a last resort.
        /// Better to tint a bar slightly off than to render every
        /// unconfigured name in the same fallback blue.
        /// </summary>
        private static string KeywordFallbackHex(string name)
        {
            if (string.IsNullOrEmpty(name)) return "#3498DB";

            // Keyword groups are tested in order and the first hit wins, so a name containing both
            // "open" and "high" takes the first group's hex. A name with no keyword, or an empty
            // name, gets the default hex.
            var lower = name.ToLowerInvariant();
            if (lower.Contains("critical") || lower.Contains("urgent") || lower.Contains("blocker") || lower.Contains("open"))
                return "#C0392B"; // dark red
            if (lower.Contains("high") || lower.Contains("progress") || lower.Contains("active"))
                return "#E74C3C"; // red
            if (lower.Contains("medium") || lower.Contains("normal") || lower.Contains("review"))
                return "#F39C12"; // orange
            if (lower.Contains("low") || lower.Contains("minor") || lower.Contains("resolved"))
                return "#27AE60"; // green
            if (lower.Contains("info") || lower.Contains("trivial"))
                return "#95A5A6"; // gray
            return "#3498DB"; // blue default
        }

        /// <summary>
        /// Treats null and empty alike, so an absent server distribution triggers the per-row
        /// fallback.
        /// </summary>
        private static bool HasItems(Dictionary<string, int> map)
        {
            return map != null && map.Count > 0;
        }

        /// <summary>
        /// Counts clashes per key, ignoring case and skipping blank keys. The first spelling seen
        /// becomes the key: "High", "high", "Low" gives High:2, Low:1. A null list returns an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, int> DistributionFromClashes(
            List<HydratedNavClash> clashes,
            Func<HydratedNavClash, string> keySelector)
        {
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (clashes == null) return dict;
            foreach (var clash in clashes)
            {
                var key = keySelector(clash);
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (dict.ContainsKey(key)) dict[key]++;
                else dict[key] = 1;
            }
            return dict;
        }

        /// <summary>
        /// Counts per bucket only the clashes whose override field list contains the given field,
        /// such as "priority". A clash with overrides only on its contact adds nothing to the
        /// priority counts. Blank keys are skipped, and a null list gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, int> AdjustedDistributionFromClashes(
            List<HydratedNavClash> clashes,
            string field,
            Func<HydratedNavClash, string> keySelector)
        {
            if (clashes == null) return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            return clashes
                .Where(c => c.MatchedRuleOverrideFields != null &&
                            c.MatchedRuleOverrideFields.Contains(field) &&
                            !string.IsNullOrWhiteSpace(keySelector(c)))
                .GroupBy(keySelector, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Renders one stacked-bar visualization as a generated set of column
        /// definitions, each coloured with the hex resolved for that bucket.
        /// The adjusted count per row lets the legend add a suffix for buckets
        /// whose value was overridden.
        /// </summary>
        private void RenderStackedBar(
            Border barHost,
            Grid bar,
            TextBlock emptyText,
            ItemsControl legend,
            Dictionary<string, int> distribution,
            Dictionary<string, string> colorLookup,
            string label,
            Dictionary<string, int> adjustedDistribution = null)
        {
            // Old segments and columns are removed first, so each repaint starts from an empty
            // bar.
            bar.Children.Clear();
            bar.ColumnDefinitions.Clear();

            // Null, empty and all-zero distributions all show the empty text instead of a bar and
            // clear the legend.
            if (distribution == null || distribution.Count == 0)
            {
                barHost.Visibility = Visibility.Collapsed;
                emptyText.Visibility = Visibility.Visible;
                legend.ItemsSource = null;
                return;
            }

            int total = distribution.Values.Sum();
            if (total <= 0)
            {
                barHost.Visibility = Visibility.Collapsed;
                emptyText.Visibility = Visibility.Visible;
                legend.ItemsSource = null;
                return;
            }

            barHost.Visibility = Visibility.Visible;
            emptyText.Visibility = Visibility.Collapsed;

            // Build one StatisticItem per bucket. Order by count desc so tall
            // slices sit at the start.
            var items = distribution
                .OrderByDescending(kvp => kvp.Value)
                .Select(kvp =>
                {
                    // The colour for each bucket comes from the lookup or the keyword fallback.
                    // The adjusted count is zero for buckets without overrides.
                    string hex = ResolveBucketHex(kvp.Key, colorLookup);
                    int adjustedCount = adjustedDistribution != null && adjustedDistribution.TryGetValue(kvp.Key, out var a) ? a : 0;
                    return new StatisticItem
                    {
                        Key = kvp.Key,
                        Value = kvp.Value,
                        Percentage = (kvp.Value / (double)total) * 100.0,
                        AdjustedCount = adjustedCount,
                        Hex = hex,
                        BarBrush = ColorHelper.ToBrush(hex)
                    };
                })
                .ToList();

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Star widths use the raw counts, so the columns are proportional: counts 30 and
                // 10 give a 3:1 split without any percentage maths.
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(item.Value, GridUnitType.Star) });

                var segment = new Border
                {
                    Background = item.BarBrush
                };
                // Only segments of at least 12 percent get an inline label. In a 50-clash bar, 5
                // clashes (10%) stay unlabelled while 6 clashes show "6 (12%)". The legend still
                // lists every bucket.
                if (item.Percentage >= 12)
                {
                    segment.Child = new TextBlock
                    {
                        Text = $"{item.Value} ({item.Percentage:F0}%)",
                        Foreground = ColorHelper.PickForeground(item.Hex),
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                // Segment i goes in column i, matching the descending count order used for the
                // legend.
                Grid.SetColumn(segment, i);
                bar.Children.Add(segment);
            }

            legend.ItemsSource = items;
            Logger.Debug("Loaded {Count} {Label} distribution items", items.Count, label);
        }

        /// <summary>
        /// Paints every summary field from one response, which is either the cached one or a
        /// tag-filtered projection. The colour lookups are rebuilt first from that same response.
        /// Any exception is logged and shown as a display-error message, so callers need no handler
        /// of their own.
        /// </summary>
        private void PopulateUI(AnalyzedClashesResponse response)
        {
            try
            {
                Logger.Debug("Populating UI with analyzed clash data");

                // Build color lookups FIRST so subsequent rendering calls can
                // resolve bucket hexes by name without re-walking the response.
                BuildColorLookups(response);

                // Clash Set Name
                ClashSetNameText.Text = response.ClashSetName ?? LocalizationHelper.GetString("AnalyzedClashSummary_NA");

                // Status
                AnalysisStatusText.Text = response.AnalysisStatus ?? LocalizationHelper.GetString("AnalyzedClashSummary_NA");

                // Analysis Completion Date
                AnalysisCompletionDateText.Text = response.AnalysisCompletionDate.HasValue
                    ? response.AnalysisCompletionDate.Value.ToString("g")
                    : LocalizationHelper.GetString("AnalyzedClashSummary_NA");

                // Total Analyzed
                TotalAnalyzedClashesText.Text = response.TotalAnalyzedClashes.ToString();

                // The null check lets this line be absent from the XAML. It shows the same total
                // as the header, with group separators, such as "1,234" under an English culture.
                if (ReadyToSyncText != null)
                {
                    ReadyToSyncText.Text = string.Format(
                        CultureInfo.CurrentCulture,
                        "{0}: {1:N0}",
                        LocalizationHelper.GetString("AnalyzedClashSummary_TotalAnalyzedClashes"),
                        response.TotalAnalyzedClashes);
                }

                if (response.Statistics != null)
                {
                    // Negative counts are clamped to zero before the ratio is computed. Example:
                    // 30 matched and 10 unmatched give 75 and 25 percent, star widths 30:10, and
                    // both inline labels, since each side is at least 12 percent.
                    int matchedCount = Math.Max(0, response.Statistics.WithMatchedRules);
                    int unmatchedCount = Math.Max(0, response.Statistics.WithoutMatchedRules);
                    int matchedDenominator = matchedCount + unmatchedCount;
                    double matchedPercent = matchedDenominator > 0
                        ? (matchedCount / (double)matchedDenominator) * 100.0
                        : 0;
                    double unmatchedPercent = matchedDenominator > 0
                        ? (unmatchedCount / (double)matchedDenominator) * 100.0
                        : 0;

                    // Zero on both sides would leave the star widths meaningless, so the bar is
                    // replaced by its empty text.
                    if (matchedDenominator > 0)
                    {
                        MatchedColumn.Width = new GridLength(matchedCount, GridUnitType.Star);
                        UnmatchedColumn.Width = new GridLength(unmatchedCount, GridUnitType.Star);
                        MatchedRatioBarHost.Visibility = Visibility.Visible;
                        MatchedRatioEmptyText.Visibility = Visibility.Collapsed;
                        MatchedBarLabel.Text = matchedCount > 0 && matchedPercent >= 12
                            ? string.Format("{0} ({1:F0}%)", matchedCount, matchedPercent)
                            : string.Empty;
                        UnmatchedBarLabel.Text = unmatchedCount > 0 && unmatchedPercent >= 12
                            ? string.Format("{0} ({1:F0}%)", unmatchedCount, unmatchedPercent)
                            : string.Empty;
                    }
                    else
                    {
                        MatchedRatioBarHost.Visibility = Visibility.Collapsed;
                        MatchedRatioEmptyText.Visibility = Visibility.Visible;
                        MatchedBarLabel.Text = string.Empty;
                        UnmatchedBarLabel.Text = string.Empty;
                    }
                    // Without a denominator only the bare count is shown.
                    WithMatchedRulesText.Text = matchedDenominator > 0
                        ? string.Format("{0} ({1:F1}%)", matchedCount, matchedPercent)
                        : matchedCount.ToString();
                    WithoutMatchedRulesText.Text = matchedDenominator > 0
                        ? string.Format("{0} ({1:F1}%)", unmatchedCount, unmatchedPercent)
                        : unmatchedCount.ToString();
                    OverriddenRuleValuesText.Text = response.Statistics.WithOverriddenRuleValues
                        .ToString("N0", CultureInfo.CurrentCulture);
                    StaleMatchedRulesText.Text = response.Statistics.WithStaleMatchedRules
                        .ToString("N0", CultureInfo.CurrentCulture);

                    // Prefer the distribution on the response, falling back to
                    // a per-row aggregation when it had no distribution payload.
                    var priorityDist = HasItems(response.Statistics.PriorityDistribution)
                        ? response.Statistics.PriorityDistribution
                        : DistributionFromClashes(response.AnalyzedClashes, c => c.RecommendedPriority?.Name);
                    var statusDist = HasItems(response.Statistics.StatusDistribution)
                        ? response.Statistics.StatusDistribution
                        : DistributionFromClashes(response.AnalyzedClashes, c => c.RecommendedStatus?.Name);

                    // Adjusted counts are only non-empty when an override is in
                    // play; otherwise the legend skips the adjusted suffix.
                    var adjustedPriority = AdjustedDistributionFromClashes(response.AnalyzedClashes, "priority", c => c.RecommendedPriority?.Name);
                    var adjustedStatus = AdjustedDistributionFromClashes(response.AnalyzedClashes, "status", c => c.RecommendedStatus?.Name);
                    var adjustedContacts = AdjustedDistributionFromClashes(response.AnalyzedClashes, "contact", c => c.RecommendedContact?.Company);
                    // Rule adjustments count a clash once if any field was overridden, unlike the
                    // per-field counts above.
                    var adjustedRules = response.AnalyzedClashes == null
                        ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                        : response.AnalyzedClashes
                            .Where(c => c.MatchedRuleOverrideFields != null &&
                                        c.MatchedRuleOverrideFields.Count > 0 &&
                                        !string.IsNullOrWhiteSpace(c.MatchedClashRule))
                            .GroupBy(c => c.MatchedClashRule, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

                    // Both bars use the colour lookups built at the start of this method.
                    RenderStackedBar(PriorityRatioBarHost, PriorityRatioBar, PriorityRatioEmptyText, PriorityLegendList,
                        priorityDist, _priorityColorByName, "priority", adjustedPriority);
                    RenderStackedBar(StatusRatioBarHost, StatusRatioBar, StatusRatioEmptyText, StatusLegendList,
                        statusDist, _statusColorByName, "status", adjustedStatus);

                    // Top Contact Companies
                    if (response.Statistics.TopContactCompanies != null && response.Statistics.TopContactCompanies.Any())
                    {
                        // Company and rule rows carry no percentage. They are sorted by count here
                        // because the dictionary order is not guaranteed.
                        var contactItems = response.Statistics.TopContactCompanies
                            .OrderByDescending(kvp => kvp.Value)
                            .Select(kvp => new StatisticItem
                            {
                                Key = kvp.Key,
                                Value = kvp.Value,
                                Percentage = 0,
                                AdjustedCount = adjustedContacts.TryGetValue(kvp.Key, out var a) ? a : 0
                            })
                            .ToList();
                        TopContactCompaniesList.ItemsSource = contactItems;
                        Logger.Debug($"Loaded {contactItems.Count} top contact companies");
                    }
                    else
                    {
                        // A single placeholder row keeps the list from showing up blank.
                        TopContactCompaniesList.ItemsSource = new List<StatisticItem>
                        {
                            new StatisticItem { Key = LocalizationHelper.GetString("AnalyzedClashSummary_NoDataAvailable"), Value = 0, Percentage = 0 }
                        };
                    }

                    // Top Matched Rules
                    if (response.Statistics.TopMatchedRules != null && response.Statistics.TopMatchedRules.Any())
                    {
                        var ruleItems = response.Statistics.TopMatchedRules
                            .OrderByDescending(kvp => kvp.Value)
                            .Select(kvp => new StatisticItem
                            {
                                Key = kvp.Key,
                                Value = kvp.Value,
                                Percentage = 0,
                                AdjustedCount = adjustedRules.TryGetValue(kvp.Key, out var a) ? a : 0
                            })
                            .ToList();
                        TopMatchedRulesList.ItemsSource = ruleItems;
                        Logger.Debug($"Loaded {ruleItems.Count} top matched rules");
                    }
                    else
                    {
                        TopMatchedRulesList.ItemsSource = new List<StatisticItem>
                        {
                            new StatisticItem { Key = LocalizationHelper.GetString("AnalyzedClashSummary_NoDataAvailable"), Value = 0, Percentage = 0 }
                        };
                    }
                }
                else
                {
                    Logger.Warn("Statistics object is null");
                    // Without statistics only the four counters are reset. The bars and lists keep
                    // whatever the previous paint left.
                    WithMatchedRulesText.Text = LocalizationHelper.GetString("AnalyzedClashSummary_NA");
                    WithoutMatchedRulesText.Text = LocalizationHelper.GetString("AnalyzedClashSummary_NA");
                    OverriddenRuleValuesText.Text = LocalizationHelper.GetString("AnalyzedClashSummary_NA");
                    StaleMatchedRulesText.Text = LocalizationHelper.GetString("AnalyzedClashSummary_NA");
                }

                Logger.Info("UI populated successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error populating UI with analyzed clash data");
                System.Windows.MessageBox.Show(LocalizationHelper.GetString("Error_DisplayError"), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #region Sync to Navisworks

        /// <summary>
        /// Entry point for the sync. It takes the shared operation gate, snapshots settings and
        /// mappings from the controls, persists them, and then runs the sync. The server is told
        /// about the sync only after an uncancelled run; any exception is shown as a sync failure.
        /// Once the lease was obtained, it is released in finally on every path.
        /// </summary>
        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            // One workflow at a time — a second clash operation waits (or
            // fails) instead of racing this one.
            var workflowLease = RunPublishOperationGate.TryEnter();
            // A null lease means another operation holds the gate. Nothing is read or saved in
            // that case.
            if (workflowLease == null)
            {
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.", "LorleVan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                Logger.Info($"Sync button clicked for ClashSetId: {_clashSetId}");

                // The mappings are read before SaveSyncSettings, so the sync uses exactly what was
                // on screen at the click.
                var (syncPriority, syncContact, contactType) = GetSyncSettings();
                var priorityMapping = GetPriorityMapping();
                var statusMapping = GetStatusMapping();
                bool syncStatus = SyncStatusCheckBox.IsChecked ?? false;
                bool addComment = AddCommentCheckBox.IsChecked ?? false;
                string commentText = CommentTextBox.Text;

                SaveSyncSettings();

                // Checks the full cached list. The tag-filtered count is checked later, inside
                // SyncClashesToNavisworks.
                if (_response?.AnalyzedClashes == null || !_response.AnalyzedClashes.Any())
                {
                    System.Windows.MessageBox.Show(LocalizationHelper.GetString("AnalyzedClashSummary_NoClashesToSync"), LocalizationHelper.GetString("AnalyzedClashSummary_Information"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                bool syncSucceeded = await SyncClashesToNavisworks(
                    syncPriority,
                    syncStatus,
                    syncContact,
                    contactType,
                    priorityMapping,
                    statusMapping,
                    addComment,
                    commentText);

                // Only confirm once the clashes actually landed in the model —
                // a false confirmation would bind a project to an empty clash set.
                if (syncSucceeded)
                {
                    // If this confirmation throws, the model edits stay and SyncCompleted is not
                    // raised; the catch below reports a sync failure.
                    await Global.ApiClient.ConfirmSyncToNavisworksAsync(_clashSetId, System.Threading.CancellationToken.None);
                    SyncCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in sync button handler");
                System.Windows.MessageBox.Show(LocalizationHelper.GetString("Error_SyncFailed"), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                workflowLease.Dispose();
            }
        }

        /// <summary>
        /// Writes the server-recommended values onto the matching clash results in the active
        /// document and returns true only for an uncancelled run. For each clash, priority, status,
        /// contact and comment are applied independently, so one failing field does not stop the
        /// others. A clash counts as updated if any write succeeded and as skipped otherwise,
        /// including when it is not found. Errors outside the per-clash handlers mark the progress
        /// window failed and are rethrown.
        /// </summary>
        private async Task<bool> SyncClashesToNavisworks(
            bool syncPriority,
            bool syncStatus,
            bool syncContact,
            string contactType,
            Dictionary<string, ClashPriority> priorityMapping,
            Dictionary<string, ClashResultStatus> statusMapping,
            bool addComment,
            string commentText)
        {
            // Apply tag filter up front so the progress dialog reflects the
            // actual workload. With no filter selected, this is the entire
            // analyzed clash collection.
            var tagFilter = GetSelectedTagFilter();
            // Uses the same any-tag match as BuildFilteredResponse, so the sync covers exactly the
            // clashes the charts show.
            var analyzed = tagFilter == null
                ? _response.AnalyzedClashes
                : _response.AnalyzedClashes
                    .Where(c => c.Tags != null && c.Tags.Any(t => !string.IsNullOrWhiteSpace(t) && tagFilter.Contains(t)))
                    .ToList();

            // Returning false here means no confirmation call. The message names the tag filter
            // when one is active.
            if (analyzed.Count == 0)
            {
                var message = tagFilter == null
                    ? LocalizationHelper.GetString("AnalyzedClashSummary_NoClashesToSync")
                    : LocalizationHelper.GetString("AnalyzedClashSummary_NoClashesMatchTagFilter");
                System.Windows.MessageBox.Show(message, LocalizationHelper.GetString("AnalyzedClashSummary_Information"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (tagFilter != null)
            {
                Logger.Info("Tag filter active ({TagCount} tag(s)); syncing {SyncCount} of {TotalCount} clashes", tagFilter.Count, analyzed.Count, _response.AnalyzedClashes.Count);
            }

            // Declared outside the try so the catch can mark the window failed if anything after
            // its creation throws.
            TaskProgressWindow progress = null;
            try
            {
                progress = new TaskProgressWindow();
                progress.SetTitle(LocalizationHelper.GetString("AnalyzedClashSummary_SyncingClashes"));
                progress.SetStatus(string.Format(LocalizationHelper.GetString("AnalyzedClashSummary_ProcessingFormat"), 0, analyzed.Count));
                progress.SetProgress(0, analyzed.Count);
                progress.Show();

                // A short await yields to the dispatcher so the progress window can render before
                // the loop starts.
                await Task.Delay(100);

                // Works on whichever document is active when the sync starts. All clash lookups
                // and edits go through its clash tests data.
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                var docClash = doc.GetClash();
                var clashTests = docClash.TestsData;

                // Apply the web-authored clash groups into the model BEFORE the
                // clash writes, so the grouped clashes exist where the writer
                // below can find them by GUID. Only the groups the user ticked
                // are applied.
                progress.SetStatus(LocalizationHelper.GetString("AnalyzedClashSummary_ApplyingGroups"));
                try
                {
                    // A failure while applying groups is logged, and the clash writes still run.
                    var includeTestNameInGroup = IncludeTestNameInGroupCheckBox?.IsChecked == true;
                    await GroupSyncCoordinator.SyncGroupsToModelAsync(doc, _clashSetId, GetSelectedGroupIds(), includeTestNameInGroup, System.Threading.CancellationToken.None);
                    progress.SetStatus(LocalizationHelper.GetString("AnalyzedClashSummary_SyncingClashes"));
                }
                catch (Exception groupEx)
                {
                    Logger.Warn(groupEx, "Applying web-authored clash groups to the model failed for set {ClashSetId}", _clashSetId);
                }

                // Attribute every edit to the signed-in user rather than
                // whatever Windows account Navisworks runs as.
                string authorName = Global.UserFullName;

                // processed counts every visited clash. Each visited clash adds exactly one to
                // updated or to skipped, so the two add up to processed when the loop completes.
                int processed = 0, updated = 0, skipped = 0;
                bool cancelled = false;

                // Open one undoable document transaction around the whole sync
                // so a single undo reverts it. Skipped when a transaction is
                // already open, so a caller's surrounding transaction still wins.
                var syncedClashGuids = new HashSet<Guid>();
                // The GUID set declared above collects every clash found in the model, whether or
                // not any field changed. The group workflow pass after the loop uses only those
                // clashes.
                Transaction syncTransaction = null;
                string syncUndoLabel = LocalizationHelper.GetString("AnalyzedClashSummary_SyncToNavisworks");
                // Only a transaction opened here is committed and disposed in the finally below.
                if (!doc.IsActiveTransaction)
                {
                    try
                    {
                        syncTransaction = doc.BeginTransaction(syncUndoLabel);
                    }
                    catch (Exception txEx)
                    {
                        Logger.Warn(txEx, "Failed to open undo transaction for clash sync; per-clash undo entries will be produced instead");
                    }
                }
                else
                {
                    Logger.Debug("Document already has an active transaction; skipping undo grouping for clash sync");
                }

                try
                {

                // Cancellation is checked before each clash, so the clash being worked on when
                // cancel is pressed is finished first.
                foreach (var clash in analyzed)
                {
                    if (progress.IsCancelled)
                    {
                        Logger.Info("Sync cancelled by user");
                        cancelled = true;
                        break;
                    }

                    try
                    {
                        // Walks all tests for each clash, comparing GUID strings.
                        var navisworksClash = FindClashByGuid(clashTests, clash.ClashGuid);
                        if (navisworksClash != null)
                        {
                            // Recorded as soon as the clash is found, before any field write.
                            syncedClashGuids.Add(navisworksClash.Guid);
                            Logger.Debug($"Found clash in Navisworks: {clash.ClashGuid}");
                            bool hasChanges = false;

                            // The server selects the rule and computes the
                            // priority/status/contact values projected here;
                            // do not reconstruct them locally.
                            Logger.Debug($"Processing clash {clash.ClashGuid} - Priority enabled: {syncPriority}, Has priority: {clash.RecommendedPriority != null}, Contact enabled: {syncContact}, Has contact: {clash.RecommendedContact != null}");

                            // Update priority
                            try
                            {
                                if (syncPriority && clash.RecommendedPriority != null)
                                {
                                    string priorityName = clash.RecommendedPriority.Name;

                                    // The lookup is by exact name. A recommended priority with no
                                    // mapping entry is logged and the clash's priority is left
                                    // unchanged.
                                    if (priorityMapping.ContainsKey(priorityName))
                                {
                                    var priority = priorityMapping[priorityName];
                                    // The model's enum value is passed as an integer to the
                                    // Navisworks edit call.
                                    int priorityValue = (int)priority;

                                    Logger.Debug($"Attempting to update priority for clash {clash.ClashGuid} from {priorityName} to {priority} (int value: {priorityValue})");

                                    try
                                    {
                                        clashTests.TestsEditResultPriority(navisworksClash, priorityValue);
                                        hasChanges = true;
                                        Logger.Info($"Successfully updated priority for clash {clash.ClashGuid} to {priority} (value: {priorityValue})");
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex, $"Error updating priority for clash {clash.ClashGuid} - Exception details: {ex.GetType().Name}: {ex.Message}");
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"No mapping found for priority: {priorityName}");
                                }
                                }
                                else
                                {
                                    Logger.Debug($"Skipping priority update - syncPriority: {syncPriority}, HasPriority: {clash.RecommendedPriority != null}");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, $"Error updating priority for clash {clash.ClashGuid}");
                            }

                            // Update status
                            if (syncStatus && clash.RecommendedStatus != null)
                            {
                                string statusName = clash.RecommendedStatus.Name;

                                if (statusMapping.ContainsKey(statusName))
                                {
                                    var navisStatus = statusMapping[statusName];

                                    Logger.Debug($"Attempting to update status for clash {clash.ClashGuid} from {statusName} to {navisStatus}");

                                    try
                                    {
                                        // The status edit carries an assignee named after the
                                        // signed-in user, which is disposed after the call.
                                        using (var assignee = new Assignee { DisplayName = authorName })
                                        {
                                            try
                                            {
                                                clashTests.TestsEditResultStatus(navisworksClash, navisStatus, assignee);
                                                hasChanges = true;
                                                Logger.Info($"Successfully updated status for clash {clash.ClashGuid} to {navisStatus}");
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Error(ex, $"Error updating status for clash {clash.ClashGuid} - Exception details: {ex.GetType().Name}: {ex.Message}");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex, $"Error creating Assignee for status update on clash {clash.ClashGuid}");
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"No mapping found for status: {statusName}");
                                }
                            }
                            else
                            {
                                Logger.Debug($"Skipping status update - syncStatus: {syncStatus}, HasStatus: {clash.RecommendedStatus != null}");
                            }

                            // Update contact
                            if (syncContact && clash.RecommendedContact != null)
                            {
                                // contactType chooses between the contact's email, company and
                                // name. An empty result skips the write with a warning.
                                var contactValue = GetContactValue(clash.RecommendedContact, contactType);
                                Logger.Debug($"Attempting to update contact for clash {clash.ClashGuid} to '{contactValue}' (type: {contactType})");
                                if (!string.IsNullOrEmpty(contactValue))
                                {
                                    try
                                    {
                                        // The chosen contact text becomes the assigned-to display
                                        // name of the clash.
                                        using (var assignee = new Assignee { DisplayName = contactValue })
                                        {
                                            try
                                            {
                                                clashTests.TestsEditResultAssignedTo(navisworksClash, assignee);
                                                hasChanges = true;
                                                Logger.Info($"Successfully updated contact for clash {clash.ClashGuid} to {contactValue}");
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Error(ex, $"Error updating contact for clash {clash.ClashGuid} - Exception details: {ex.GetType().Name}: {ex.Message}");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex, $"Failed to update contact for clash {clash.ClashGuid} - Exception details: {ex.GetType().Name}: {ex.Message}");
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"Contact value is empty for clash {clash.ClashGuid}");
                                }
                            }
                            else
                            {
                                Logger.Debug($"Skipping contact update - syncContact: {syncContact}, HasContact: {clash.RecommendedContact != null}");
                            }

                            // Add comment using comment collection
                            if (addComment && !string.IsNullOrEmpty(commentText))
                            {
                                try
                                {
                                    // Existing comments are copied into a new collection, the new
                                    // comment is appended, and the whole collection is written
                                    // back, so earlier comments are kept. Each sync run adds
                                    // another copy of the comment text.
                                    var commentCollection = new CommentCollection();
                                    commentCollection.CopyFrom(navisworksClash.Comments);

                                    var commentStatus = CommentStatus.New; // Default status
                                    // Created with the signed-in user as author and the New
                                    // comment status.
                                    var comment = LorleVan.Shared.Helpers.NavCompat.CreateCommentWithAuthor(doc, commentText, commentStatus, authorName);

                                    commentCollection.Add(comment);
                                    clashTests.TestsEditResultComments(navisworksClash, commentCollection);
                                    hasChanges = true;
                                    Logger.Debug($"Added comment for clash {clash.ClashGuid}");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, $"Error adding comment to clash {clash.ClashGuid}");
                                }
                            }

                            if (hasChanges)
                                updated++;
                            else
                                skipped++;
                        }
                        else
                        {
                            Logger.Warn($"Clash with GUID {clash.ClashGuid} not found in Navisworks");
                            skipped++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Error syncing clash {clash.ClashGuid}");
                        skipped++;
                    }

                    // Progress advances for every visited clash, skipped ones included.
                    processed++;
                    progress.SetProgress(processed, analyzed.Count);
                    progress.SetStatus(string.Format(LocalizationHelper.GetString("AnalyzedClashSummary_ProcessingFormat"), processed, analyzed.Count));

                    // Every tenth clash the loop yields briefly, so the progress window and its
                    // cancel button stay responsive.
                    if (processed % 10 == 0)
                        await Task.Delay(1);
                }

                    // Derive each clash group's workflow values from its
                    // currently synced child clashes only.
                    if (!cancelled)
                    {
                        // Runs only after an uncancelled loop. It passes the same field switches,
                        // comment and author, so groups follow the same rules as their child
                        // clashes.
                        int groupsUpdated = new ClashGroupWorkflowSyncService().Apply(
                            doc,
                            clashTests,
                            syncedClashGuids,
                            syncPriority,
                            syncStatus,
                            syncContact,
                            addComment,
                            commentText,
                            authorName);
                        Logger.Info("Applied child-derived workflow values to {GroupCount} clash group(s)", groupsUpdated);
                    }
                }
                finally
                {
                    // The transaction is committed in finally, so edits made before a cancel or an
                    // exception become one undo step. Commit errors are logged, and the
                    // transaction is disposed either way.
                    if (syncTransaction != null)
                    {
                        try { syncTransaction.Commit(); }
                        catch (Exception commitEx) { Logger.Error(commitEx, "Failed to commit clash sync transaction"); }
                        syncTransaction.Dispose();
                    }
                }

                // The summary reports the two counters, for example 40 updated and 3 skipped.
                string summaryText = string.Format(LocalizationHelper.GetString("AnalyzedClashSummary_UpdatedSkippedFormat"), updated, skipped);
                if (cancelled)
                {
                    progress.SetTitle(LocalizationHelper.GetString("AnalyzedClashSummary_SyncCancelled"));
                    progress.SetStatus(summaryText);
                    progress.MarkCancelled();
                    // A cancelled run returns false, so the caller skips the server confirmation
                    // even though the earlier edits were kept.
                    return false;
                }

                progress.SetTitle(LocalizationHelper.GetString("AnalyzedClashSummary_SyncCompleted"));
                progress.SetStatus(summaryText);
                progress.SetProgress(100d);
                progress.MarkSucceeded(false);

                Logger.Info($"Sync completed - Updated: {updated}, Skipped: {skipped}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during sync operation");
                if (progress != null)
                {
                    progress.SetTitle(LocalizationHelper.GetString("AnalyzedClashSummary_SyncFailed"));
                    progress.SetStatus(ex.Message);
                    progress.MarkFailed();
                }
                // Rethrown after the progress window shows the failure; the sync button handler
                // logs it and shows its own message.
                throw;
            }
        }

        /// <summary>
        /// Finds a clash result by GUID across every test, checking direct results and the results
        /// inside result groups one level down. Matching compares Guid.ToString(), the lowercase
        /// hyphenated form, with the given string exactly. Any exception during the walk is logged
        /// and ends the search with null.
        /// </summary>
        private ClashResult FindClashByGuid(DocumentClashTests clashTests, string guid)
        {
            try
            {
                foreach (SavedItem test in LorleVan.Shared.Helpers.NavCompat.GetTests(clashTests))
                {
                    foreach (SavedItem child in ((GroupItem)test).Children)
                    {
                        if (child.IsGroup)
                        {
                            foreach (ClashResult result in (child as ClashResultGroup).Children)
                            {
                                if (result.Guid.ToString() == guid)
                                    return result;
                            }
                        }
                        else
                        {
                            if (child is ClashResult result && result.Guid.ToString() == guid)
                                return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error finding clash with GUID {guid}");
            }
            return null;
        }

        /// <summary>
        /// Returns Active whatever priority is passed.
        /// </summary>
        private ClashResultStatus ConvertPriorityToStatus(ClashPriority priority)
        {
            return ClashResultStatus.Active;
        }

        /// <summary>
        /// Chooses the contact field ignoring case, so "EMAIL" selects the email. A null or
        /// unrecognised type falls back to the name, and a null contact gives null.
        /// </summary>
        private string GetContactValue(ContactRecord contact, string contactType)
        {
            if (contact == null) return null;
            switch (contactType?.ToLower())
            {
                case "email": return contact.Email;
                case "company": return contact.Company;
                case "name":
                default: return contact.Name;
            }
        }

        /// <summary>
        /// Raises CloseRequested; the host decides how the view actually closes.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Close button clicked");
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Print Report

        /// <summary>
        /// Builds a print preview of the summary. It hides the sync settings, scope and tag
        /// sections, strips visual effects, snapshots the content into a paged document and shows
        /// it modally. Visibilities and effects are restored in finally. Because the preview is
        /// modal, the restore happens only after the preview window closes.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Print button clicked");

            try
            {
                // Hide the sync-settings section while we snapshot, then restore.
                var originalSyncVisibility = SyncSettingsSection.Visibility;
                // The sync-scope card and the tag-filter panel have no
                // business in a printed report either — hide them before the
                // snapshot and restore both below so the live view is untouched.
                var originalScopeVisibility = SyncScopeSection?.Visibility ?? Visibility.Visible;
                // The tag panel's fallback is Collapsed, matching its state when no tags exist.
                var originalTagFilterVisibility = TagFilterSection?.Visibility ?? Visibility.Collapsed;
                SyncSettingsSection.Visibility = Visibility.Collapsed;
                if (SyncScopeSection != null) SyncScopeSection.Visibility = Visibility.Collapsed;
                if (TagFilterSection != null) TagFilterSection.Visibility = Visibility.Collapsed;

                // Remove visual effects (e.g. drop shadows) for the snapshot so
                // they don't darken the captured image; they are restored below.
                var savedEffects = new List<Tuple<UIElement, Effect>>();
                SuspendEffects(PrintableContent, savedEffects);

                // Layout must run after the sections collapse, so the snapshot measures the
                // shorter content.
                UpdateLayout();

                try
                {
                    var fixedDoc = BuildPrintableDocument();
                    if (fixedDoc == null)
                    {
                        Logger.Warn("Printable document is empty; nothing to print");
                        // Returning inside the try still runs the finally, so the live view is
                        // restored.
                        return;
                    }

                    ShowPrintPreview(fixedDoc);
                }
                finally
                {
                    foreach (var saved in savedEffects)
                    {
                        saved.Item1.Effect = saved.Item2;
                    }

                    SyncSettingsSection.Visibility = originalSyncVisibility;
                    if (SyncScopeSection != null) SyncScopeSection.Visibility = originalScopeVisibility;
                    if (TagFilterSection != null) TagFilterSection.Visibility = originalTagFilterVisibility;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error preparing print preview");
                System.Windows.MessageBox.Show(LocalizationHelper.GetString("Error_DisplayError"), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the visual tree depth first, removing every Effect and recording each element with
        /// its effect so the caller can put them back. Elements without an effect are only
        /// descended into.
        /// </summary>
        private static void SuspendEffects(DependencyObject root, List<Tuple<UIElement, Effect>> saved)
        {
            if (root is UIElement element && element.Effect != null)
            {
                saved.Add(Tuple.Create(element, element.Effect));
                element.Effect = null;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                SuspendEffects(VisualTreeHelper.GetChild(root, i), saved);
            }
        }

        /// <summary>
        /// Renders PrintableContent once into a 192-DPI bitmap and cuts it into page-height slices.
        /// Each slice is placed on a FixedPage with a header and a page-numbered footer. Returns
        /// null when the content element is missing or has no size after layout.
        /// </summary>
        private FixedDocument BuildPrintableDocument()
        {
            var content = PrintableContent;
            if (content == null)
            {
                return null;
            }

            // Measure at the current width (or 800 when nothing has been laid
            // out yet) with unbounded height so the snapshot holds the full content.
            double width = content.ActualWidth > 0 ? content.ActualWidth : 800;
            // Infinite height lets the content report its full natural height rather than the
            // visible viewport height, and Arrange then applies that height.
            content.Measure(new Size(width, double.PositiveInfinity));
            content.Arrange(new Rect(new Point(0, 0), new Size(width, content.DesiredSize.Height)));
            content.UpdateLayout();

            // Force a render pass, then read the now-current size.
            this.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
            double naturalPixelWidth = content.ActualWidth;
            double naturalPixelHeight = content.ActualHeight;

            if (naturalPixelWidth <= 0 || naturalPixelHeight <= 0)
            {
                return null;
            }

            Logger.Debug("Print snapshot: content {W}x{H} (px); pinned width, natural height", naturalPixelWidth, naturalPixelHeight);

            // Worked example on A4 (794 by 1123): body top 48+24+12 = 84, body bottom
            // 1123-48-24-12 = 1039, slot height 955, and content width 794-96 = 698.
            var (pageWidth, pageHeight) = GetPrintPageSize();
            const double margin = 48;
            const double headerHeight = 24;
            const double footerHeight = 24;
            const double bodyTopGapDip = 12;
            const double bodyBottomGapDip = 12;
            // The body region sits between the repeating header and footer bands.
            double bodyTopDip = margin + headerHeight + bodyTopGapDip;
            double bodyBottomDip = pageHeight - margin - footerHeight - bodyBottomGapDip;
            double contentWidthDip = pageWidth - 2 * margin;
            // Scale the snapshot to fill the body width; every page carries
            // the same header and footer.
            double scaleToFillWidth = contentWidthDip / naturalPixelWidth;
            // Example: content 1000 wide and 3000 tall scales by 0.698 to a height of 2094, so
            // ceil(2094 / 955) gives 3 pages.
            double scaledHeightDipAtWidthFill = naturalPixelHeight * scaleToFillWidth;
            double slotHeightDip = bodyBottomDip - bodyTopDip;

            // The snapshot is rendered once, at width-fill scale, so the slice
            // height a page can carry is fixed — derive the page count from
            // geometry.
            int pageCount = Math.Max(1, (int)Math.Ceiling(scaledHeightDipAtWidthFill / slotHeightDip));

            // The bitmap is rendered ONCE at high resolution so text and chart
            // edges stay crisp when FixedPage scales it down to the page size.
            const double printDpi = 192;
            const double dipToPx = printDpi / 96.0;
            // At 192 DPI each layout unit becomes 2 pixels, so content of 1000 by 3000 becomes a
            // 2000 by 6000 bitmap.
            int bitmapWidthPx = (int)Math.Ceiling(naturalPixelWidth * dipToPx);
            int bitmapHeightPx = (int)Math.Ceiling(naturalPixelHeight * dipToPx);

            var targetBitmap = new RenderTargetBitmap(
                bitmapWidthPx,
                bitmapHeightPx,
                printDpi,
                printDpi,
                PixelFormats.Pbgra32);
            targetBitmap.Render(content);

            string reportTitle = _response?.ClashSetName ?? string.Empty;
            // The header date is the analysis completion time converted to local time, or empty
            // when it is unknown.
            string dateText = _response?.AnalysisCompletionDate.HasValue == true
                ? _response.AnalysisCompletionDate.Value.LocalDateTime.ToString("g")
                : string.Empty;
            string creditText = LocalizationHelper.GetString("AnalyzedClashSummary_PrintFooterCredit");
            string pageOfFormat = LocalizationHelper.GetString("AnalyzedClashSummary_PrintPageOf");

            var fixedDoc = new FixedDocument();
            fixedDoc.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

            for (int i = 0; i < pageCount; i++)
            {
                // Slices are measured in content units, so each page carries 955 / 0.698, about
                // 1368 units. In the example, page 2 starts near 1368 and page 3 near 2736, and
                // page 3 holds the remaining 264.
                double sliceTopDip = i * slotHeightDip / scaleToFillWidth;
                double sliceHeightDip = Math.Min(slotHeightDip / scaleToFillWidth, naturalPixelHeight - sliceTopDip);

                if (sliceHeightDip <= 0)
                {
                    break;
                }

                // Rounding to pixels can overshoot the bitmap on the last page, so the height is
                // clipped to the pixels that remain.
                int srcYPx = (int)Math.Round(sliceTopDip * dipToPx);
                int srcHeightPx = (int)Math.Round(sliceHeightDip * dipToPx);
                if (srcYPx + srcHeightPx > targetBitmap.PixelHeight)
                {
                    srcHeightPx = targetBitmap.PixelHeight - srcYPx;
                }

                if (srcHeightPx <= 0)
                {
                    break;
                }

                var pageSlice = new CroppedBitmap(targetBitmap, new Int32Rect(0, srcYPx, targetBitmap.PixelWidth, srcHeightPx));
                // Freezing makes the slice read-only before it is handed to the page.
                pageSlice.Freeze();

                // Drawn at the content width and the scaled slice height, so the last, shorter
                // slice fills only part of the body.
                var image = new System.Windows.Controls.Image
                {
                    Source = pageSlice,
                    Width = contentWidthDip,
                    Height = sliceHeightDip * scaleToFillWidth,
                    Stretch = Stretch.Fill
                };

                FixedPage.SetLeft(image, margin);
                FixedPage.SetTop(image, bodyTopDip);

                var fp = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = Brushes.White
                };

                fp.Children.Add(image);
                AddPageHeader(fp, pageWidth, margin, headerHeight, reportTitle, dateText);
                // The page text uses the localized pattern with page i+1 and the total page count.
                AddPageFooter(fp, pageWidth, pageHeight, margin, footerHeight, creditText,
                    string.Format(pageOfFormat, i + 1, pageCount));

                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                fixedDoc.Pages.Add(pc);
            }

            return fixedDoc;
        }

        /// <summary>
        /// Picks US Letter for regions that use it and A4 everywhere else,
        /// based on the current region.
        /// </summary>
        private static (double width, double height) GetPrintPageSize()
        {
            try
            {
                // The current region's two-letter code is checked against this list. Any other
                // region, or an exception while reading it, gives A4.
                string[] letterRegions = { "US", "CA", "MX", "PH", "CL", "CO", "CR", "GT", "NI", "PA", "VE", "DO" };
                var region = RegionInfo.CurrentRegion;
                if (region != null && Array.IndexOf(letterRegions, region.TwoLetterISORegionName) >= 0)
                {
                    return (816, 1056); // US Letter, 8.5 x 11 in at 96 DIP/in
                }
            }
            catch
            {
            }

            return (794, 1123); // A4, 210 x 297 mm at 96 DIP/in
        }

        /// <summary>
        /// Draws the title on the left, trimmed with an ellipsis when too long, and the date
        /// right-aligned in an auto-width column, both inside the page margins. A thin rule is
        /// placed 2 units below the header band.
        /// </summary>
        private static void AddPageHeader(
            FixedPage fp,
            double pageW,
            double margin,
            double headerH,
            string title,
            string dateText)
        {
            var headerRow = new Grid { Width = pageW - 2 * margin, Height = headerH };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = title ?? string.Empty,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(titleText, 0);
            headerRow.Children.Add(titleText);

            var dateTextBlock = new TextBlock
            {
                Text = dateText ?? string.Empty,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dateTextBlock, 1);
            headerRow.Children.Add(dateTextBlock);

            FixedPage.SetLeft(headerRow, margin);
            FixedPage.SetTop(headerRow, margin);
            fp.Children.Add(headerRow);

            var headerRule = new System.Windows.Shapes.Rectangle
            {
                Width = pageW - 2 * margin,
                Height = 0.5,
                Fill = new SolidColorBrush(Color.FromRgb(208, 208, 208))
            };
            FixedPage.SetLeft(headerRule, margin);
            FixedPage.SetTop(headerRule, margin + headerH + 2);
            fp.Children.Add(headerRule);
        }

        /// <summary>
        /// Places a rule 4 units above the footer band, then the credit text on the left and the
        /// page text on the right, within the margins. On A4 the band starts at 1123-48-24 = 1051
        /// and the rule sits at 1047.
        /// </summary>
        private static void AddPageFooter(
            FixedPage fp,
            double pageW,
            double pageH,
            double margin,
            double footerH,
            string creditText,
            string pageText)
        {
            var footerRow = new Grid { Width = pageW - 2 * margin, Height = footerH };
            footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var creditBlock = new TextBlock
            {
                Text = creditText ?? string.Empty,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(creditBlock, 0);
            footerRow.Children.Add(creditBlock);

            var pageBlock = new TextBlock
            {
                Text = pageText ?? string.Empty,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pageBlock, 1);
            footerRow.Children.Add(pageBlock);

            var footerRule = new System.Windows.Shapes.Rectangle
            {
                Width = pageW - 2 * margin,
                Height = 0.5,
                Fill = new SolidColorBrush(Color.FromRgb(208, 208, 208))
            };
            FixedPage.SetLeft(footerRule, margin);
            FixedPage.SetTop(footerRule, pageH - margin - footerH - 4);
            fp.Children.Add(footerRule);

            FixedPage.SetLeft(footerRow, margin);
            FixedPage.SetTop(footerRow, pageH - margin - footerH);
            fp.Children.Add(footerRow);
        }

        /// <summary>
        /// Shows the document in a modal window owned by the host window, centred on it and kept
        /// off the taskbar. It returns when the user closes the window.
        /// </summary>
        private void ShowPrintPreview(FixedDocument doc)
        {
            var viewer = new DocumentViewer { Document = doc };
            var window = new System.Windows.Window
            {
                Title = LocalizationHelper.GetString("AnalyzedClashSummary_PrintPreviewTitle"),
                Content = viewer,
                Width = 900,
                Height = 800,
                Owner = System.Windows.Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Reloads clashes and tags when the scope radio changes, and keeps the view open on
        /// failure. Events before the first load, such as any raised while the XAML sets the
        /// initial radio state, are ignored, since the Loaded handler does the first fetch. Group
        /// choices are not reloaded here.
        /// </summary>
        private async void SyncScopeChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            try
            {
                await LoadAnalyzedClashDataAsync(false);
                await LoadTagLibraryAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error reloading clash data after scope change");
            }
        }

        /// <summary>
        /// Enables each option panel to match its checkbox, dimming it to half opacity when off,
        /// then recomputes the sync button. The null checks let it run when some named elements are
        /// not yet created. LoadSyncSettings calls it directly with null arguments.
        /// </summary>
        private void SyncSettingsChanged(object sender, RoutedEventArgs e)
        {
            // Update contact options
            if (ContactSyncOptionsPanel != null && SyncContactCheckBox != null)
            {
                bool contactEnabled = SyncContactCheckBox.IsChecked ?? false;
                ContactSyncOptionsPanel.IsEnabled = contactEnabled;
                ContactSyncOptionsPanel.Opacity = contactEnabled ? 1.0 : 0.5;
                Logger.Debug($"Contact sync options {(contactEnabled ? "enabled" : "disabled")}");
            }

            // Update priority mapping options
            if (PriorityMappingPanel != null && SyncPriorityCheckBox != null)
            {
                bool priorityEnabled = SyncPriorityCheckBox.IsChecked ?? false;
                PriorityMappingPanel.IsEnabled = priorityEnabled;
                PriorityMappingPanel.Opacity = priorityEnabled ? 1.0 : 0.5;
                Logger.Debug($"Priority mapping options {(priorityEnabled ? "enabled" : "disabled")}");
            }

            // Update status mapping options
            if (StatusMappingPanel != null && SyncStatusCheckBox != null)
            {
                bool statusEnabled = SyncStatusCheckBox.IsChecked ?? false;
                StatusMappingPanel.IsEnabled = statusEnabled;
                StatusMappingPanel.Opacity = statusEnabled ? 1.0 : 0.5;
                Logger.Debug($"Status mapping options {(statusEnabled ? "enabled" : "disabled")}");
            }

            // Update comment text options
            if (CommentTextPanel != null && AddCommentCheckBox != null)
            {
                bool commentEnabled = AddCommentCheckBox.IsChecked ?? false;
                CommentTextPanel.IsEnabled = commentEnabled;
                CommentTextPanel.Opacity = commentEnabled ? 1.0 : 0.5;
                Logger.Debug($"Comment text panel {(commentEnabled ? "enabled" : "disabled")}");
            }

            // Update sync button state
            UpdateSyncButtonState();
        }

        /// <summary>
        /// Enables the sync button when at least one of priority, status, contact or comment is
        /// ticked, and counts the ticked ones for the preview line. Example: priority and status
        /// ticked with 250 cached clashes gives 250 clashes and 2 fields. The clash count is the
        /// full cached list, not the tag-filtered subset.
        /// </summary>
        private void UpdateSyncButtonState()
        {
            if (SyncButton != null && SyncPriorityCheckBox != null && SyncContactCheckBox != null && SyncStatusCheckBox != null)
            {
                int wouldBeUpdated = 0;
                bool anySettingEnabled = false;

                // Count the fields that would be pushed based on enabled settings
                if (SyncPriorityCheckBox.IsChecked == true)
                {
                    wouldBeUpdated++;
                    anySettingEnabled = true;
                }

                if (SyncStatusCheckBox.IsChecked == true)
                {
                    wouldBeUpdated++;
                    anySettingEnabled = true;
                }

                if (SyncContactCheckBox.IsChecked == true)
                {
                    wouldBeUpdated++;
                    anySettingEnabled = true;
                }

                if (AddCommentCheckBox.IsChecked == true)
                {
                    wouldBeUpdated++;
                    anySettingEnabled = true;
                }

                // Enable sync button if at least one setting is checked
                SyncButton.IsEnabled = anySettingEnabled;

                if (SyncPreviewText != null)
                {
                    // Falls back to the reported total when the list is absent, and to zero before
                    // any load.
                    int clashesToPush = _response?.AnalyzedClashes?.Count ?? _response?.TotalAnalyzedClashes ?? 0;
                    SyncPreviewText.Text = anySettingEnabled
                        ? string.Format(CultureInfo.CurrentCulture, "{0:N0} clashes are available; {1:N0} cloud fields are selected for sync.", clashesToPush, wouldBeUpdated)
                        : LocalizationHelper.GetString("AnalyzedClashSummary_SelectWhatToSync");
                }

                Logger.Debug($"Sync button {(anySettingEnabled ? "enabled" : "disabled")} - Priority: {SyncPriorityCheckBox.IsChecked}, Status: {SyncStatusCheckBox.IsChecked}, Contact: {SyncContactCheckBox.IsChecked}, Comment: {AddCommentCheckBox.IsChecked}");
            }
        }

        /// <summary>
        /// Name wins if several radios are checked, and no checked radio also gives Name. The
        /// returned text is what SyncContactType stores and what GetContactValue reads.
        /// </summary>
        private string GetSelectedContactSyncType()
        {
            if (SyncContactNameRadio.IsChecked == true) return "Name";
            if (SyncContactEmailRadio.IsChecked == true) return "Email";
            if (SyncContactCompanyRadio.IsChecked == true) return "Company";
            return "Name";
        }

        /// <summary>
        /// contactType is null when contact sync is off. The status and comment switches are read
        /// separately by the caller.
        /// </summary>
        private (bool syncPriority, bool syncContact, string contactType) GetSyncSettings()
        {
            bool syncPriority = SyncPriorityCheckBox.IsChecked ?? false;
            bool syncContact = SyncContactCheckBox.IsChecked ?? false;
            string contactType = syncContact ? GetSelectedContactSyncType() : null;

            Logger.Info($"Sync settings - Priority: {syncPriority}, Contact: {syncContact}, ContactType: {contactType}");

            return (syncPriority, syncContact, contactType);
        }

        /// <summary>
        /// Priority counterpart of GetStatusMapping: keys are exact option names, values come from
        /// each row's selected item Tag, and rows without a usable selection get the keyword
        /// default.
        /// </summary>
        private Dictionary<string, ClashPriority> GetPriorityMapping()
        {
            var mapping = new Dictionary<string, ClashPriority>();

            try
            {
                if (_priorityOptions != null && _priorityOptions.Any())
                {
                    foreach (var priority in _priorityOptions)
                    {
                        // Find the ComboBox for this priority
                        var comboBox = FindComboBoxInPanel(PriorityMappingPanel, priority.Name);

                        if (comboBox != null && comboBox.SelectedItem is ComboBoxItem selectedItem)
                        {
                            // Get the ClashPriority from the Tag property
                            if (selectedItem.Tag is ClashPriority navisworksPriority)
                            {
                                mapping[priority.Name] = navisworksPriority;
                            }
                            else
                            {
                                Logger.Warn($"ComboBox for {priority.Name} has invalid Tag, using default");
                                mapping[priority.Name] = GetDefaultNavisworksPriorityForName(priority.Name);
                            }
                        }
                        else
                        {
                            Logger.Warn($"ComboBox not found or no selection for {priority.Name}, using default");
                            mapping[priority.Name] = GetDefaultNavisworksPriorityForName(priority.Name);
                        }
                    }

                    Logger.Debug($"Priority mapping created with {mapping.Count} entries: {string.Join(", ", mapping.Select(kvp => $"{kvp.Key}→{kvp.Value}"))}");
                }
                else
                {
                    // Fallback to hardcoded mapping
                    Logger.Warn("No priority options loaded, using default mappings");
                    // Built-in table used when no priority options exist; only these five exact
                    // names are mapped.
                    mapping["Critical"] = ClashPriority.High;
                    mapping["High"] = ClashPriority.High;
                    mapping["Moderate"] = ClashPriority.Medium;
                    mapping["Low"] = ClashPriority.Low;
                    mapping["Informational"] = ClashPriority.Low;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error creating priority mapping, using defaults");
                // As with the status mapping, entries added by the loop before an exception remain
                // alongside these defaults.
                mapping["Critical"] = ClashPriority.High;
                mapping["High"] = ClashPriority.High;
                mapping["Moderate"] = ClashPriority.Medium;
                mapping["Low"] = ClashPriority.Low;
                mapping["Informational"] = ClashPriority.Low;
            }

            return mapping;
        }

        /// <summary>
        /// The index order matches the combo items: 0 is High, 1 Medium, 2 Low. Any other index,
        /// including -1 for no selection, gives Low with a warning.
        /// </summary>
        private ClashPriority GetPriorityFromComboBoxIndex(int index)
        {
            switch (index)
            {
                case 0: return ClashPriority.High;
                case 1: return ClashPriority.Medium;
                case 2: return ClashPriority.Low;
                default:
                    Logger.Warn($"Invalid ComboBox index: {index}, defaulting to Low");
                    return ClashPriority.Low;
            }
        }

        /// <summary>
        /// Prefers the enum stored in the item's Tag, and falls back to the index only when the
        /// item is null or untagged.
        /// </summary>
        private ClashPriority GetPriorityFromComboBoxItem(ComboBoxItem item, int fallbackIndex)
        {
            if (item?.Tag is ClashPriority taggedPriority)
            {
                return taggedPriority;
            }

            return GetPriorityFromComboBoxIndex(fallbackIndex);
        }

        #endregion

        #region Browser Link Handler

        /// <summary>
        /// Handles clicks on the BrowserLinkText link to open the clash set in the browser
        /// </summary>
        private void BrowserLinkText_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Without an id there is no page to open; the click is only logged.
                if (string.IsNullOrEmpty(_clashSetId))
                {
                    Logger.Warn("Cannot open browser link - ClashSetId is null or empty");
                    return;
                }

                // Build the URL: {WebBaseUrl}/my/clash-sets/{clashSetId}
                var url = string.Format("{0}/my/clash-sets/{1}", IxlaZo.Shared.ApiEndpoints.WebBaseUrl, _clashSetId);
                Logger.Info($"Opening clash set in browser: {url}");

                // Open the URL in the default browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to launch is shown with the exception message instead of escaping from
                // the mouse handler.
                Logger.Error(ex, "Error opening browser link");
                System.Windows.MessageBox.Show(string.Format(LocalizationHelper.GetString("AnalyzedClashSummary_BrowserLinkError"), ex.Message), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

    }
}
