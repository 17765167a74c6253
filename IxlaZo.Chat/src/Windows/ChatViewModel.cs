/*
 * Keeps the chat window's visible state in step with the user's login, the server's conversation
 * list and the conversation the user has open. Login changes, from the Global object or the
 * constructor, reset the chat through InitializeChat. Changes on the session context are copied
 * into the bound collections on the UI dispatcher. Picking a conversation loads its messages from
 * Global.ApiClient, converts them into message objects for display and replaces the visible list.
 * Rename, pin and delete commands call the API first, then reload the list. Nearly every
 * collection change is queued on the captured dispatcher, so updates run one after another, in the
 * order they were queued.
 */
#region

using IxlaZo.Chat.Models;
using IxlaZo.Chat.Models.Messages;
using IxlaZo.Chat.Services;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using MdXaml;
using NLog;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ConversationalUI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Contexts;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

#endregion

namespace IxlaZo.Chat.Windows
{
    /// <summary>
    /// Bound view model for the chat window. Collections bound to the view are changed on the UI
    /// dispatcher, either directly when the caller already holds it or through BeginInvoke or
    /// InvokeAsync.
    /// </summary>
    public class ChatViewModel : ViewModelBase
    {
        /// <summary>
        /// Dispatcher captured at construction. Every queued update below runs on it, and each one
        /// first checks whether it is shutting down.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher;
        /// <summary>
        /// Readonly, so it can only be assigned in the constructor. It supplies the historical chat
        /// list, the selection and the session id that SessionContext_PropertyChanged copies into
        /// this view model.
        /// </summary>
        private readonly ISessionContext _sessionContext;
        /// <summary>
        /// Makes Activate and Deactivate safe to call more than once, so a handler is never added
        /// twice or removed when it was never added.
        /// </summary>
        private bool _eventHandlersAttached;
        private readonly Logger Logger;
        /// <summary>
        /// Title the user chose while no session id existed yet. It is saved by
        /// PersistPendingConversationTitleAsync once CurrentSessionId becomes non-blank, and
        /// cleared only after a successful save.
        /// </summary>
        private string _pendingConversationTitle;
        /// <summary>
        /// Re-entry guard so that overlapping triggers, the CurrentSessionId setter and
        /// UpdateConversationTitle, do not send the same pending rename twice.
        /// </summary>
        private bool _isPendingTitleSaveRunning;

        private ObservableCollection<MessageBase> _messages;
        /// <summary>
        /// True from the moment AddMessage or SyncMessages queues a change until that change has
        /// run on the dispatcher. SyncMessages skips while it is set, and AddMessage only logs it.
        /// </summary>
        private bool _isUpdatingMessages;

        /// <summary>
        /// Replacing the collection moves the CollectionChanged subscription to the new instance,
        /// so changes to a collection that has been replaced no longer re-raise Messages.
        /// </summary>
        public ObservableCollection<MessageBase> Messages
        {
            get => _messages;
            private set
            {
                if (_messages != value)
                {
                    if (_messages != null)
                    {
                        _messages.CollectionChanged -= Messages_CollectionChanged;
                    }

                    _messages = value;
                    RaisePropertyChanged("Messages");

                    if (_messages != null)
                    {
                        _messages.CollectionChanged += Messages_CollectionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Row picked in the history list. Setting it starts a load. CurrentConversation changes
        /// only once that load succeeds.
        /// </summary>
        private AIConversationSummary _selectedConversation;
        /// <summary>
        /// Summary whose messages are on screen. DeleteConversation compares it by reference, and
        /// RenameCurrentConversation reuses it when its SessionId matches CurrentSessionId.
        /// </summary>
        private AIConversationSummary CurrentConversation;

        private string _userFullName;
        private bool _isLoggedIn;

        public string UserFullName
        {
            get => _userFullName;
            set
            {
                try
                {
                    if (_userFullName != value)
                    {
                        Logger.Debug("Updating user full name from {OldName} to {NewName}", _userFullName, value);
                        _userFullName = value;
                        RaisePropertyChanged(nameof(UserFullName));
                        Logger.Trace("UserFullName property change completed successfully");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error updating user full name. Old value: {OldName}, New value: {NewName}",
                        _userFullName, value);
                }
            }
        }

        /// <summary>
        /// Each real change starts InitializeChat without awaiting it. InitializeChat catches and
        /// logs its own errors, so the setter returns before the chat has been reset.
        /// </summary>
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                try
                {
                    if (_isLoggedIn != value)
                    {
                        Logger.Info("Login state changing from {OldState} to {NewState}", _isLoggedIn, value);
                        _isLoggedIn = value;
                        RaisePropertyChanged(nameof(IsLoggedIn));

                        Logger.Trace("Starting chat initialization after login state change");
                        _ = InitializeChat();
                        Logger.Trace("Chat initialization initiated");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error updating login state. Old state: {OldState}, New state: {NewState}",
                        _isLoggedIn, value);
                }
            }
        }

        /// <summary>
        /// Sorted copy of the session context's list, rebuilt on the dispatcher whenever that list
        /// changes. It is not the same collection, so removing an item from it does not affect the
        /// session context.
        /// </summary>
        public ObservableCollection<AIConversationSummary> HistoricalChats { get; set; }
        public ICommand DeleteCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand TogglePinCommand { get; }
        public ICommand RenameCurrentConversationCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ToggleHistoryPanelCommand { get; }

        private ObservableCollection<SuggestedAction> _suggestions;

        public ObservableCollection<SuggestedAction> Suggestions
        {
            get => _suggestions;
            set
            {
                if (_suggestions != value)
                {
                    _suggestions = value;
                    RaisePropertyChanged("Suggestions");
                }
            }
        }

        /// <summary>
        /// Flips the panel rather than opening it. LoadConversationMessages calls it after a load,
        /// so a panel that was open closes, and one that was closed opens.
        /// </summary>
        public void ToggleHistoryPanel()
        {
            IsHistoricalChatListExpanded = !IsHistoricalChatListExpanded;
        }

        public void CloseHistoryPanel()
        {
            IsHistoricalChatListExpanded = false;
        }

        private string _conversationTitle;

        public string ConversationTitle
        {
            get => _conversationTitle;
            set
            {
                if (_conversationTitle != value)
                {
                    _conversationTitle = value;
                    RaisePropertyChanged("ConversationTitle");
                }
            }
        }

        private string _currentSessionId;

        /// <summary>
        /// Besides notifying, the setter saves a pending title once a real session id arrives. For
        /// example, a rename made on a new chat is held as pending, and it is sent to the server
        /// when the first reply sets this id.
        /// </summary>
        public string CurrentSessionId
        {
            get => _currentSessionId;
            set
            {
                if (_currentSessionId != value)
                {
                    _currentSessionId = value;
                    OnPropertyChanged(nameof(CurrentSessionId));
                    if (!string.IsNullOrWhiteSpace(_currentSessionId) && !string.IsNullOrWhiteSpace(_pendingConversationTitle))
                    {
                        _ = PersistPendingConversationTitleAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Built once, from Global.UserFullName, when the view model is created. InitializeChat
        /// replaces only its Avatar.
        /// </summary>
        public Author CurrentAuthor { get; set; } = new Author(Global.UserFullName);

        public Author AIChatAssistant { get; set; } = new Author("IxlaZo");

        /// <summary>
        /// Order matters. Collections and commands exist before IsLoggedIn is set, because that
        /// setter can start InitializeChat, which clears these collections. Activate runs last, so
        /// the Global handler cannot fire during construction.
        /// </summary>
        public ChatViewModel(System.Windows.Threading.Dispatcher uiDispatcher)
        {
            Logger = LogManager.GetCurrentClassLogger();
            Logger.Info("ChatViewModel constructor started.");

            // A null dispatcher is rejected at once, because every later UI update depends on it.
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher), "UI Dispatcher cannot be null.");

            Logger.Trace("Initializing collections");
            Suggestions = new ObservableCollection<SuggestedAction>();
            Messages = new ObservableCollection<MessageBase>();

            SelectedHistoricalChats = new ObservableCollection<AIConversationSummary>();
            HistoricalChats = new ObservableCollection<AIConversationSummary>();
            Logger.Trace("Collections initialized successfully");

            Logger.Debug("Setting up commands");
            try
            {
                ToggleHistoryPanelCommand = new RelayCommand(ToggleHistoryPanel);
                DeleteCommand = new RelayCommand<AIConversationSummary>(DeleteConversation);
                RenameCommand = new RelayCommand<AIConversationSummary>(RenameConversation);
                TogglePinCommand = new RelayCommand<AIConversationSummary>(ToggleConversationPin);
                RenameCurrentConversationCommand = new RelayCommand(RenameCurrentConversation);
                RefreshCommand = new RelayCommand(async () => await RefreshConversations());
                Logger.Trace("Commands initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize commands. Stack trace: {StackTrace}", ex.StackTrace);
                throw;
            }

            // Always true here, since the readonly field is not set before this point, so a new
            // SessionContext is created for every view model. A failure is logged and thrown
            // again, so construction fails.
            if (_sessionContext is null)
            {
                Logger.Debug("Creating new session context");
                try
                {
                    _sessionContext = new SessionContext();
                    Logger.Trace("Session context created successfully");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to create session context. Stack trace: {StackTrace}", ex.StackTrace);
                    throw;
                }
            }

            Logger.Trace("Setting up event handlers");
            try
            {
                // When Global.IsLoggedIn is false, this matches the field's default. The setter
                // then raises nothing and starts no InitializeChat.
                IsLoggedIn = Global.IsLoggedIn;
                Logger.Trace("Initial IsLoggedIn state set to: {IsLoggedIn}", IsLoggedIn);
                Activate();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to set up event handlers. Stack trace: {StackTrace}", ex.StackTrace);
                throw;
            }

            Logger.Info("ChatViewModel initialization completed successfully");
        }

        /// <summary>
        /// Subscribes to session-context changes, to Global login changes and to assembly
        /// resolution for the whole AppDomain. While these handlers are attached, those publishers
        /// keep this instance referenced.
        /// </summary>
        public void Activate()
        {
            if (_eventHandlersAttached)
                return;

            _sessionContext.PropertyChanged += SessionContext_PropertyChanged;
            Global.PropertyChanged += Global_PropertyChanged;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveMdXamlAssembly;
            _eventHandlersAttached = true;
            Logger.Trace("ChatViewModel event handlers attached");
        }

        /// <summary>
        /// Removes exactly the three handlers Activate added, and allows Activate to attach them
        /// again later.
        /// </summary>
        public void Deactivate()
        {
            if (!_eventHandlersAttached)
                return;

            _sessionContext.PropertyChanged -= SessionContext_PropertyChanged;
            Global.PropertyChanged -= Global_PropertyChanged;
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveMdXamlAssembly;
            _eventHandlersAttached = false;
            Logger.Trace("ChatViewModel event handlers detached");
        }

        /// <summary>
        /// Reacts only to IsLoggedIn. Other Global properties are logged and ignored. Forwarding
        /// the value through the setter means an unchanged value does not start a second
        /// initialization.
        /// </summary>
        private void Global_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Logger.Trace("Global property changed: {PropertyName}", e.PropertyName);
            try
            {
                if (e.PropertyName == nameof(Global.IsLoggedIn))
                {
                    Logger.Debug("Global.IsLoggedIn changed to {NewValue}", Global.IsLoggedIn);
                    IsLoggedIn = Global.IsLoggedIn;
                    Logger.Trace("IsLoggedIn property updated successfully");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error handling Global property change for {PropertyName}. Stack trace: {StackTrace}", e.PropertyName, ex.StackTrace);
            }
        }

        /// <summary>
        /// Resets the window to a new, empty conversation, then branches on Global.IsLoggedIn.
        /// Logged-in users get chat enabled and a reloaded history. Guests get chat disabled and
        /// empty history lists. Any exception is logged, not thrown, so callers that await it, such
        /// as DeleteConversation, carry on.
        /// </summary>
        public async Task InitializeChat()
        {
            Logger.Info("Starting chat initialization");
            try
            {
                // Clearing the session id and CurrentConversation means a later rename goes down
                // the pending-title path, until a new session id arrives.
                ConversationTitle = "New Conversation";
                CurrentSessionId = string.Empty;
                CurrentConversation = null;
                _pendingConversationTitle = null;
                Logger.Trace("Conversation state reset completed");

                Logger.Debug("Setting up avatars");
                try
                {
                    // A failed image load is logged, and initialization goes on without avatars.
                    CurrentAuthor.Avatar = new BitmapImage(new Uri("pack://application:,,,/IxlaZo.Chat;component/Resources/Images/user.png", UriKind.Absolute));
                    Logger.Trace("User avatar loaded successfully");

                    AIChatAssistant.Avatar = new BitmapImage(
                        new Uri("pack://application:,,,/IxlaZo.Chat;component/Resources/Images/lorlevan_logo.png", UriKind.RelativeOrAbsolute));
                    Logger.Trace("AI avatar loaded successfully");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to load avatars. Stack trace: {StackTrace}", ex.StackTrace);
                }

                // ClearSuggestions only queues its work, so the suggestions empty after this
                // method's synchronous steps.
                ClearSuggestions();
                var messageTimestamp = DateTime.Now;

                if (Global.IsLoggedIn)
                {
                    Logger.Info("Initializing chat for logged-in user: {UserName}", Global.UserFullName);
                    ChatEnabled = true;
                    UserFullName = Global.UserFullName ?? "";
                    UserFullName = Global.UserFullName ?? "";

                    // Uses the text before the first space. A name such as "Ada Lovelace" gives
                    // "Hello Ada!". A null name gives "User".
                    var firstName = Global.UserFullName?.Split(' ')[0] ?? "User";
                    string welcomeMessage = $"Hello {firstName}! How can I assist you today?";
                    // AddMessage queues the add on the dispatcher. When this method already runs
                    // on the UI thread, the Clear below runs at once, before that queued add, so
                    // the welcome message lands in the emptied list.
                    AddMessage(new TextMessage(AIChatAssistant, welcomeMessage, messageTimestamp));

                    if (_uiDispatcher.CheckAccess())
                    {
                        Messages.Clear();
                    }
                    else
                    {
                        await _uiDispatcher.InvokeAsync(() =>
                        {
                            Messages.Clear();
                        });
                    }

                    Logger.Debug("Loading historical chats (async)");
                    // Reloads the list on the session context. Its property-change notification
                    // then rebuilds HistoricalChats through SessionContext_PropertyChanged.
                    await _sessionContext.LoadHistoricalChats();
                    Logger.Trace("Historical chats loaded successfully");
                }
                else
                {
                    Logger.Info("Initializing chat for guest user");
                    UserFullName = "Not Logged In";
                    // Guests cannot chat. Both history lists are emptied below, because the
                    // session context's list is not reloaded for them.
                    ChatEnabled = false;

                    string welcomeMessage = $"Hello! How can I assist you today?";
                    AddMessage(new TextMessage(AIChatAssistant, welcomeMessage, messageTimestamp));

                    if (_uiDispatcher.CheckAccess())
                    {
                        Messages.Clear();
                        HistoricalChats.Clear();
                        SelectedHistoricalChats.Clear();
                    }
                    else
                    {
                        await _uiDispatcher.InvokeAsync(() =>
                        {
                            Messages.Clear();
                            HistoricalChats.Clear();
                            SelectedHistoricalChats.Clear();
                        });
                    }
                    Logger.Trace("Collections cleared successfully for guest user");
                }
                Logger.Info("Chat initialization completed successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during chat initialization. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }

        private void SessionContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Logger.Trace("SessionContext property changed: {PropertyName}", e.PropertyName);
            try
            {
                Logger.Debug("Queueing UI update via _uiDispatcher for property change: {PropertyName}", e.PropertyName);
                // BeginInvoke on a dispatcher that is shutting down never runs the action.
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in SessionContext_PropertyChanged. Skipping UI update.");
                    return;
                }

                // The handler returns as soon as the work is queued. The lambda reads the session
                // context's values when it runs, not when the event was raised.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        switch (e.PropertyName)
                        {
                            // Handles run one at a time in dispatcher order: a SessionContext
                            // change that arrives while an earlier update is pending is queued
                            // behind it.
                            case nameof(_sessionContext.SelectedHistoricalChats):
                                Logger.Debug("Processing SelectedHistoricalChats property change");
                                // SyncSelectedChats queues its own BeginInvoke, so the selected
                                // list is copied in a second dispatcher pass after this one.
                                SyncSelectedChats(_sessionContext.SelectedHistoricalChats);
                                break;
                            case nameof(_sessionContext.CurrentSessionId):
                                Logger.Debug("Processing CurrentSessionId property change to: {SessionId}", _sessionContext.CurrentSessionId);
                                // Goes through the setter, so a pending title is saved as soon as
                                // the session context reports a real id.
                                CurrentSessionId = _sessionContext.CurrentSessionId;
                                break;
                            case nameof(_sessionContext.HistoricalChats):
                                Logger.Debug("Processing HistoricalChats property change. Count: {Count}", _sessionContext.HistoricalChats?.Count ?? 0);
                                // The list is fully rebuilt, not merged. A null source list leaves
                                // HistoricalChats empty.
                                HistoricalChats.Clear();
                                if (_sessionContext.HistoricalChats != null)
                                {
                                    // Pinned chats come first, each group newest first. A null
                                    // Pinned counts as unpinned. Chats pinned at 09:00 (A) and
                                    // 10:00 (C), with B unpinned at 11:00, list as C, A, B.
                                    foreach (var chat in _sessionContext.HistoricalChats
                                        .OrderByDescending(c => c.Pinned == true)
                                        .ThenByDescending(c => c.CreatedTime))
                                    {
                                        // Written back onto the shared summary object. A later
                                        // rebuild then sees a Local kind and does not shift the
                                        // time again.
                                        if (chat.CreatedTime.Kind == DateTimeKind.Utc)
                                        {
                                            chat.CreatedTime = chat.CreatedTime.ToLocalTime();
                                        }
                                        HistoricalChats.Add(chat);
                                    }
                                }
                                break;
                        }
                        Logger.Trace("UI update completed for property: {PropertyName}", e.PropertyName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error in UI thread processing property change: {PropertyName}. Stack trace: {StackTrace}", e.PropertyName, ex.StackTrace);
                    }
                }));
                Logger.Trace("UI update queued for property: {PropertyName}", e.PropertyName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error queueing UI update for property: {PropertyName}. Stack trace: {StackTrace}", e.PropertyName, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reloads the session context's list and does not touch HistoricalChats directly. The
        /// rebuild arrives through SessionContext_PropertyChanged. Errors are logged, not thrown.
        /// </summary>
        private async Task RefreshConversations()
        {
            Logger.Info("Starting conversation refresh");
            try
            {
                await _sessionContext.LoadHistoricalChats();
                Logger.Info("Conversation refresh completed successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error refreshing conversations. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }

        /// <summary>
        /// A pending title, when present, wins over newTitle. If saving it succeeds, the method
        /// returns without applying newTitle, and RenameConversationAsync has already refreshed the
        /// list. If saving fails, or a save is already running, the pending title stays and
        /// newTitle is applied below.
        /// </summary>
        public async Task UpdateConversationTitle(string newTitle)
        {
            Logger.Info("Updating conversation title to: {NewTitle}", newTitle);
            try
            {
                if (!string.IsNullOrWhiteSpace(_pendingConversationTitle) &&
                    !string.IsNullOrWhiteSpace(CurrentSessionId))
                {
                    await PersistPendingConversationTitleAsync();
                    // The pending title is cleared only on a successful save, so a blank value
                    // here means the rename went through.
                    if (string.IsNullOrWhiteSpace(_pendingConversationTitle))
                    {
                        return;
                    }
                }

                // Only the header changes here. No rename is sent to the server.
                if (!string.IsNullOrEmpty(newTitle))
                {
                    ConversationTitle = newTitle;
                    Logger.Debug("Conversation title updated successfully");
                }
                else
                {
                    Logger.Warn("Attempted to update conversation title with empty or null value");
                }

                // Runs whether or not the title was applied, so the history list is always
                // reloaded on this path.
                await RefreshConversations();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating conversation title to: {NewTitle}", newTitle);
            }
        }

        /// <summary>
        /// Raised with the server's message list after ConvertMessages has run, so its UTC
        /// timestamps are already local. Hidden messages are still included.
        /// </summary>
        public event Action<List<Message>> ConversationLoaded;
        /// <summary>
        /// Raised with the loaded conversation's ClashSetId before the visible messages are
        /// replaced.
        /// </summary>
        public event Action<string> ConversationClashSetLoaded;
        /// <summary>
        /// Fetches SelectedConversation from the API, converts its messages, notifies listeners,
        /// then swaps the visible state in a single dispatcher call. A failed or empty response
        /// leaves the current screen as it is and only logs a warning.
        /// </summary>
        private async Task LoadConversationMessages(bool toggleHistoryPanel = true)
        {
            if (SelectedConversation is null)
            {
                Logger.Warn("Attempted to load conversation messages with null SelectedConversation");
                return;
            }

            Logger.Info("Loading conversation messages for session {SessionId}", SelectedConversation.SessionId);
            try
            {
                // Returns a tuple. Both isSuccess and a non-null conversation are needed before
                // anything on screen changes.
                var (conversation, isSuccess) = await Global.ApiClient.GetConversationBySessionAsync(SelectedConversation.SessionId);
                if (isSuccess && conversation is not null)
                {
                    Logger.Debug("Successfully retrieved conversation with {MessageCount} messages",
                        conversation.Messages?.Count ?? 0);
                    // Set before the UI swap, so DeleteConversation and RenameCurrentConversation
                    // see the newly opened conversation even before its messages are shown.
                    CurrentConversation = SelectedConversation;
                    // Runs on the calling thread, before the dispatcher call. Only the resulting
                    // list is handed to the UI lambda.
                    var messagesToLoad = ConvertMessages(conversation.Messages);
                    ConversationLoaded?.Invoke(conversation.Messages);
                    ConversationClashSetLoaded?.Invoke(conversation.ClashSetId);
                    // The continuation after the API await may not be on the UI thread, so the
                    // clearing, the header change and the adds are all done inside one
                    // InvokeAsync. Bindings never see a half-replaced conversation.
                    await _uiDispatcher.InvokeAsync(() =>
                    {
                        Logger.Trace("UI Thread: Starting batch update for LoadConversationMessages.");

                        if (Messages == null)
                        {
                            Messages = new ObservableCollection<MessageBase>();
                        }
                        Messages.Clear();
                        Logger.Trace("UI Thread: Messages collection cleared.");

                        ConversationTitle = conversation.Title;
                        // Through the setter, so a title that was pending is saved to this
                        // conversation once it has been loaded.
                        CurrentSessionId = conversation.SessionId;
                        Logger.Trace("UI Thread: ConversationTitle and CurrentSessionId updated.");

                        if (messagesToLoad != null)
                        {
                            Logger.Trace("UI Thread: Adding {Count} new messages.", messagesToLoad.Count);
                            foreach (var msg in messagesToLoad)
                            {
                                if (msg == null)
                                {
                                    Logger.Warn("UI Thread: Attempted to add a null message during batch load. Skipping.");
                                    continue;
                                }
                                Messages.Add(msg);
                            }
                            Logger.Trace("UI Thread: New messages added.");
                        }

                        if (Suggestions == null)
                        {
                            Suggestions = new ObservableCollection<SuggestedAction>();
                        }
                        Suggestions.Clear();
                        Logger.Trace("UI Thread: Suggestions collection cleared.");

                        // Callers pass false to keep the panel as it is. The default, used by the
                        // SelectedConversation setter, flips it.
                        if (toggleHistoryPanel)
                        {
                            Logger.Debug("UI Thread: Toggling history panel.");
                            ToggleHistoryPanel();
                        }

                        Logger.Trace("UI Thread: Batch update for LoadConversationMessages completed.");
                    });
                }
                else
                {
                    Logger.Warn("Failed to load conversation for session {SessionId}. Success: {Success}, Conversation null: {IsNull}",
                        SelectedConversation.SessionId, isSuccess, conversation is null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error loading conversation messages for session {SessionId}. Stack trace: {StackTrace}",
                    SelectedConversation.SessionId, ex.StackTrace);
            }
        }

        /// <summary>
        /// Maps server messages to display message types and returns them in the same order. Null
        /// input gives an empty list. Null and hidden entries are skipped. If an exception is
        /// thrown partway, the messages converted so far are still returned.
        /// </summary>
        private List<MessageBase> ConvertMessages(List<Message> apiMessages)
        {
            Logger.Debug("Converting {Count} API messages to UI messages", apiMessages?.Count ?? 0);
            var uiMessages = new List<MessageBase>();
            try
            {
                if (apiMessages is null)
                {
                    Logger.Debug("apiMessages is null in ConvertMessages, returning empty list.");
                    return uiMessages;
                }

                foreach (var apiMessage in apiMessages)
                {
                    if (apiMessage is null)
                    {
                        Logger.Warn("Encountered a null message in apiMessages list during conversion. Skipping.");
                        continue;
                    }

                    // Only the exact, case-sensitive sender "User" maps to the user. Any other
                    // sender, including null, is shown as the assistant.
                    var author = apiMessage.Sender == "User" ? CurrentAuthor : AIChatAssistant;
                    // Converted on the server object itself, before the hidden check, so hidden
                    // messages in the list passed to ConversationLoaded are converted too.
                    if (apiMessage.Timestamp.Kind == DateTimeKind.Utc)
                    {
                        apiMessage.Timestamp = apiMessage.Timestamp.ToLocalTime();
                    }
                    var timestamp = apiMessage.Timestamp;
                    if (apiMessage.IsHiddenMessage)
                    {
                        continue;
                    }

                    switch (apiMessage.MessageType)
                    {
                        case IxlaZo.Shared.Models.MessageType.Text:
                            // The markdown check comes before the sender check, so user and
                            // assistant text that looks like markdown both become MarkdownMessage,
                            // which keeps AdditionalMessage.
                            if (LorleVan.Shared.Helpers.General.LooksLikeMarkdown(apiMessage.Content))
                            {
                                uiMessages.Add(new MarkdownMessage(author, apiMessage.Content, apiMessage.AdditionalMessage, timestamp));
                            }
                            else
                            {
                                // Plain user text keeps AdditionalMessage. Plain assistant text
                                // uses TextMessage, which takes no AdditionalMessage.
                                uiMessages.Add(apiMessage.Sender == "User"
                                    ? new UserTextMessage(author, apiMessage.Content, apiMessage.AdditionalMessage, timestamp)
                                    : new TextMessage(author, apiMessage.Content, timestamp));
                            }
                            break;

                        case IxlaZo.Shared.Models.MessageType.Image:
                            uiMessages.Add(new ImageOnlyMessage(
                                author: author,
                                text: null,
                                additionalMessage: apiMessage.AdditionalMessage,
                                imagePath: apiMessage.ImageUrl,
                                timestamp: timestamp,
                                additionalDetails: apiMessage.AdditionalDetails));
                            break;

                        case IxlaZo.Shared.Models.MessageType.ImageWithComment:
                            uiMessages.Add(new ImageCommentMessage(
                                author: author,
                                userMessage: null,
                                imagePath: apiMessage.ImageUrl,
                                aiComment: apiMessage.Content,
                                additionalMessage: apiMessage.AdditionalMessage,
                                timestamp: timestamp,
                                additionalDetails: apiMessage.AdditionalDetails));
                            break;

                        default:
                            Logger.Warn("Unknown message type: {MessageType}, converting as text message",
                                apiMessage.MessageType);
                            // Unknown types still show as plain text with the assistant-or-user
                            // author, so no message is dropped.
                            uiMessages.Add(new TextMessage(author, apiMessage.Content, timestamp));
                            break;
                    }
                }
                Logger.Debug("Successfully converted {Count} messages", uiMessages.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error converting messages. Stack trace: {StackTrace}", ex.StackTrace);
            }
            return uiMessages;
        }


        /// <summary>
        /// Raises PropertyChanged for Messages on every collection change, so bindings on the
        /// property itself are updated as well as those watching the collection. Off the UI thread,
        /// the raise is queued on the dispatcher.
        /// </summary>
        private void Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_uiDispatcher.CheckAccess())
            {
                RaisePropertyChanged(nameof(Messages));
            }
            else
            {
                Logger.Warn("Messages_CollectionChanged was invoked on a non-UI thread. This is unexpected. Dispatching RaisePropertyChanged.");
                _uiDispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(nameof(Messages))));
            }
        }

        /// <summary>
        /// Replaces the visible messages with a copy of the source. The source is read when the
        /// queued work runs, not at call time. Unlike AddMessage, a call made while the flag is set
        /// is dropped, not queued.
        /// </summary>
        private void SyncMessages(ObservableCollection<MessageBase> sourceMessages)
        {
            if (_isUpdatingMessages)
            {
                Logger.Trace("Skipping message sync - update already in progress");
                return;
            }

            Logger.Debug("Syncing messages. Source message count: {Count}", sourceMessages?.Count ?? 0);
            try
            {
                _isUpdatingMessages = true;
                Logger.Debug("Queueing UI update via _uiDispatcher for message sync");
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in SyncMessages. Skipping UI update.");
                    _isUpdatingMessages = false;
                    return;
                }
                // The flag is cleared in the lambda's finally, so it stays set until the
                // replacement has actually run or failed.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Messages.Clear();
                        if (sourceMessages != null)
                        {
                            foreach (var message in sourceMessages)
                            {
                                Messages.Add(message);
                            }
                        }
                        Logger.Trace("Message sync completed in UI thread");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error in UI thread during message sync. Stack trace: {StackTrace}", ex.StackTrace);
                    }
                    finally
                    {
                        _isUpdatingMessages = false;
                    }
                }));
                Logger.Trace("UI update queued for message sync");
            }
            catch (Exception ex)
            {
                _isUpdatingMessages = false;
                Logger.Error(ex, "Error queueing UI update for message sync. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies the session context's selection into SelectedHistoricalChats on the dispatcher,
        /// clearing it first. A null source leaves it empty. There is no re-entry flag, so each
        /// call queues its own full copy.
        /// </summary>
        private void SyncSelectedChats(ObservableCollection<AIConversationSummary> sourceChats)
        {
            Logger.Debug("Syncing selected chats. Source chat count: {Count}", sourceChats?.Count ?? 0);
            try
            {
                Logger.Debug("Queueing UI update via _uiDispatcher for selected chats sync");
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in SyncSelectedChats. Skipping UI update.");
                    return;
                }
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SelectedHistoricalChats.Clear();
                        if (sourceChats != null)
                        {
                            foreach (var chat in sourceChats)
                            {
                                SelectedHistoricalChats.Add(chat);
                            }
                        }
                        Logger.Trace("Selected chats sync completed in UI thread");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error in UI thread during selected chats sync. Stack trace: {StackTrace}", ex.StackTrace);
                    }
                }));
                Logger.Trace("UI update queued for selected chats sync");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error queueing UI update for selected chats sync. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Appends one message on the dispatcher. Null messages are ignored. The method never
        /// blocks and never throws, and a failed add is logged as fatal.
        /// </summary>
        public void AddMessage(MessageBase message)
        {
            if (message == null)
            {
                Logger.Warn("Attempted to add null message");
                return;
            }
            // AddMessage shares _isUpdatingMessages with SyncMessages. While an earlier add or
            // sync is still queued on the dispatcher, this message is queued behind it, so quick
            // calls from the same thread keep their order.
            if (_isUpdatingMessages) // Check if an update is already in progress
            {
                Logger.Trace("Queueing message addition behind an update in progress (_isUpdatingMessages was true)");
            }

            Logger.Debug("Attempting to add message of type {MessageType}", message.GetType().Name);
            try
            {
                // Set before the shutdown check, and cleared on every exit, including the early
                // return below.
                _isUpdatingMessages = true; // Set flag
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in AddMessage. Skipping UI update.");
                    _isUpdatingMessages = false; // Reset if skipping
                    return;
                }
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (Messages == null)
                        {
                            Logger.Error("UI Thread: ViewModel's Messages collection is null. Re-initializing.");
                            Messages = new ObservableCollection<MessageBase>();
                            Messages.CollectionChanged += Messages_CollectionChanged; // Ensure event is wired
                        }
                        // Runs in dispatcher order, so messages passed to AddMessage from one
                        // thread appear in the order of the calls.
                        Messages.Add(message);
                    }
                    catch (Exception ex)
                    {
                        Logger.Fatal(ex, "UI Thread: CRITICAL ERROR adding message. Type: {MsgType}. Stack: {StackTrace}",
                                     message.GetType().Name, ex.StackTrace);
                    }
                    finally
                    {
                        _isUpdatingMessages = false; // Reset flag in UI thread
                    }
                }));
            }
            catch (Exception ex)
            {
                _isUpdatingMessages = false; // Reset flag if BeginInvoke itself fails
                Logger.Fatal(ex, "CRITICAL ERROR queueing UI update for message addition. Stack: {StackTrace}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces, rather than extends, the current suggestions with one entry for each string,
        /// all sharing one icon. A null list just clears them.
        /// </summary>
        public void AddSuggestions(List<string> suggestions)
        {
            Logger.Debug("Adding {Count} suggestions", suggestions?.Count ?? 0);
            try
            {
                // Loaded on the calling thread before the work is queued. If loading fails, the
                // suggestions are still added, with a null icon.
                ImageSource suggestionIcon = null;
                try
                {
                    suggestionIcon = new BitmapImage(new Uri("pack://application:,,,/IxlaZo.Chat;component/Resources/Images/question.png", UriKind.RelativeOrAbsolute));
                }
                catch (Exception imgEx)
                {
                    Logger.Error(imgEx, "Failed to load suggestion icon image.");
                }
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in AddSuggestions. Skipping UI update.");
                    return;
                }
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // Checked again inside the callback, because shutdown can begin between
                        // queuing and running.
                        if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                        {
                            Logger.Warn("UI Dispatcher is shutting down within AddSuggestions BeginInvoke. Skipping.");
                            return;
                        }

                        if (Suggestions == null)
                        {
                            Suggestions = new ObservableCollection<SuggestedAction>();
                        }

                        Suggestions.Clear(); // Clear existing before adding new

                        if (suggestions != null)
                        {
                            foreach (var suggestion in suggestions)
                            {
                                Suggestions.Add(new SuggestedAction(suggestion, suggestionIcon));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error in UI thread adding suggestions. Stack trace: {StackTrace}", ex.StackTrace);
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error queueing UI update for suggestions addition. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Empties Suggestions on the dispatcher, creating the collection if it is null. It skips
        /// the work if the dispatcher is shutting down, both at queue time and when the work runs.
        /// </summary>
        public void ClearSuggestions()
        {
            Logger.Trace("Clearing suggestions");
            try
            {
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in ClearSuggestions. Skipping UI update.");
                    return;
                }
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                        {
                            Logger.Warn("UI Dispatcher is shutting down within ClearSuggestions BeginInvoke. Skipping.");
                            return;
                        }

                        if (Suggestions == null)
                        {
                            Suggestions = new ObservableCollection<SuggestedAction>();
                        }
                        Suggestions.Clear();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error in UI thread clearing suggestions. Stack trace: {StackTrace}", ex.StackTrace);
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error queueing UI update for suggestions clear. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }


        /// <summary>
        /// Empties the visible messages on the dispatcher, creating the collection if it is null.
        /// Unlike AddMessage and SyncMessages, it ignores _isUpdatingMessages.
        /// </summary>
        public void ClearMessages()
        {
            Logger.Info("Clearing all messages");
            try
            {
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    Logger.Warn("_uiDispatcher is shutting down in ClearMessages. Skipping UI update.");
                    return;
                }
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                        {
                            Logger.Warn("UI Dispatcher is shutting down within ClearMessages BeginInvoke. Skipping.");
                            return;
                        }

                        if (Messages == null)
                        {
                            Messages = new ObservableCollection<MessageBase>();
                        }
                        Messages.Clear();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error in UI thread clearing messages. Stack trace: {StackTrace}", ex.StackTrace);
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error queueing UI update for messages clear. Stack trace: {StackTrace}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Renames the conversation on screen from the header command. Before a session exists, the
        /// title is only held as pending and shown. Otherwise the rename goes straight to the
        /// server.
        /// </summary>
        private async void RenameCurrentConversation()
        {
            // Whitespace is trimmed first, then surrounding quotes. A title of " "Trip plan" "
            // becomes Trip plan, and the same text returned from the prompt counts as unchanged.
            var currentTitle = ConversationTitle?.Trim().Trim('"');
            var newTitle = RenameConversationWindow.Prompt(currentTitle);
            if (string.IsNullOrWhiteSpace(newTitle) || string.Equals(newTitle, currentTitle, StringComparison.Ordinal))
            {
                return;
            }

            // No session id yet, so the name cannot be sent. It is kept and shown, then saved
            // later by the CurrentSessionId setter.
            if (string.IsNullOrWhiteSpace(CurrentSessionId))
            {
                _pendingConversationTitle = newTitle;
                ConversationTitle = newTitle;
                return;
            }

            // Prefers CurrentConversation, then the matching history row, then a minimal summary
            // holding only the id and old title. The rename then updates the object the history
            // list actually holds, when there is one.
            var conversation = CurrentConversation;
            if (conversation == null || !string.Equals(conversation.SessionId, CurrentSessionId, StringComparison.Ordinal))
            {
                conversation = HistoricalChats?.FirstOrDefault(item =>
                    string.Equals(item.SessionId, CurrentSessionId, StringComparison.Ordinal));

                if (conversation == null)
                {
                    conversation = new AIConversationSummary
                    {
                        SessionId = CurrentSessionId,
                        Title = currentTitle
                    };
                }

                CurrentConversation = conversation;
            }

            // Errors are caught inside RenameConversationAsync, so this async void method does not
            // throw.
            await RenameConversationAsync(conversation, newTitle);
        }

        /// <summary>
        /// Sends the pending title for the current session. It returns at once when a save is
        /// already running, when there is no pending title or when there is no session id. On
        /// failure the pending title is kept, so a later trigger can retry.
        /// </summary>
        private async Task PersistPendingConversationTitleAsync()
        {
            if (_isPendingTitleSaveRunning ||
                string.IsNullOrWhiteSpace(_pendingConversationTitle) ||
                string.IsNullOrWhiteSpace(CurrentSessionId))
            {
                return;
            }

            // Copied before the await, so the value sent is the one present when the save started.
            var titleToSave = _pendingConversationTitle;
            _isPendingTitleSaveRunning = true;
            try
            {
                // A throwaway summary. Only its id is used for the API call, and its Title is
                // overwritten with the new name on success.
                var conversation = new AIConversationSummary
                {
                    SessionId = CurrentSessionId,
                    Title = ConversationTitle
                };
                var success = await RenameConversationAsync(conversation, titleToSave);
                if (success)
                {
                    _pendingConversationTitle = null;
                }
            }
            finally
            {
                _isPendingTitleSaveRunning = false;
            }
        }

        /// <summary>
        /// Handles the history row's rename command. A null row, a blank answer or an unchanged
        /// name does nothing.
        /// </summary>
        private async void RenameConversation(AIConversationSummary conversation)
        {
            if (conversation == null)
            {
                return;
            }

            var currentTitle = conversation.Title?.Trim().Trim('"');
            // The prompt shows the stored title as it is, but the comparison below uses the
            // trimmed, unquoted form.
            var newTitle = RenameConversationWindow.Prompt(conversation.Title);
            if (string.IsNullOrWhiteSpace(newTitle) || string.Equals(newTitle, currentTitle, StringComparison.Ordinal))
            {
                return;
            }

            await RenameConversationAsync(conversation, newTitle);
        }

        /// <summary>
        /// Returns true only when the server accepted the rename. Before that it checks for a
        /// summary, a session id and a non-blank title. On success it updates the summary and, for
        /// the open session, the header, then reloads the list. Exceptions return false.
        /// </summary>
        private async Task<bool> RenameConversationAsync(AIConversationSummary conversation, string newTitle)
        {
            if (conversation == null || string.IsNullOrWhiteSpace(conversation.SessionId) || string.IsNullOrWhiteSpace(newTitle))
            {
                return false;
            }

            Logger.Info("Renaming conversation {SessionId}", conversation.SessionId);
            try
            {
                // Local state changes only after the server confirms, so a refused rename leaves
                // every title as it was.
                var success = await Global.ApiClient.RenameConversationAsync(conversation.SessionId, newTitle);
                if (!success)
                {
                    Logger.Warn("Rename failed for conversation {SessionId}", conversation.SessionId);
                    return false;
                }

                conversation.Title = newTitle;
                // Ordinal comparison, so session ids that differ only in case count as different
                // conversations.
                if (string.Equals(CurrentSessionId, conversation.SessionId, StringComparison.Ordinal))
                {
                    ConversationTitle = newTitle;
                }

                // Rebuilds HistoricalChats, sorted, from the server's reply through the session
                // context.
                await RefreshConversations();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error renaming conversation {SessionId}", conversation.SessionId);
                return false;
            }
        }

        /// <summary>
        /// Flips a conversation's pin on the server, then locally, then reloads the list so it is
        /// sorted again. Nothing changes when the server refuses.
        /// </summary>
        private async void ToggleConversationPin(AIConversationSummary conversation)
        {
            if (conversation == null || string.IsNullOrWhiteSpace(conversation.SessionId))
            {
                return;
            }

            // A null Pinned counts as unpinned, so toggling it pins the conversation.
            var target = !((conversation.Pinned ?? false));
            Logger.Info("Setting conversation {SessionId} pinned={Pinned}", conversation.SessionId, target);
            try
            {
                var success = await Global.ApiClient.SetConversationPinnedAsync(conversation.SessionId, target);
                if (!success)
                {
                    Logger.Warn("Pin update failed for conversation {SessionId}", conversation.SessionId);
                    return;
                }

                // Applied only after the server accepts, so the local flag never gets ahead of the
                // server.
                Shared.Assistant.ConversationPinState.Apply(conversation, target);
                await RefreshConversations();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error setting conversation pin for session {SessionId}", conversation.SessionId);
            }
        }

        /// <summary>
        /// Deletes the session on the server, drops it from the session context's list, reloads
        /// that list, and resets the chat when the deleted conversation was open. Errors are
        /// logged, not thrown.
        /// </summary>
        private async void DeleteConversation(AIConversationSummary conversation)
        {
            if (conversation == null)
            {
                Logger.Warn("Attempted to delete null conversation");
                return;
            }

            Logger.Info("Deleting conversation {SessionId}", conversation.SessionId);
            try
            {
                await Global.ApiClient.DeleteUserSessionAsync(conversation.SessionId);

                // Removing the item from the session context's list is done on the UI thread, by
                // calling directly or through InvokeAsync.
                var historicalChats = _sessionContext.HistoricalChats;
                if (historicalChats != null)
                {
                    if (_uiDispatcher.CheckAccess())
                    {
                        historicalChats.Remove(conversation);
                    }
                    else
                    {
                        await _uiDispatcher.InvokeAsync(() => historicalChats.Remove(conversation));
                    }
                }
                else
                {
                    _sessionContext.HistoricalChats?.Remove(conversation);
                }

                // The reload then reaches HistoricalChats through SessionContext_PropertyChanged.
                await _sessionContext.LoadHistoricalChats();

                // Reference comparison, so the reset happens only when the deleted object is the
                // very summary that was loaded.
                if (CurrentConversation == conversation)
                {
                    await InitializeChat();
                }

                Logger.Info("Successfully deleted conversation {SessionId}", conversation.SessionId);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error deleting conversation {SessionId}", conversation.SessionId);
            }
        }

        /// <summary>
        /// AssemblyResolve handler for the whole AppDomain. On any request it loads the three DLLs
        /// found in an MdXaml folder next to this assembly, skipping those already loaded. It
        /// returns the one whose simple name begins the requested name, or null, which leaves the
        /// request unresolved by this handler.
        /// </summary>
        private Assembly ResolveMdXamlAssembly(object sender, ResolveEventArgs args)
        {
            // Location of this view model's own assembly, so the folder is found relative to the
            // chat library rather than the process.
            var assemblyPath = Path.GetDirectoryName(typeof(ChatViewModel).Assembly.Location);
            var mdXamlDir = Path.Combine(assemblyPath, "MdXaml");

            // Later matches overwrite earlier ones. A request for "MdXaml.Plugins, Version=..."
            // first matches MdXaml, then MdXaml.Plugins, and the Plugins assembly is returned. A
            // request for "MdXaml, ..." matches only MdXaml.
            var dllNames = new[] { "MdXaml.dll", "MdXaml.Plugins.dll", "ICSharpCode.AvalonEdit.dll" };
            Assembly loadedAssembly = null;

            foreach (var dllName in dllNames)
            {
                var dllPath = Path.Combine(mdXamlDir, dllName);
                var assemblyNameWithoutExtension = Path.GetFileNameWithoutExtension(dllName);

                // Check if the assembly is already in the AppDomain
                var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                {
                    try
                    {
                        return string.Equals(a.GetName().Name, assemblyNameWithoutExtension, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { return false; }
                });
                var isAlreadyLoaded = alreadyLoaded != null;

                // An assembly already in the AppDomain is not reloaded, but it is returned when it
                // is the one requested.
                if (!isAlreadyLoaded && File.Exists(dllPath))
                {
                    try
                    {
                        Logger.Info($"AssemblyResolve: Loading '{dllPath}'");
                        var assembly = Assembly.LoadFrom(dllPath);
                        // Prefix test against the loaded assembly's simple name, the text before
                        // the first comma of FullName.
                        if (args.Name.StartsWith(assembly.FullName.Split(',')[0], StringComparison.OrdinalIgnoreCase))
                        {
                            // This is the assembly we were asked for
                            loadedAssembly = assembly;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Failed to load assembly from '{dllPath}'");
                    }
                }
                else if (isAlreadyLoaded)
                {
                    Logger.Trace($"Assembly '{assemblyNameWithoutExtension}' is already loaded.");
                    // Same prefix rule as for new loads, using the file name without its
                    // extension.
                    if (args.Name.StartsWith(assemblyNameWithoutExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        loadedAssembly = alreadyLoaded;
                    }
                }
            }
            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }

            Logger.Warn($"AssemblyResolve: None of the required DLLs were loaded from '{mdXamlDir}'.");
            return null;
        }

        /// <summary>
        /// Filled only by SyncSelectedChats and cleared for guests. The setter is private, so
        /// bindings keep the same instance.
        /// </summary>
        public ObservableCollection<AIConversationSummary> SelectedHistoricalChats { get; private set; }

        /// <summary>
        /// A changed value starts LoadConversationMessages without awaiting it. Setting the same
        /// summary again does not reload it.
        /// </summary>
        public AIConversationSummary SelectedConversation
        {
            get => _selectedConversation;
            set
            {
                if (_selectedConversation != value)
                {
                    _selectedConversation = value;
                    RaisePropertyChanged(nameof(SelectedConversation));
                    _ = LoadConversationMessages().ConfigureAwait(false);
                }
            }
        }

        private bool _isHistoricalChatListExpanded;
        /// <summary>
        /// Toggled by ToggleHistoryPanel, forced to false by CloseHistoryPanel, and flipped after a
        /// conversation loads.
        /// </summary>
        public bool IsHistoricalChatListExpanded
        {
            get => _isHistoricalChatListExpanded;
            set
            {
                if (_isHistoricalChatListExpanded != value)
                {
                    _isHistoricalChatListExpanded = value;
                    RaisePropertyChanged(nameof(IsHistoricalChatListExpanded));
                }
            }
        }

        private bool _chatEnabled = false;
        /// <summary>
        /// Set true for logged-in users and false for guests by InitializeChat.
        /// </summary>
        public bool ChatEnabled
        {
            get => _chatEnabled;
            set
            {
                if (_chatEnabled != value)
                {
                    _chatEnabled = value;
                    RaisePropertyChanged(nameof(ChatEnabled));
                }
            }
        }
    }

}
