using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared;
using LorleVan.Shared.Services;
using NLog;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// The rows of a title session with their original and generated titles. Opened modeless by
    /// Title Update (RunAsync generates, then the reviewer applies) and by the batch title run
    /// (ReviewBatchAsync: the rows are generated; Apply finishes the batch, closing cancels it).
    /// </summary>
    public partial class TitleReviewWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly TitleReviewPresenter _presenter;
        private readonly bool _applyImmediately;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private TaskCompletionSource<ClashUpdateService.ApplyOutcome> _batch;
        private bool _busy;

        public TitleReviewWindow(TitleGenerationSession session, ClashUpdateService service, ClashUpdateService.TitleRunSettings settings, bool showApply, bool applyImmediately)
        {
            InitializeComponent();
            Title += ApiEndpoints.NonProdTitleSuffix;
            _presenter = new TitleReviewPresenter(session, service, settings, showApply);
            _applyImmediately = applyImmediately;
            RowsGrid.ItemsSource = session.Rows;
            ApplyButton.Visibility = showApply ? Visibility.Visible : Visibility.Collapsed;
            // Counts and buttons follow the rows as generation, edits and ticks change them.
            foreach (var row in session.Rows) row.PropertyChanged += (s, e) => QueueRefresh();
            session.Rows.CollectionChanged += (s, e) => { foreach (TitleReviewRow row in e.NewItems ?? new TitleReviewRow[0]) row.PropertyChanged += (r, a) => QueueRefresh(); QueueRefresh(); };
            Refresh();
        }

        private bool _refreshQueued;

        /// <summary>Many row changes in a burst cost one refresh.</summary>
        private void QueueRefresh()
        {
            if (_refreshQueued) return;
            _refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() => { _refreshQueued = false; Refresh(); }));
        }

        /// <summary>Generates the titles of the selected tests into the session; without a review step they are applied at once.</summary>
        public async Task RunAsync(List<ClashTest> tests)
        {
            await RunBusyAsync(() => _presenter.GenerateAsync(tests, _stop.Token));
        }

        /// <summary>Shows the generated rows; the apply outcome when the reviewer applies, null when the window is closed or the batch stopped.</summary>
        public Task<ClashUpdateService.ApplyOutcome> ReviewBatchAsync(CancellationToken token)
        {
            _batch = new TaskCompletionSource<ClashUpdateService.ApplyOutcome>();
            token.Register(() => Dispatcher.BeginInvoke(new Action(Close)));
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);
            Show();
            return _batch.Task;
        }

        private async Task RunBusyAsync(Func<Task> work)
        {
            _busy = true; Refresh();
            try { await work(); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Error(ex, "Title review step failed");
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _busy = false; Refresh(); }
        }

        private void Refresh()
        {
            SummaryText.Text = _presenter.Summary;
            Progress.Visibility = StopButton.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            ApplyButton.IsEnabled = !_busy && _presenter.CanApply;
            RestoreButton.IsEnabled = !_busy && _presenter.CanRestore && _batch == null;
            AcceptButton.IsEnabled = RejectButton.IsEnabled = RegenerateButton.IsEnabled = !_busy;
        }

        private List<TitleReviewRow> SelectedRows => RowsGrid.SelectedItems.OfType<TitleReviewRow>().ToList();

        private void Accept_Click(object sender, RoutedEventArgs e) { _presenter.SetAccepted(SelectedRows, true); Refresh(); }

        private void Reject_Click(object sender, RoutedEventArgs e) { _presenter.Reject(SelectedRows); Refresh(); }

        private async void Regenerate_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows;
            if (rows.Count > 0) await RunBusyAsync(() => _presenter.RegenerateAsync(rows, _stop.Token));
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            RowsGrid.CommitEdit();
            await RunBusyAsync(_presenter.ApplyAsync);
            // A batch ends with its apply; a standalone review stays open so the result can be seen or restored.
            if (_batch != null && _applyImmediately && _presenter.LastApply != null) { _batch.TrySetResult(_presenter.LastApply); Close(); }
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Put back the original titles of the clashes this review renamed?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await RunBusyAsync(_presenter.RestoreAsync);
        }

        private void Stop_Click(object sender, RoutedEventArgs e) => _stop.Cancel();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            _stop.Cancel();
            _batch?.TrySetResult(null);
            base.OnClosed(e);
        }
    }
}
