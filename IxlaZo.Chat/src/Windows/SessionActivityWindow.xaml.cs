/*
 * Shows a session's full activity timeline as a filterable list that can grow. The constructor
 * builds all entries once from the session, offers type and source filters from the kinds and
 * sources the presenter reports for that history, then draws the first slice. Each filter change
 * or "earlier" click asks the presenter again for a slice of the stored entries, resetting or
 * extending the row limit, and each entry is flattened into localized display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorleVan.Shared.Localization;
using IxlaZo.Shared.Models;
using IxlaZo.Shared.Services;

namespace IxlaZo.Chat.Windows
{
    /// <summary>
    /// Modal browser for the full persisted activity timeline of a session.
    /// </summary>
    public partial class SessionActivityWindow : Window
    {
        /// <summary>
        /// Built once in the constructor; every refresh reads from this list.
        /// </summary>
        private readonly List<SessionActivityEntry> _activity;
        /// <summary>
        /// Row limit passed to the presenter: 100 after construction or a filter change, plus 100
        /// per "earlier" click, so two clicks ask for 300.
        /// </summary>
        private int _visibleLimit = 100;
        /// <summary>
        /// _kind and _source hold the selected filter values; null means the "all" option.
        /// </summary>
        private string _kind;
        private string _source;
        /// <summary>
        /// Makes Filter_SelectionChanged return early while the constructor sets the initial
        /// selections, so the list is filled once by the constructor's own RefreshActivity call.
        /// </summary>
        private bool _initializing = true;

        public SessionActivityWindow(CoordinationSessionDto session)
        {
            InitializeComponent();

            // A null session still opens, with the generic title and an empty history.
            titleText.Text = session?.Title ?? L("SessionActivity_Title");
            _activity = session == null
                ? new List<SessionActivityEntry>()
                : CoordinationSessionActivityPresenter.Build(session);

            // The filter options come from this call with no kind or source, so they stay the same
            // whatever is picked later.
            var initialWindow = CoordinationSessionActivityPresenter.Window(_activity, null, null, 100);
            typeFilter.ItemsSource = BuildTypeOptions(initialWindow.ObservedKinds);
            sourceFilter.ItemsSource = BuildSourceOptions(initialWindow.ObservedSources);
            // Index 0 is the null-valued "all" entry that each options list starts with.
            typeFilter.SelectedIndex = 0;
            sourceFilter.SelectedIndex = 0;

            _initializing = false;
            RefreshActivity();
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing)
                return;

            _kind = (typeFilter.SelectedItem as FilterOption)?.Value;
            _source = (sourceFilter.SelectedItem as FilterOption)?.Value;
            // A new filter starts again from 100 rows instead of keeping an expanded limit.
            _visibleLimit = 100;
            RefreshActivity();
        }

        private void ShowEarlier_Click(object sender, RoutedEventArgs e)
        {
            _visibleLimit += 100;
            RefreshActivity();
        }

        private void RefreshActivity()
        {
            var result = CoordinationSessionActivityPresenter.Window(_activity, _kind, _source, _visibleLimit);

            activityList.ItemsSource = result.Entries.Select(ToDisplayRow).ToList();
            earlierButton.Visibility = result.HasEarlier ? Visibility.Visible : Visibility.Collapsed;
            // The empty message shows whenever the returned slice has no entries, independent of
            // the earlier button.
            emptyText.Visibility = result.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static List<FilterOption> BuildTypeOptions(IEnumerable<string> kinds)
        {
            var options = new List<FilterOption> { new FilterOption(null, L("SessionActivity_AllActivity")) };
            options.AddRange(kinds.Select(kind => new FilterOption(kind, KindLabel(kind))));
            return options;
        }

        private static List<FilterOption> BuildSourceOptions(IEnumerable<string> sources)
        {
            var options = new List<FilterOption> { new FilterOption(null, L("SessionActivity_AllSources")) };
            options.AddRange(sources.Select(source => new FilterOption(source, SourceLabel(source))));
            return options;
        }

        private static DisplayRow ToDisplayRow(SessionActivityEntry entry)
        {
            var source = SourceLabel(entry.Source);
            // Entries made via the assistant append the via label to the source, or use it alone
            // when the source has no label, as with unrecognised sources.
            if (entry.ViaAssistant)
                source = string.IsNullOrWhiteSpace(source) ? L("SessionActivity_ViaWise") : source + " · " + L("SessionActivity_ViaWise");

            // Timestamps show in local time with the current culture's short date and time
            // pattern; a clash number renders as "#" plus the number, and no clash leaves Clash
            // null.
            return new DisplayRow
            {
                When = entry.Timestamp.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                Type = KindLabel(entry.Kind),
                Performer = PerformerLabel(entry),
                Clash = entry.ClashNumber == null ? null : "#" + entry.ClashNumber.Value
                    .ToString(CultureInfo.CurrentCulture),
                Details = DetailLabel(entry),
                Source = source
            };
        }

        /// <summary>
        /// A former member is labelled as such even when a name is stored; otherwise the name wins,
        /// then System entries get the system label and everything else the unknown-actor label.
        /// </summary>
        private static string PerformerLabel(SessionActivityEntry entry)
        {
            if (entry.IsFormerMember)
                return L("SessionActivity_FormerMember");
            if (!string.IsNullOrWhiteSpace(entry.PerformerName))
                return entry.PerformerName;
            return entry.Source == "System"
                ? L("SessionActivity_SourceSystem")
                : L("SessionActivity_UnknownActor");
        }

        /// <summary>
        /// Kinds without a case here, such as Note and Decision, show their raw text.
        /// </summary>
        private static string DetailLabel(SessionActivityEntry entry)
        {
            if (entry.Kind == "Started")
                return L("SessionActivity_SessionStarted");
            if (entry.Kind == "Ended")
                return L("SessionActivity_SessionEnded");
            if (entry.Kind == "Review")
                return L("SessionActivity_MarkedReviewed");
            if (entry.Kind == "Annotation")
                return AnnotationActionLabel(entry.AnnotationAction) + ": " + (entry.AnnotationTitle ?? string.Empty);
            // Blank values print as an em dash, so a Status change from nothing to Done reads as
            // the Status label, a colon, "—", an arrow and "Done".
            if (entry.Kind == "Change")
                return FieldLabel(entry.Field) + ": " + Value(entry.FromValue) + " → " + Value(entry.ToValue);
            if (entry.Kind == "ActionItem")
            {
                // Text, optional owner, optional due date and the done or open state are joined
                // with " · "; the owner and due strings are format patterns filled with the owner
                // and a day-and-short-month date.
                var parts = new List<string> { entry.Text ?? string.Empty };
                if (!string.IsNullOrWhiteSpace(entry.Owner))
                    parts.Add(string.Format(CultureInfo.CurrentCulture, L("SessionActivity_Owner"), entry.Owner));
                if (entry.DueAt.HasValue)
                    parts.Add(string.Format(CultureInfo.CurrentCulture, L("SessionActivity_Due"),
                        entry.DueAt.Value.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture)));
                parts.Add(L(entry.IsDone ? "SessionActivity_Completed" : "SessionActivity_Open"));
                return string.Join(" · ", parts);
            }
            return entry.Text;
        }

        private static string KindLabel(string kind)
        {
            if (kind == "Lifecycle")
                return L("SessionActivity_TypeLifecycle");
            if (kind == "Started")
                return L("SessionActivity_TypeStarted");
            if (kind == "Ended")
                return L("SessionActivity_TypeEnded");
            if (kind == "Review")
                return L("SessionActivity_TypeReview");
            if (kind == "Note")
                return L("SessionActivity_TypeNote");
            if (kind == "Annotation")
                return L("SessionActivity_TypeAnnotation");
            if (kind == "Change")
                return L("SessionActivity_TypeChange");
            if (kind == "Decision")
                return L("SessionActivity_TypeDecision");
            if (kind == "ActionItem")
                return L("SessionActivity_TypeActionItem");
            // Unrecognised kinds fall back to the window title string.
            return L("SessionActivity_Title");
        }

        private static string SourceLabel(string source)
        {
            if (source == "Web")
                return L("SessionActivity_SourceWeb");
            if (source == "Navisworks")
                return L("SessionActivity_SourceNavisworks");
            if (source == "Guest")
                return L("SessionActivity_SourceGuest");
            // Unrecognised sources yield null, which ToDisplayRow treats as having no source
            // label.
            return source == "System" ? L("SessionActivity_SourceSystem") : null;
        }

        private static string AnnotationActionLabel(string action)
        {
            if (action == "Added")
                return L("SessionActivity_AnnotationAdded");
            if (action == "Edited")
                return L("SessionActivity_AnnotationEdited");
            if (action == "Resolved")
                return L("SessionActivity_AnnotationResolved");
            if (action == "Deleted")
                return L("SessionActivity_AnnotationDeleted");
            return action;
        }

        private static string FieldLabel(string field)
        {
            // Only these seven field names have localized keys, formed as SessionActivity_Field
            // plus the name; any other field shows its raw name.
            if (new[] { "Status", "Priority", "Contact", "MatchedRule", "DueDate", "Title", "Closed" }.Contains(field))
                return L("SessionActivity_Field" + field);
            return field;
        }

        private static string Value(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }

        private static string L(string key)
        {
            return LocalizationHelper.GetString(key);
        }

        /// <summary>
        /// Pairs a filter value with its shown label; a null value stands for the "all" choice.
        /// </summary>
        private sealed class FilterOption
        {
            public FilterOption(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; }
            public string Label { get; }
        }

        /// <summary>
        /// One row of strings that ToDisplayRow has already localized and formatted.
        /// </summary>
        private sealed class DisplayRow
        {
            public string When { get; set; }
            public string Type { get; set; }
            public string Performer { get; set; }
            public string Clash { get; set; }
            public string Details { get; set; }
            public string Source { get; set; }
        }
    }
}
