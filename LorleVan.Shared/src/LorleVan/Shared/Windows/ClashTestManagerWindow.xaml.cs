/*
 * Connects the manager's controls to ClashTestManagerPresenter, always against the active
 * Navisworks document. When the window loads, it fills the test list, type list and saved sets and
 * shows a new-test draft. The editor fields are read back into a draft only on Save. The other
 * buttons act on the ticked rows. Each action catches its exceptions and hands them to Report. A
 * run goes through a ClashTestRunQueuePresenter held in _queue and yields to the dispatcher
 * between tests.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using IxlaZo.Shared;
using LorleVan.Shared.Services;
using NLog;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Lists, creates, edits, copies, deletes and runs native clash tests. Manage opens on the
    /// (scoped) list; Create opens straight on a new test.
    /// </summary>
    public partial class ClashTestManagerWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ClashTestManagerPresenter _presenter;
        /// <summary>
        /// The draft shown in the editor. Save builds on its Clone, and this field changes only
        /// through ShowDraft, so a failed save leaves the edit in place.
        /// </summary>
        private ClashTestDefinitionDraft _draft;
        /// <summary>
        /// Non-null only while Run_Click is running; it blocks a second run and gives Stop a queue
        /// to signal.
        /// </summary>
        private ClashTestRunQueuePresenter _queue;

        public ClashTestManagerWindow() : this(null) { }

        public ClashTestManagerWindow(ClashTestManagerOptions options)
        {
            LorleVan.Shared.Settings.LanguageSettings.InitializeLanguage();
            InitializeComponent();
            Title += ApiEndpoints.NonProdTitleSuffix;
            _presenter = new ClashTestManagerPresenter(options);
            // The initial ticks from the options are applied once the window has loaded; Reload
            // reports its own errors.
            Loaded += (s, e) => Reload(_presenter.Options.InitiallySelectedTestIds);
        }

        /// <summary>
        /// Throws when no document is open, so every handler's catch reports that case instead of
        /// checking for null.
        /// </summary>
        private static Document Doc => Autodesk.Navisworks.Api.Application.ActiveDocument
            ?? throw new InvalidOperationException(LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_NoActiveDocument"));

        private void Reload(System.Collections.Generic.IEnumerable<Guid> selected)
        {
            try
            {
                _presenter.Load(Doc);
                ShowTests(selected);
                TypeBox.ItemsSource = _presenter.TestTypes;
                SetABox.ItemsSource = SetBBox.ItemsSource = _presenter.SavedSets;
                // A draft already being edited survives reloads; only the first load creates the
                // new-test draft.
                if (_draft == null) ShowDraft(_presenter.NewDraft(), null);
                if (_presenter.Options.Mode == ClashTestManagerMode.Create) NameBox.Focus();
            }
            catch (Exception ex) { Report(ex); }
        }

        private void ShowTests(System.Collections.Generic.IEnumerable<Guid> selected)
        {
            SelectionView.SetTests(_presenter.ToRows());
            // Rows keep their Guid as text, so ids are compared as strings ignoring case; rows are
            // only ticked here, never unticked.
            var ticked = new System.Collections.Generic.HashSet<string>((selected ?? Enumerable.Empty<Guid>()).Select(id => id.ToString()), StringComparer.OrdinalIgnoreCase);
            foreach (var row in SelectionView.Presenter.AllRows) if (ticked.Contains(row.Guid)) row.IsSelected = true;
        }

        /// <summary>
        /// Guid.Parse expects row Guids in the form ToRows writes them.
        /// </summary>
        private Guid[] Chosen => SelectionView.SelectedTests.Select(t => Guid.Parse(t.Guid)).ToArray();

        private void ShowDraft(ClashTestDefinitionDraft draft, string header)
        {
            _draft = draft;
            EditorBox.Header = header ?? "New clash test";
            NameBox.Text = draft.Name;
            TypeBox.SelectedItem = draft.TestTypeKey;
            ToleranceBox.Text = ClashTestTolerancePresentation.Format(draft.ToleranceMeters);
            SetABox.SelectedItem = _presenter.SavedSets.FirstOrDefault(s => s.Id == draft.SetAId);
            SetBBox.SelectedItem = _presenter.SavedSets.FirstOrDefault(s => s.Id == draft.SetBId);
            SelfBox.IsChecked = draft.SelfIntersect;
            // A test whose selections cannot be edited locks set A and the self-intersect box; set
            // B is also locked while self-intersect is set.
            SetABox.IsEnabled = SelfBox.IsEnabled = draft.CanEditSelections;
            SetBBox.IsEnabled = draft.CanEditSelections && !draft.SelfIntersect;
            SelectionNote.Text = draft.CanEditSelections ? string.Empty : "This test's selections are kept as they are; only its name, type and tolerance change here.";
        }

        /// <summary>
        /// A null draft counts as editable, since only an explicit false disables set B.
        /// </summary>
        private void Self_Changed(object sender, RoutedEventArgs e) => SetBBox.IsEnabled = _draft?.CanEditSelections != false && SelfBox.IsChecked != true;

        private void New_Click(object sender, RoutedEventArgs e) => ShowDraft(_presenter.NewDraft(), null);

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var ids = Chosen;
            if (ids.Length != 1) { StatusText.Text = "Tick one test to edit."; return; }
            var test = _presenter.Tests.FirstOrDefault(t => t.Id == ids[0]);
            if (test != null) ShowDraft(test.CreateDraft(), "Edit " + test.Name);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A comma is accepted as the decimal separator, so "1,5" parses as 1.5; unparsable
                // text becomes NaN and is passed on to the presenter rather than rejected here.
                if (!double.TryParse(ToleranceBox.Text?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var tolerance)) tolerance = double.NaN;
                var draft = _draft.Clone();
                draft.Name = NameBox.Text;
                draft.TestTypeKey = TypeBox.SelectedItem as string;
                draft.ToleranceMeters = tolerance;
                draft.SetAId = (SetABox.SelectedItem as ClashTestSavedSetOption)?.Id;
                draft.SelfIntersect = SelfBox.IsChecked == true;
                // A self-intersecting test keeps no set B, whatever the box still shows.
                draft.SetBId = draft.SelfIntersect ? null : (SetBBox.SelectedItem as ClashTestSavedSetOption)?.Id;
                var saved = _presenter.Save(Doc, draft);
                ShowDraft(saved.CreateDraft(), "Edit " + saved.Name);
                ShowTests(new[] { saved.Id });
                StatusText.Text = "Saved '" + saved.Name + "'.";
            }
            catch (Exception ex) { Report(ex); }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies are made one at a time; if one throws, the copies already made stay
                // saved, but the list is not refreshed.
                var copies = Chosen.Select(id => _presenter.Copy(Doc, id).Id).ToList();
                ShowTests(copies);
                StatusText.Text = copies.Count + " test(s) copied.";
            }
            catch (Exception ex) { Report(ex); }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var ids = Chosen;
            if (ids.Length == 0 || MessageBox.Show(this, "Delete " + ids.Length + " clash test(s) and their results?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                StatusText.Text = _presenter.Delete(Doc, ids) + " test(s) deleted.";
                ShowTests(null);
                // If the test open in the editor was deleted, the editor falls back to a new
                // draft.
                if (_draft?.Id != null && ids.Contains(_draft.Id.Value)) ShowDraft(_presenter.NewDraft(), null);
            }
            catch (Exception ex) { Report(ex); }
        }

        /// <summary>Runs the ticked tests one by one, yielding between them so Stop and the window stay responsive.</summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            var ids = Chosen;
            // Nothing ticked, or a run already going (_queue set), ignores the click.
            if (ids.Length == 0 || _queue != null) return;
            _queue = _presenter.StartRun(ids);
            RunButton.IsEnabled = false; StopButton.IsEnabled = true;
            try
            {
                var doc = Doc;
                do
                {
                    // The count is shown before RunNext starts the test, so with 0 of 3 completed
                    // it reads "Running 1 of 3".
                    StatusText.Text = $"Running {_queue.CompletedCount + 1} of {_queue.TotalCount}…";
                    // Yielding at Background priority lets pending input, such as a Stop click, be
                    // handled before the next test blocks the UI thread.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                } while (_presenter.RunNext(doc, _queue));
                // Missing and failed outcomes both add their Error text to the summary.
                var failures = _queue.Outcomes.Where(o => o.Kind != ClashTestRunOutcomeKind.Succeeded).Select(o => o.Error);
                StatusText.Text = $"{_queue.SucceededCount} run, {_queue.FailedCount} failed" + (_queue.WasStopped ? ", stopped" : string.Empty) + ". " + string.Join(" ", failures);
                ShowTests(ids);
            }
            catch (Exception ex) { Report(ex); }
            finally { _queue = null; RunButton.IsEnabled = true; StopButton.IsEnabled = false; }
        }

        /// <summary>
        /// Only asks the queue to stop; the test already running finishes first.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e) => _queue?.RequestStop();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Report(Exception ex)
        {
            // Every caught failure is logged and also shown both in the status line and in a
            // message box.
            Logger.Error(ex, "Clash test manager action failed");
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
