/*
 * Turns clicks, key presses and picks in the chat pane into events for its host, and does no
 * server work itself. Bind sets a ConversationPresenter as DataContext and watches its Items so
 * that new entries scroll into view. Most buttons go through OnAction, which reads each button's
 * Tag to choose the event and takes the button's DataContext as the item. Combo boxes and the date
 * picker go through OnCardField, OnBulkField and OnDueDate, which raise a change only when a real
 * pick was made. Dictation keeps its state in _dictation and _dictationStart, so the same button
 * press starts, cancels or stops it depending on which of the two is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Localization;
using NLog;

namespace IxlaZo.Chat.Windows.Assistant
{
    /// <summary>
    /// The assistant chat: shows the presenter's items and the composer, and tells the host (MainWindow)
    /// what the user asked for through its events; the host does the work and updates the items.
    /// </summary>
    public partial class AssistantChatView : UserControl
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by Bind. SendComposer reads IsBusy from it to drop a send while a turn is running.
        /// </summary>
        private ConversationPresenter _presenter;
        private ILocalSpeechService _speech;
        /// <summary>
        /// Holds the running dictation session, and only after Start has returned. It is cleared
        /// before stopping, and the button stays disabled until EndDictation runs.
        /// </summary>
        private StreamingTranscriptionSession _dictation;
        /// <summary>
        /// Non-null only while StartSessionAsync is awaited, and a press in that window cancels it.
        /// The finally in ToggleDictation sets it back to null whatever the outcome.
        /// </summary>
        private CancellationTokenSource _dictationStart;

        /// <summary>
        /// Every event is raised from a UI handler through ?.Invoke, so a request that no host has
        /// subscribed to is simply dropped.
        /// </summary>
        public event Action<string> SendRequested;
        public event Action ScreenshotRequested;
        public event Action<string> ImageViewRequested;
        public event Action<CardAttachmentItem> CardAttachmentViewRequested;
        public event Action<ChoiceOption> ChoiceSelected;
        public event Action ScopeClearRequested;
        public event Action EndSessionRequested;
        public event Action SessionDetailsRequested;
        public event Action ScopePickerRequested;
        public event Action<ClashSetPickerItem> ClashSetPickerRefreshRequested;
        public event Action<ClashSetPickerRow> ClashSetPicked;
        public event Action ClashSetPickerGeneralSelected;
        public event Action<ClashSetPickerRow> PickerMatrixOpenRequested;
        public event Action<ClashSetPickerRow> PickerCreateMatrixRequested;
        public event Action IncludeSelectionChanged;
        public event Action<ClashCardItem> CardShowRequested;
        public event Action<ClashCardItem> CardOpenWebRequested;
        public event Action<ClashCardItem> CardTitleSaveRequested;
        public event Action<ClashCardItem> CardAiRenameRequested;
        public event Action<ClashCardItem> CardCaptureRequested;
        public event Action<ClashCardListItem> CardsSelectAllRequested;
        public event Action<ClashCardListItem> CardsSaveFilteredRequested;
        public event Action<ClashCardListItem> CardsLoadMoreRequested;
        public event Action<ClashCardListItem> CardsShowAllRequested;
        public event Action<ClashCardListItem> CardsRefreshRequested;
        public event Action<ClashCardListItem> BulkSelectionCleared;
        public event Action<WorkflowFieldChange> WorkflowFieldChanged;
        public event Action<BulkFieldChange> BulkFieldChanged;
        public event Action<CommentAdd> AddCommentRequested;
        public event Action<AnalysisLockToggleRequest> AnalysisLockToggleRequested;
        public event Action<CloseToggleRequest> CloseToggleRequested;

        public AssistantChatView()
        {
            InitializeComponent();
        }

        /// <summary>Whether the turns carry the model selection (the composer's toggle).</summary>
        public bool IncludeSelection => includeSelection.IsChecked == true;

        public static string Localize(string key) => LocalizationHelper.GetString(key);

        /// <summary>
        /// Every dictation text goes through T, which passes its key together with an English
        /// fallback text.
        /// </summary>
        private static string T(string key, string fallback) => AssistantDisplayStrings.Get(key, fallback);

        public void Bind(ConversationPresenter presenter)
        {
            // Detaching from the previous presenter first stops a rebind from leaving two handlers
            // that both scroll on each new item.
            if (_presenter != null) _presenter.Items.CollectionChanged -= OnItemsChanged;
            _presenter = presenter;
            DataContext = presenter;
            // The presenter must not be null: this subscription reads its Items.
            presenter.Items.CollectionChanged += OnItemsChanged;
        }

        public void SetLocalSpeechService(ILocalSpeechService speech) => _speech = speech;

        /// <summary>
        /// ApplicationIdle priority defers the focus call until pending layout and rendering have
        /// run, so the composer is ready to take focus.
        /// </summary>
        public void FocusComposerWhenReady() =>
            Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(composer)), DispatcherPriority.ApplicationIdle);

        public void PrefillComposer(string text)
        {
            composer.Text = text ?? "";
            // Puts the caret after the prefilled text so that typing continues from the end; a
            // null text becomes empty.
            composer.CaretIndex = composer.Text.Length;
            FocusComposerWhenReady();
        }

        public void ShowInlineError(string message)
        {
            errorText.Text = message;
            // A null or empty message hides the bar. SendComposer and DismissError pass null to
            // clear it.
            errorBar.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>focused: the chat is scoped to one clash set, which the chip's × clears.</summary>
        public void SetScopeChip(string text, bool focused)
        {
            scopeChip.Content = text;
            scopeClear.Visibility = focused ? Visibility.Visible : Visibility.Collapsed;
        }

        public void UpdateSelectionChip(string text) => selectionChip.Text = text;

        // New items land at the bottom; keep them in view.
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add scrolls; removes, replaces and resets leave the position alone. Background
            // priority lets the new item be laid out before ScrollToEnd measures the extent.
            if (e.Action == NotifyCollectionChangedAction.Add)
                Dispatcher.BeginInvoke(new Action(scroller.ScrollToEnd), DispatcherPriority.Background);
        }

        private void OnComposerKey(object sender, KeyEventArgs e)
        {
            // Enter sends; Shift+Enter starts a new line.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // Marking the key handled stops it from being processed further as text input.
                e.Handled = true;
                SendComposer();
            }
        }

        private void SendComposer()
        {
            // Because the text is trimmed, whitespace-only input counts as empty and is not sent,
            // and the host receives the trimmed text.
            var text = composer.Text.Trim();
            // One turn at a time: the host ignores a send while the presenter is busy anyway.
            if (text.Length == 0 || _presenter?.IsBusy == true) return;
            // The composer is cleared and the error bar hidden only when a send actually goes out,
            // so a blocked send keeps what was typed.
            composer.Clear();
            ShowInlineError(null);
            SendRequested?.Invoke(text);
        }

        private void OnIncludeSelection(object sender, RoutedEventArgs e) => IncludeSelectionChanged?.Invoke();

        /// <summary>Every button of the view: its Tag names what was asked, its DataContext is the item it belongs to.</summary>
        private void OnAction(object sender, RoutedEventArgs e)
        {
            // Casts the sender to FrameworkElement and its Tag to string. A Tag that no case
            // matches falls through the switch and does nothing.
            var element = (FrameworkElement)sender;
            var item = element.DataContext;
            var card = item as ClashCardItem;
            var list = item as ClashCardListItem;
            var row = item as ClashSetPickerRow;
            // Only the Bulk cases read this. Outside a card list it is an empty list, and those
            // cases then raise nothing.
            var selected = list?.Cards.Where(c => c.IsSelected).ToList() ?? new List<ClashCardItem>();
            switch ((string)element.Tag)
            {
                // The DataContext is passed as the text, so a Send button whose DataContext is not
                // a string raises SendRequested with null.
                case "Send": SendRequested?.Invoke(item as string); break;
                case "SendComposer": SendComposer(); break;
                case "Screenshot": ScreenshotRequested?.Invoke(); break;
                case "Dictate": ToggleDictation(); break;
                case "DismissError": ShowInlineError(null); break;
                case "ViewImage": ImageViewRequested?.Invoke(item as string); break;
                case "Choice": ChoiceSelected?.Invoke((ChoiceOption)item); break;
                case "ScopePicker": ScopePickerRequested?.Invoke(); break;
                case "ScopeClear": ScopeClearRequested?.Invoke(); break;
                case "EndSession": EndSessionRequested?.Invoke(); break;
                case "SessionDetails": SessionDetailsRequested?.Invoke(); break;
                case "PickerRefresh": ClashSetPickerRefreshRequested?.Invoke((ClashSetPickerItem)item); break;
                case "PickSet": ClashSetPicked?.Invoke(row); break;
                case "PickGeneral": ClashSetPickerGeneralSelected?.Invoke(); break;
                case "PickerMatrix": PickerMatrixOpenRequested?.Invoke(row); break;
                case "PickerCreateMatrix": PickerCreateMatrixRequested?.Invoke(row); break;
                case "CardShow": CardShowRequested?.Invoke(card); break;
                case "CardWeb": CardOpenWebRequested?.Invoke(card); break;
                case "CardCapture": CardCaptureRequested?.Invoke(card); break;
                case "CardAiRename": CardAiRenameRequested?.Invoke(card); break;
                // Starting and cancelling a title edit change only the card's own edit state;
                // saving the title is the part that goes to the host.
                case "CardTitleEdit": card.BeginTitleEdit(); break;
                case "CardTitleCancel": card.CancelTitleEdit(); break;
                case "CardTitleSave": CardTitleSaveRequested?.Invoke(card); break;
                case "CardRestoreRule": WorkflowFieldChanged?.Invoke(new WorkflowFieldChange { Card = card, Field = "restoreRuleValues" }); break;
                case "CardComment":
                    // The comment box is the first TextBox among the button's siblings in its
                    // parent Panel. Blank text raises nothing, and the box is cleared only after
                    // the request is raised.
                    var box = ((Panel)element.Parent).Children.OfType<TextBox>().First();
                    if (string.IsNullOrWhiteSpace(box.Text)) break;
                    AddCommentRequested?.Invoke(new CommentAdd { Card = card, Text = box.Text.Trim() });
                    box.Clear();
                    break;
                // The boxes show the card's state; the host changes it once the server agrees.
                case "CardLock":
                    // SetCurrentValue puts the box back to the card's current state without
                    // replacing its binding, and the request asks for the opposite state. For
                    // example, on an unlocked card (UserModified false) the box returns to
                    // unchecked and the request carries TargetLocked = true.
                    element.SetCurrentValue(CheckBox.IsCheckedProperty, card.UserModified);
                    AnalysisLockToggleRequested?.Invoke(new AnalysisLockToggleRequest { Cards = { card }, TargetLocked = !card.UserModified });
                    break;
                case "CardClose":
                    // Works like the lock box: the box keeps IsClosed, and TargetClosed asks for
                    // the reverse.
                    element.SetCurrentValue(CheckBox.IsCheckedProperty, card.IsClosed);
                    CloseToggleRequested?.Invoke(new CloseToggleRequest { Cards = { card }, TargetClosed = !card.IsClosed });
                    break;
                case "Attachment": CardAttachmentViewRequested?.Invoke((CardAttachmentItem)item); break;
                case "CardsSelectAll": CardsSelectAllRequested?.Invoke(list); break;
                case "CardsShowAll": CardsShowAllRequested?.Invoke(list); break;
                case "CardsSaveFiltered": CardsSaveFilteredRequested?.Invoke(list); break;
                case "CardsRefresh": CardsRefreshRequested?.Invoke(list); break;
                case "CardsLoadMore": CardsLoadMoreRequested?.Invoke(list); break;
                case "BulkClear": BulkSelectionCleared?.Invoke(list); break;
                case "BulkLock":
                case "BulkUnlock":
                    // Both tags share this branch, and the target comes from the tag name:
                    // BulkLock asks for TargetLocked = true and BulkUnlock for false. It applies
                    // only to the checked cards, and nothing is raised when none are checked.
                    if (selected.Count > 0) AnalysisLockToggleRequested?.Invoke(new AnalysisLockToggleRequest { Cards = selected, TargetLocked = (string)element.Tag == "BulkLock" });
                    break;
                case "BulkClose":
                case "BulkReopen":
                    if (selected.Count > 0) CloseToggleRequested?.Invoke(new CloseToggleRequest { Cards = selected, TargetClosed = (string)element.Tag == "BulkClose" });
                    break;
            }
        }

        /// <summary>A card's status, priority, contact or rule box; only a pick that differs from the card is a change (not the box showing the card's value).</summary>
        private void OnCardField(object sender, SelectionChangedEventArgs e)
        {
            var box = (ComboBox)sender;
            // An empty AddedItems means the selection was cleared, which is not a change.
            if (!(box.DataContext is ClashCardItem card) || e.AddedItems.Count == 0) return;
            var change = new WorkflowFieldChange { Card = card, Field = (string)box.Tag };
            // Only the first added item is used.
            var picked = e.AddedItems[0];
            switch (change.Field)
            {
                // Options are compared by Id. Picking status option 3 when RecommendedStatus.Id is
                // 3 returns without an event. With no recommendation, ?.Id is null and any pick
                // counts as a change. A Tag outside these four raises the change with every option
                // left null.
                case "status": if (((WorkflowOptionDto)picked).Id == card.RecommendedStatus?.Id) return; change.Option = (WorkflowOptionDto)picked; break;
                case "priority": if (((WorkflowOptionDto)picked).Id == card.RecommendedPriority?.Id) return; change.Option = (WorkflowOptionDto)picked; break;
                case "contact": if (((ContactOptionDto)picked).Id == card.RecommendedContact?.Id) return; change.Contact = (ContactOptionDto)picked; break;
                case "rule": if (((RuleOptionDto)picked).Id == card.MatchedRuleId) return; change.Rule = (RuleOptionDto)picked; break;
            }
            WorkflowFieldChanged?.Invoke(change);
        }

        private void OnDueDate(object sender, SelectionChangedEventArgs e)
        {
            var picker = (DatePicker)sender;
            // Compares calendar dates only, after converting the card's DueDate to local time, so
            // a due date of 23:00 UTC can fall on the next local day. A cleared picker raises
            // nothing. The new value is the picked date at midnight, carrying the local offset
            // that the DateTimeOffset constructor applies.
            if (!(picker.DataContext is ClashCardItem card) || picker.SelectedDate == null || card.DueDate?.LocalDateTime.Date == picker.SelectedDate.Value.Date) return;
            WorkflowFieldChanged?.Invoke(new WorkflowFieldChange { Card = card, Field = "dueDate", DueDate = new DateTimeOffset(picker.SelectedDate.Value.Date) });
        }

        /// <summary>A value set on every checked card of the list; the box then empties again for the next pick.</summary>
        private void OnBulkField(object sender, SelectionChangedEventArgs e)
        {
            var box = (ComboBox)sender;
            if (!(box.DataContext is ClashCardListItem list) || box.SelectedItem == null) return;
            var picked = box.SelectedItem;
            // Setting SelectedIndex to -1 raises SelectionChanged again, but that second call
            // finds SelectedItem null and returns at the guard. Because the reset comes before the
            // checked-card test, the box empties even when no card is checked.
            box.SelectedIndex = -1;
            if (!list.Cards.Any(c => c.IsSelected)) return;
            // The as casts leave null whichever of Option or Contact does not match the pick's
            // type.
            BulkFieldChanged?.Invoke(new BulkFieldChange { List = list, Field = (string)box.Tag, Option = picked as WorkflowOptionDto, Contact = picked as ContactOptionDto });
        }

        private void OnLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Handled stops the Hyperlink's own navigation. The shell opens the absolute URI with
            // its default handler, and a failure is only logged.
            e.Handled = true;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); }
            catch (Exception ex) { Logger.Warn(ex, "Could not open {Url}", e.Uri); }
        }

        /// <summary>
        /// MdXaml is loaded from its own folder by ChatViewModel's assembly resolver, which is in place
        /// once the chat has started; so the viewer is made when a message shows, not when this view is parsed.
        /// </summary>
        private void OnMarkdownHostLoaded(object sender, RoutedEventArgs e)
        {
            var host = (ContentControl)sender;
            // Loaded can fire again when the host re-enters the visual tree; this check keeps the
            // first viewer instead of building a new one.
            if (host.Content != null) return;
            var viewer = new MdXaml.MarkdownScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // The binding path is read from the host's Tag and resolved against the inherited
            // DataContext. Vertical scrolling is disabled on the viewer, so the chat's own
            // scroller does the scrolling.
            viewer.SetBinding(MdXaml.MarkdownScrollViewer.MarkdownProperty, new Binding((string)host.Tag));
            host.Content = viewer;
        }

        /// <summary>Dictate starts a local transcription session; pressing again stops it. Text goes into the composer as it is heard.</summary>
        private async void ToggleDictation()
        {
            // Stopping clears _dictation and disables the button before the await, so no press can
            // act until EndDictation re-enables it. The session is disposed even if StopAsync
            // throws.
            if (_dictation != null)
            {
                var session = _dictation;
                _dictation = null;
                micButton.IsEnabled = false;
                try { await session.StopAsync(); }
                catch (Exception ex) { Logger.Warn(ex, "Dictation did not stop cleanly"); }
                finally { session.Dispose(); EndDictation(); }
                return;
            }
            // Cancel signals the token that was passed to StartSessionAsync. A start that then
            // ends in OperationCanceledException resets the button without showing any error.
            if (_dictationStart != null)
            {
                // Still preparing (model download, server start): pressing again cancels.
                _dictationStart.Cancel();
                return;
            }
            // Until SetLocalSpeechService has supplied a service, pressing the button does
            // nothing.
            if (_speech == null) return;
            _dictationStart = new CancellationTokenSource();
            // While preparing, the button reads Cancel; once listening, it reads Stop;
            // EndDictation restores Dictate.
            micButton.Content = T("Assistant_View_DictationCancel", "Cancel");
            ShowDictationStatus(T("Assistant_View_DictationPreparing", "Preparing dictation…"));
            StreamingTranscriptionSession started = null;
            try
            {
                // The first dictation downloads the speech model; its percentage is shown.
                var progress = new Progress<LocalTranscriptionProgress>(p => ShowDictationStatus(
                    T("Assistant_View_DictationPreparing", "Preparing dictation…") + (p.Percent.HasValue ? " " + p.Percent + " %" : "")));
                // The Progress object is created on the UI thread and posts its reports back to
                // it, so the status can be set directly. A report of 42 shows "Preparing
                // dictation… 42 %", and a report without a percentage shows the bare text.
                started = await _speech.StartSessionAsync(progress, null, _dictationStart.Token);
                // Text chunks are marshalled to the UI thread, and a space is added between them
                // unless the composer is empty or already ends in a space. For example, "move the"
                // followed by "pipe" becomes "move the pipe".
                started.TextAvailable += (s, text) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    composer.Text = composer.Text.Length == 0 || composer.Text.EndsWith(" ") ? composer.Text + text : composer.Text + " " + text;
                    composer.CaretIndex = composer.Text.Length;
                }));
                started.Failed += (s, f) => Dispatcher.BeginInvoke(new Action(() => ShowInlineError(DictationError(f.Failure))));
                started.Start();
                // The session is stored only after Start succeeds. If Start throws, the catch
                // disposes the session instead.
                _dictation = started;
                micButton.Content = T("Assistant_View_DictationStop", "Stop");
                ShowDictationStatus(T("Assistant_View_DictationListening", "Listening…"));
            }
            catch (OperationCanceledException)
            {
                // A cancelled start ends silently. Any other failure is also logged and shows a
                // message, worded by the failure kind when the exception is a
                // LocalTranscriptionException.
                started?.Dispose();
                EndDictation();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Dictation could not start");
                started?.Dispose();
                EndDictation();
                ShowInlineError(ex is LocalTranscriptionException lte ? DictationError(lte.Failure) : T("Assistant_View_DictationFailed", "Dictation could not start."));
            }
            finally
            {
                // Cleared on every outcome, so the next press begins a new start instead of
                // cancelling.
                _dictationStart = null;
            }
        }

        private void EndDictation()
        {
            micButton.Content = T("Assistant_View_Dictate", "Dictate");
            micButton.IsEnabled = true;
            ShowDictationStatus(null);
        }

        private void ShowDictationStatus(string text)
        {
            dictationStatus.Text = text;
            // Null hides the status line; an empty string keeps it visible.
            dictationStatus.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string DictationError(LocalTranscriptionFailure failure)
        {
            // AccessDenied and Capture get their own microphone texts; every other failure kind
            // shares the transcription text.
            switch (failure)
            {
                case LocalTranscriptionFailure.AccessDenied: return T("Assistant_View_MicrophoneDenied", "Windows denied access to the microphone. Allow it under Privacy settings, then try again.");
                case LocalTranscriptionFailure.Capture: return T("Assistant_View_MicrophoneFailed", "The microphone could not be used. Check that one is connected.");
                default: return T("Assistant_View_TranscriptionFailed", "Part of the dictation could not be transcribed.");
            }
        }
    }
}
