/*
 * Hosts the Navisworks ribbon plug-in. The attributes declare the tab and its commands, the
 * constructor wires process-wide hooks, and ExecuteCommand sends each command ID to a window, a
 * browser page, a settings reset or a view operation. The constructor sets up assembly resolution,
 * unhandled-exception logging, the factory and callback slots on the shared Global object, a
 * periodic modification-sync timer, the startup update check and the startup session. Most
 * commands are gated in this order: no held Run & Publish operation, then a signed-in session,
 * then a feature entitlement evaluated synchronously. Static fields hold the single Search Sets
 * and Run & Publish windows, the timer and the update coordinators.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using LorleVan.Shared.Windows;
using IxlaZo.Shared;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NLog;
using System.Collections.Generic;
using LorleVan.Shared.Navisworks;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Localization;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;

using AutoUpdaterDotNET;
using LorleVan.Shared;
using System.Reflection;
using IxlaZo.Chat.Services;
using System.Threading.Tasks;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using LorleVan.LocalAi.Models;
using LorleVan.LocalAi.Providers;
using LorleVan.LocalAi.Sidecar;
using LorleVan.LocalAi.Storage;
// The reset command clears the shared library's settings, which hold everything the plug-in keeps.
using Properties = LorleVan.Shared.Properties;

namespace IxlaZo
{
    // Every command ID declared below has a matching case in ExecuteCommand, and the host passes
    // the ID as the command name. If an ID is renamed here but not in the switch, the click falls
    // to the default branch and is only logged. CallCanExecute is either HasActiveDocument or
    // NoActiveDocument. The view commands under Panel_3 use ActiveDocument directly, and they are
    // declared with HasActiveDocument.
    [Plugin("LorleVan", "co.velsaro", DisplayName = "LorleVan", ToolTip = "AI-powered clash coordination and management for Navisworks")]
    [Strings("LorleVan.co.velsaro.name")]    
    [RibbonLayout("RibbonLayout.xaml")]
    [RibbonTab("ID_Tab_1", DisplayName = "IxlaZo")]
    [Command("ID_Tab_1_Panel_1_Button_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, CanToggle = true, LoadForCanExecute = true, Shortcut = "Alt+3")]
    [Command("ID_Tab_1_Panel_1_Button_2", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, LoadForCanExecute = true, Shortcut = "Alt+1", DisplayName = "AI Models")]
    [Command("ID_Tab_1_Panel_1_Button_3", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true)]
    [Command("ID_Tab_1_Panel_Settings_Button_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Coordination Setup", ToolTip = "Connect a coordination matrix and configure federated model sources.")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_0", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, LoadForCanExecute = true, Shortcut = "Alt+5", DisplayName = "Clash Workspace", ToolTip = "Open the clash list and Wise assistant workspace.")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_2", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, Shortcut = "Alt+9", DisplayName = "Publish Clashes")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_3", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, Shortcut = "Alt+0", DisplayName = "Update Clashes")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_4", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Sync Clashes")]
    [Command("ID_Tab_1_Panel_Web_Button_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, LoadForCanExecute = true, DisplayName = "Dashboard")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_5", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Group Clashes")]
    [Command("ID_Tab_1_Panel_ClashManagement_SplitButton_SetsTests", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Sets & tests", ToolTip = "Open Search Sets or Clash Test Manager.")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_6", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Sets and Clashes", ToolTip = "Build search sets from object properties and create clash tests from them.")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_7", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Clash Tests", ToolTip = "Create, edit, run, and group Navisworks clash tests.")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_9", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Publish Context Models", ToolTip = "Publish reusable models to the Models library and attach them to a clashset.")]
    [Command("ID_Tab_1_Panel_ClashManagement_Button_8", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, LoadForCanExecute = true, DisplayName = "Run and Publish", ToolTip = "Run clash tests, group and name results, then publish several clashsets.")]
    [Command("ID_Tab_1_Panel_4_Button_0", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, LoadForCanExecute = true, DisplayName = "Help")]
    [Command("ID_Tab_1_Panel_4_Button_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, LoadForCanExecute = true, Shortcut = "Alt+6")]
    [Command("ID_Tab_1_Panel_5_Button_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, Shortcut = "Alt+7")]
    [Command("ID_Tab_1_Panel_2_SplitButton_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, Shortcut = "Alt+5")]
    [Command("ID_Tab_1_Panel_2_SplitButton_2", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.NoActiveDocument, Shortcut = "Alt+5")]
    [Command("ID_Tab_1_Panel_3_Button_1", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, Shortcut = "Alt+4")]
    [Command("ID_Tab_1_Panel_3_Button_2", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, Shortcut = "Alt+5")]
    [Command("ID_Tab_1_Panel_3_Button_3", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, Shortcut = "Alt+6")]
    [Command("ID_Tab_1_Panel_3_Button_4", CallCanExecute = Autodesk.Navisworks.Api.Plugins.CallCanExecute.HasActiveDocument, Shortcut = "Alt+7")]
    public class MainApplication : CommandHandlerPlugin
    {
        // NLog logger named after this class. It is shared by all instances and by the static
        // helpers below.
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Set by ShowLoginAsync to the login window it last showed. This is either the shared
        // Global.LoginView or a new one.
        private LoginView loginView;
        // Holds the one modeless Search Sets window. The window's Closed handler resets it to
        // null, so a non-null value means a window is open and the next command reuses it instead
        // of creating a second one.
        private static SearchSetWindow _searchSetWindow;
        // Holds the open Run & Publish dialog while it is shown. It is cleared in the window's
        // Closed handler, so OpenRunPublish can pass new launch options to the existing window
        // instead of opening another.
        private static RunPublishWindow _runPublishWindow;
        // Periodic modification sync timer.
        private static System.Threading.Timer _syncTimer;
        // Lock object for InitializeStartupUpdateCoordinator. It makes the check-then-create of
        // the update coordinators atomic, so a second plug-in instance cannot start a second
        // update check.
        private static readonly object UpdateCoordinatorSync = new object();
        // Stays non-null once the startup update check has been set up. That non-null value is the
        // marker that makes initialization run only once per process.
        private static StartupUpdateCoordinator _startupUpdateCoordinator;
        // Receives update prompts from two sources, the update feed handler and the
        // blocked-version event. It presents them through DispatchUpdatePrompt and
        // PresentUpdatePrompt. While it is null, prompts are dropped by the null-conditional
        // calls.
        private static UpdatePromptCoordinator _updatePromptCoordinator;
        // WPF dispatcher captured during coordinator setup. DispatchUpdatePrompt marshals prompts
        // onto its thread, because feed and version-gate callbacks may arrive on background
        // threads.
        private static System.Windows.Threading.Dispatcher _updateDispatcher;

        // Runs the process-wide setup in a fixed order. Resolution and exception hooks come first,
        // then the session and Global slots, then the sync timer, then the update coordinator and
        // finally the startup session. This way, code reached through the hooks and slots finds
        // them set before any background work starts.
        public MainApplication()
        {
            // Resolve dependencies from already loaded assemblies first, then from the plugin folder.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // The whole resolver is wrapped so a failure returns null. The runtime then
                // reports the load failure as it would without a resolver, instead of an exception
                // escaping from the handler.
                try
                {
                    var assemblyName = new AssemblyName(args.Name).Name;
                    foreach (var loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // The comparison ignores case, so "foo" and "Foo" match. The first loaded
                        // assembly with that name is returned.
                        if (string.Equals(loadedAssembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                        {
                            return loadedAssembly;
                        }
                    }

                    // The probe folder is the directory this plug-in assembly was loaded from, not
                    // the host's directory.
                    var pluginDirectory = System.IO.Path.GetDirectoryName(typeof(MainApplication).Assembly.Location);
                    if (!string.IsNullOrEmpty(pluginDirectory))
                    {
                        // The file name is the simple name plus ".dll", for example "Foo.dll" next
                        // to the plug-in assembly. Satellite or executable names are not probed.
                        var candidatePath = System.IO.Path.Combine(pluginDirectory, assemblyName + ".dll");
                        if (System.IO.File.Exists(candidatePath))
                        {
                            return Assembly.LoadFrom(candidatePath);
                        }
                    }

                    // Returning null tells the runtime this handler could not supply the assembly.
                    return null;
                }
                catch
                {
                    return null;
                }
            };
            // The handler logs every unhandled exception in the process but shows a message only
            // when the runtime reports it is terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The UI-thread handler is attached only when a WPF Application exists in the host
            // process; when Application.Current is null the plugin still constructs without it.
            var wpfApplication = System.Windows.Application.Current;
            if (wpfApplication != null)
            {
                // DispatcherUnhandledException marks UI-thread exceptions as handled (see
                // Dispatcher_UnhandledException), so they no longer end the host.
                wpfApplication.DispatcherUnhandledException += Dispatcher_UnhandledException;
            }

            // The session is initialized before the Global slots below are filled and before the
            // startup session is requested at the end of the constructor.
            IxlaZo.Shared.Global.InitializeSession();
            // The factory is a lambda, so it reads Global.ApiClient each time a provider is built,
            // not once here. When the client is still null, a new ApiClient is created for that
            // provider.
            IxlaZo.Shared.Global.ClashTitleProviderFactory = () => ClashTitleProviderFactory.Create(
                IxlaZo.Shared.Global.ApiClient ?? new IxlaZo.Shared.ApiClient());

            // These three slots forward to ModificationSyncBootstrap. SyncModificationsAsync is
            // also what the periodic timer invokes through FireSyncIgnoringErrors.
            IxlaZo.Shared.Global.SyncModificationsAsync = () => ModificationSyncBootstrap.SyncPendingAsync();
            IxlaZo.Shared.Global.AppendTitleAuditAsync = entry => ModificationSyncBootstrap.AppendAuditAsync(entry);
            // The lookup takes a clash GUID and returns the clash's original title asynchronously.
            IxlaZo.Shared.Global.LookupOriginalClashTitleAsync = guid => ModificationSyncBootstrap.LookupOriginalTitleAsync(guid);

            // Each call builds a fresh ClashUpdateService only to produce a sample request. Two
            // dependencies are passed as null, and TryBuildSampleRequest's result is returned as
            // is.
            IxlaZo.Shared.Global.GetSampleClashRequest = () => new ClashUpdateService(
                IxlaZo.Shared.Global.ApiClient ?? new IxlaZo.Shared.ApiClient(),
                new NamingStandardService(),
                new RemoteClashTitleProvider(IxlaZo.Shared.Global.ApiClient),
                null,
                null).TryBuildSampleRequest();
            // AI Models manager opener.
            IxlaZo.Shared.Global.OpenModelManagerWindow =
                owner => LorleVan.LocalAi.Views.ModelManagerWindow.Show(owner);
            // Search Sets opener, routed through the ribbon command.
            IxlaZo.Shared.Global.OpenSearchSetWindow =
                () => ExecuteCommand("ID_Tab_1_Panel_ClashManagement_Button_6");

            // Local (on-device) title providers.
            IxlaZo.Shared.Global.LocalBatchTitleProviderFactory = ClashTitleProviderFactory.CreateLocalBatchProvider;
            // These slots are method groups on ClashTitleProviderFactory. The batch provider, its
            // readiness check and the title-history lookup all come from the same factory.
            IxlaZo.Shared.Global.LocalTitleReadiness = ClashTitleProviderFactory.GetBatchReadiness;
            // Title-history lookups are forwarded to ClashTitleProviderFactory.LookupHistoryAsync.
            IxlaZo.Shared.Global.LookupTitleHistoryAsync = ClashTitleProviderFactory.LookupHistoryAsync;
            // A new ClashSetService is created for every document passed in, so no publisher is
            // shared between documents.
            IxlaZo.Shared.Global.PreparedClashPublisherFactory = document =>
                new ClashSetService().ForDocument(document);
            // This is the single entry point for Run & Publish. The ribbon command and any other
            // holder of Global.OpenRunPublish open the dialog through this same path and the same
            // single-window rule.
            IxlaZo.Shared.Global.OpenRunPublish = options =>
            {
                // While another operation holds RunPublishOperationGate, the dialog is refused
                // with a message and nothing is created or activated.
                if (RunPublishOperationGate.IsHeld)
                {
                    MessageBox.Show(
                        "Finish or stop the active LorleVan operation before opening Run & Publish.");
                    return;
                }
                try
                {
                    // When a dialog is already open, the new options go to that window through
                    // ReceiveLaunch and it is brought to the front. No second dialog is created.
                    if (_runPublishWindow != null)
                    {
                        _runPublishWindow.ReceiveLaunch(options);
                        _runPublishWindow.Activate();
                        return;
                    }
                    // The window is stored before ShowDialog blocks. A launch arriving while it is
                    // open then reaches the branch above.
                    var window = new RunPublishWindow(options);
                    _runPublishWindow = window;
                    // Clearing the field on Closed is what lets the next launch create a new
                    // window after this one closes.
                    window.Closed += (sender, args) => _runPublishWindow = null;
                    // Setting the owner to the Navisworks main window handle keeps this WPF dialog
                    // above the host window and modal to it.
                    new System.Windows.Interop.WindowInteropHelper(window).Owner =
                        Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                    // ShowDialog blocks this delegate until the dialog closes.
                    window.ShowDialog();
                }
                catch (Exception exception)
                {
                    // A failure while creating or showing the dialog is logged and shown with the
                    // raw exception message. It does not propagate to the caller.
                    Logger.Error(exception, "Run & Publish failed");
                    MessageBox.Show(exception.Message, "Run & Publish");
                }
            };
            // Periodic modification sync: first pull after 2 minutes, then every 10 minutes.
            _syncTimer = new System.Threading.Timer(_ => FireSyncIgnoringErrors(), null,
                TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10));

            // This needs the WPF dispatcher. Without one it logs a warning and no update check or
            // update prompt is set up.
            InitializeStartupUpdateCoordinator();

            // Starts the shared startup session with the Autodesk sign-in ID without awaiting it.
            // ShowLoginAsync later calls this again and awaits its outcome.
            IxlaZo.Shared.Global.EnsureStartupSessionAsync(GetAutodeskSignInId());

            Logger.Info("MainApplication initialized");
        }

        // Show login controller
        private async Task ShowLoginAsync()
        {
            // All failures, including those from the awaited session, are caught here, because
            // ExecuteCommand starts this method without awaiting it.
            try
            {
                // The sign-in UI waits for the startup session first, so it reflects an outcome
                // that may already have logged the user in.
                Logger.Debug("Waiting for the shared startup session before showing sign-in");
                // The same sign-in ID used in the constructor is passed again. The outcome tells
                // whether this attempt was superseded.
                var outcome = await IxlaZo.Shared.Global.EnsureStartupSessionAsync(GetAutodeskSignInId());
                // A superseded outcome means another session attempt replaced this one. The method
                // then returns without showing anything.
                if (outcome.IsSuperseded)
                {
                    return;
                }

                // Only an online session counts as logged in here. An offline session falls
                // through to the login window so the user can sign in online.
                if (IxlaZo.Shared.Global.IsLoggedIn && !IxlaZo.Shared.Global.IsOfflineSession)
                {
                    Logger.Info("User already logged in");
                    MessageBox.Show(LocalizationHelper.GetString("Login_AlreadyLoggedIn"),
                        LocalizationHelper.GetString("Login_StatusTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The login window registered on Global is reused when there is one. Otherwise a
                // new LoginView is created.
                var login = IxlaZo.Shared.Global.LoginView ?? new LoginView();
                loginView = login;
                // The startup outcome is applied before the window is shown or activated, so the
                // window opens showing that outcome.
                login.ApplyStartupOutcome(outcome);
                // A window that is already visible is only brought to the front. ShowDialog is
                // called only on a window that is not shown yet.
                if (login.IsVisible)
                {
                    login.Activate();
                }
                else
                {
                    login.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during login process");
                // The error_PluginLaunchFailed text is formatted with the exception message as its
                // argument.
                MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
            }
        }

        // Never returns null. A missing GUI, a null ID or any exception while reading it all give
        // the empty string.
        private static string GetAutodeskSignInId()
        {
            try
            {
                // The null-conditional on Gui covers the case where the host has no GUI object.
                return Autodesk.Navisworks.Api.Application.Gui?.SignInUserId ?? string.Empty;
            }
            catch (Exception exception)
            {
                // This is logged at Debug level only, because a missing sign-in ID is handled by
                // returning the empty string.
                Logger.Debug(exception, "Could not read the Navisworks Autodesk sign-in id");
                return string.Empty;
            }
        }

        // Sets up update prompts and the startup update check once per process. The update
        // dispatcher is taken from the WPF application, so this has no effect when no WPF
        // Application exists.
        private void InitializeStartupUpdateCoordinator()
        {
            // The application's dispatcher is captured here. Later prompts are marshalled onto its
            // thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Logger.Warn("Cannot initialize startup update coordinator because no WPF dispatcher is available.");
                return;
            }

            // The lock plus the null check make setup happen once, even when several plug-in
            // instances are constructed.
            lock (UpdateCoordinatorSync)
            {
                if (_startupUpdateCoordinator != null)
                {
                    return;
                }

                // The dispatcher is stored before the prompt coordinator exists, so every prompt
                // it presents can be marshalled.
                _updateDispatcher = dispatcher;
                // The prompt coordinator gets two callbacks, one to marshal to the UI thread and
                // one to show the dialog.
                _updatePromptCoordinator = new UpdatePromptCoordinator(
                    DispatchUpdatePrompt,
                    PresentUpdatePrompt);
                // A client version blocked by the version gate becomes a Required prompt through
                // OnClientVersionBlocked.
                VersionGateHandler.ClientVersionBlocked += OnClientVersionBlocked;
                // The startup coordinator gets three callbacks: one to schedule delayed work, one
                // to subscribe to AutoUpdater's check event, and one to start AutoUpdater.
                _startupUpdateCoordinator = new StartupUpdateCoordinator(
                    ScheduleUpdateCheck,
                    () => AutoUpdater.CheckForUpdateEvent += AutoUpdater_OnCheckForUpdate,
                    StartAutoUpdaterSafely);
                // Start runs inside the lock, so a concurrent caller cannot see a coordinator that
                // exists but has not started.
                _startupUpdateCoordinator.Start();
            }
        }

        // Runs the check once, after the given delay, on the default scheduler, so the check runs
        // on a thread-pool thread and not the UI thread.
        private static void ScheduleUpdateCheck(TimeSpan delay, Action check)
        {
            // The continuation runs even if the delay task faults or is cancelled, because no
            // continuation options are given.
            Task.Delay(delay).ContinueWith(_ =>
            {
                try
                {
                    // No one observes the returned task, so this try/catch is the only place a
                    // failed check is recorded.
                    check();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Startup update check failed before completion");
                }
            }, TaskScheduler.Default);
        }

        // A failure to start the check is only logged as a warning. The plug-in keeps running
        // without the automatic check.
        private void StartAutoUpdaterSafely()
        {
            try
            {
                // The feed address is logged at Debug level before the check starts.
                Logger.Debug("Starting process-lifetime AutoUpdater check against {FeedUrl}", ApiEndpoints.UpdateFeedUrl);
                // The executing assembly is passed so AutoUpdater reads the installed version from
                // this plug-in and not from the host executable.
                AutoUpdater.Start(ApiEndpoints.UpdateFeedUrl, Assembly.GetExecutingAssembly());
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Failed to start automatic update check");
            }
        }

        // Shows the prompt on the captured dispatcher's thread. When the dispatcher is missing or
        // shutting down, the prompt is skipped with a warning instead of being queued to a thread
        // that will not run it.
        private static void DispatchUpdatePrompt(Action show)
        {
            try
            {
                var dispatcher = _updateDispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    Logger.Warn("Skipping update prompt because the WPF dispatcher is unavailable.");
                    return;
                }

                // On the UI thread the prompt runs immediately. From any other thread it is queued
                // with BeginInvoke, and this method returns without waiting for it.
                if (dispatcher.CheckAccess())
                {
                    show();
                }
                else
                {
                    dispatcher.BeginInvoke(show);
                }
            }
            catch (Exception exception)
            {
                // Marshalling errors are logged, so the prompt is lost without an exception
                // reaching the caller.
                Logger.Error(exception, "Failed to dispatch update prompt to the WPF UI thread");
            }
        }

        // Turns an AutoUpdater feed result into an UpdatePrompt. Null arguments and feed errors
        // end here without a prompt.
        private void AutoUpdater_OnCheckForUpdate(AutoUpdaterDotNET.UpdateInfoEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            if (args.Error != null)
            {
                // A failed feed check is logged as a warning and produces no prompt.
                Logger.Warn(args.Error, "Automatic update feed check failed");
                return;
            }

            // Mandatory is nullable, and a missing value counts as not mandatory. For example,
            // null gives false and true gives true.
            var mandatory = args.Mandatory != null && args.Mandatory.Value;
            // FromFeed builds the prompt from availability, the mandatory flag, the version and
            // the download address.
            var prompt = UpdatePrompt.FromFeed(
                args.IsUpdateAvailable, mandatory, args.CurrentVersion, args.DownloadURL);

            // A null prompt from FromFeed means there is nothing to show.
            if (prompt == null)
            {
                return;
            }

            // The structured log records the prompt's version and the mandatory flag.
            Logger.Info("Update available: {Version} (mandatory={Mandatory})", prompt.Version, mandatory);
            // TryPresent is reached only through the coordinator. The null-conditional drops the
            // prompt if setup never created one.
            _updatePromptCoordinator?.TryPresent(prompt);
        }

        // A blocked client version always yields a Required prompt. With a null info object, the
        // version, address and message are all null, and the dialog falls back to its localized
        // text.
        private void OnClientVersionBlocked(VersionBlockInfo info)
        {
            _updatePromptCoordinator?.TryPresent(new UpdatePrompt(
                UpdatePromptSeverity.Required,
                info?.MinVersion,
                info?.DownloadUrl,
                info?.Message));
        }

        // Required and optional prompts differ in buttons, icon and text keys. For a required
        // prompt the download always opens after the dialog. For an optional one it opens only on
        // OK.
        private void PresentUpdatePrompt(UpdatePrompt prompt)
        {
            try
            {
                // The severity selects both resource keys and the button layout below.
                var required = prompt.Severity == UpdatePromptSeverity.Required;
                var titleKey = required ? "ClashTestList_RequiredUpdateTitle" : "ClashTestList_AvailableUpdateTitle";
                var messageKey = required ? "ClashTestList_RequiredUpdateMessage" : "ClashTestList_AvailableUpdateMessage";
                // A non-blank message from the prompt wins. Otherwise the localized message is
                // formatted with the version, for example the available-update text filled in with
                // "3.2".
                var message = !string.IsNullOrWhiteSpace(prompt.Message)
                    ? prompt.Message
                    : LocalizationHelper.GetFormattedString(messageKey, prompt.Version);
                // The title is always localized and formatted with the version, even when the
                // message came from the prompt.
                var title = LocalizationHelper.GetFormattedString(titleKey, prompt.Version);

                // A required prompt offers only OK with a warning icon, so closing it still leads
                // to the download. An optional prompt offers OK and Cancel with an information
                // icon.
                var result = MessageBox.Show(
                    message,
                    title,
                    required ? MessageBoxButton.OK : MessageBoxButton.OKCancel,
                    required ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // For an optional prompt, anything other than OK, such as Cancel or closing the
                // box, ends here without opening the download.
                if (!required && result != MessageBoxResult.OK)
                {
                    return;
                }

                // The download address comes from the prompt. It is checked before any process is
                // started.
                OpenUpdateDownload(prompt.DownloadUrl, required, title);
            }
            catch (Exception exception)
            {
                // Any error while building or showing the dialog is logged. No retry is made.
                Logger.Error(exception, "Error showing update dialog");
            }
        }

        // Opens the download address in the shell's default handler. It accepts only an address
        // that UpdateUrl.TryGetHttpUri parses as absolute HTTP or HTTPS.
        private static void OpenUpdateDownload(string downloadUrl, bool required, string title)
        {
            try
            {
                // A rejected address throws here, so it reaches the same catch and the same user
                // message as a failed launch.
                if (!UpdateUrl.TryGetHttpUri(downloadUrl, out var uri))
                {
                    throw new InvalidOperationException("Update download URL must be an absolute HTTP(S) URL.");
                }

                // UseShellExecute lets the shell pick the handler for the address. The normalized
                // AbsoluteUri is used, not the raw input.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                // The failure is logged as a warning, and the user sees a resource message whose
                // key depends on whether the update was required.
                Logger.Warn(exception, "Failed to open update download URL");
                MessageBox.Show(
                    LocalizationHelper.GetString(required ? "ClashTestList_UnableToOpenUpdate" : "ClashTestList_UnableToDownloadUpdate"),
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Fire-and-forget modification sync; failures are logged and retried on the next tick.
        /// </summary>
        private static void FireSyncIgnoringErrors()
        {
            // The delegate is read on every tick, so a value replaced or cleared on Global takes
            // effect at the next tick.
            var sync = IxlaZo.Shared.Global.SyncModificationsAsync;
            // A null slot makes the tick a no-op, not an error.
            if (sync == null)
            {
                return;
            }

            // The sync runs on the thread pool and the task is discarded, so the timer callback
            // returns at once and never waits for the network.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // ConfigureAwait(false) keeps the continuation off any captured context. A failure
                // is logged at Debug level only, and the next ten-minute tick is the retry.
                try { await sync().ConfigureAwait(false); }
                catch (Exception ex) { Logger.Debug(ex, "Periodic modification sync failed (will retry next tick)"); }
            });
        }

        // Logs every unhandled exception in the AppDomain as Fatal, and tells the user only when
        // the runtime says the process is terminating.
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case ex is null and both the log
            // call and the message receive null.
            var ex = e.ExceptionObject as Exception;
            Logger.Fatal(ex,"Unhandled AppDomain exception");

            // For a non-terminating exception, logging is the only action.
            if (e.IsTerminating)
            {
                // ex?.Message keeps the formatted message valid even when the thrown object was
                // not an Exception.
                MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_CriticalError"), ex?.Message), 
                    LocalizationHelper.GetString("Error_CriticalErrorTitle"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        // Called before any action that needs the local sidecar. Ensures a model is downloaded
        // and selected and that the sidecar binary is present, opening the model manager when
        // a model is missing. Returns false when setup is not completed, in which case the
        // caller must not proceed.
        private static bool EnsureLocalAiReady()
        {
            // Outside Local execution mode, or when the user has not opted in to local AI, there
            // is nothing to check and the action may proceed.
            if (LocalAiSettings.ExecutionMode != ExecutionMode.Local) return true;
            if (!LocalAiSettings.LocalAiOptedIn) return true;

            // Both a downloaded model and a selected model ID are required. For example, a
            // downloaded model with an empty selection still fails.
            var hasModel = ModelManager.HasAnyDownloadedModel();
            var hasSelected = !string.IsNullOrEmpty(LocalAiSettings.SelectedLocalModelId);

            // When either is missing, the user is informed, the model manager is opened, and both
            // conditions are read again afterwards.
            if (!hasModel || !hasSelected)
            {
                Logger.Info("Local AI is on but no model is ready (downloaded={Downloaded}, selected={Selected}); prompting", hasModel, hasSelected);
                MessageBox.Show(
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("LocalAi_NoModel_Message"),
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("LocalAi_SetupRequired_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The manager's owner is the WPF application's main window, which may be null.
                LorleVan.LocalAi.Views.ModelManagerWindow.Show(System.Windows.Application.Current?.MainWindow);

                // The state is read again after the manager returns, so a model downloaded and
                // selected there lets the action continue.
                hasModel = ModelManager.HasAnyDownloadedModel();
                hasSelected = !string.IsNullOrEmpty(LocalAiSettings.SelectedLocalModelId);
                if (!hasModel || !hasSelected)
                {
                    // User dismissed the manager without making things ready — block.
                    return false;
                }
            }

            // The sidecar binary must be present for local generation.
            var options = new LorleVan.LocalAi.Sidecar.LlamaSidecarOptions();
            // The path comes from a fresh LlamaSidecarOptions with default settings. That path is
            // checked on disk.
            var sidecarPath = options.ResolvedExecutablePath;
            // A missing executable blocks the action, even when a model is ready.
            if (!System.IO.File.Exists(sidecarPath))
            {
                Logger.Error("Sidecar binary not found at {Path}", sidecarPath);
                // The error message is formatted with the resolved path so the user can see where
                // the executable was expected.
                MessageBox.Show(
                    string.Format(
                        LorleVan.Shared.Localization.LocalizationHelper.GetString("LocalAi_SidecarMissing_Message"),
                        sidecarPath),
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("LocalAi_SetupRequired_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Returning true means local generation has what it needs, or local mode does not
            // apply.
            return true;
        }

        // Logs UI-thread exceptions as Fatal, shows the message as a warning and marks them
        // handled, so the dispatcher keeps running.
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Fatal(e.Exception,"Unhandled UI thread exception");
            MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_UIError"), e.Exception.Message), 
                LocalizationHelper.GetString("Error_UIErrorTitle"), 
                MessageBoxButton.OK, 
                MessageBoxImage.Warning);
            e.Handled = true; // Prevent app crash and allow recovery
        }

        // Dispatches a ribbon command by its ID and returns 0 on every path, including refusals
        // and unknown IDs. Failures inside a case are caught there and shown to the user.
        public override int ExecuteCommand(string name, params string[] parameters)
        {

            // The language is set again before every command, so windows and messages opened by
            // this command use the current language setting.
            try
            {
                LanguageSettings.InitializeLanguage();
            }
            catch (Exception ex)
            {
                // A language failure is logged and the command continues with whatever language is
                // in effect.
                Logger.Error(ex, "Error initializing language settings");
            }
            
            Logger.Debug("Executing command: " + name);

            // While a Run & Publish operation holds the gate, every command is refused, including
            // help and the view commands. The refusal happens before the switch is reached.
            if (RunPublishOperationGate.IsHeld)
            {
                MessageBox.Show("Finish or stop the active LorleVan operation before starting another tool.", "LorleVan");
                return 0;
            }

            switch (name)
            {
                // Opens the clash title update window. It checks login and local-AI readiness but
                // no feature entitlement.
                case "ID_Tab_1_Panel_1_Button_1":
                    try
                    {
                        // An unauthenticated user gets the login-required message and nothing
                        // opens.
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to use clash title update without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"), 
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                            return 0;
                        }

                        // Local AI prerequisite gate.
                        if (!EnsureLocalAiReady())
                        {
                            // EnsureLocalAiReady has already shown the reason. This path only logs
                            // and returns.
                            Logger.Info("Local AI not ready; user dismissed without selecting a model");
                            return 0;
                        }

                        Logger.Info("Opening ClashTitleUpdateWindow");
                        // A new title window is created on each command. Nothing keeps the
                        // previous one.
                        var window = new ClashTitleUpdateWindow();
                        
                        // Ensure keyboard input is properly handled
                        // The window is modeless inside a Windows Forms host; without this interop
                        // call, keyboard input would not reach its text boxes.
                        ElementHost.EnableModelessKeyboardInterop(window);
                        
                        // Show the window after setting up keyboard handling
                        window.Show();

                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching clash title update plugin");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Opens Property Mapping after the login check and the ListAndUpdate entitlement
                // check.
                case "ID_Tab_1_Panel_1_Button_3":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to open Property Mapping without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"),
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return 0;
                        }

                        // The entitlement check shows its own message when denied, so the case
                        // only returns.
                        if (!EnsureFeatureEntitlement(FeatureName.ListAndUpdate))
                        {
                            return 0;
                        }

                        Logger.Info("Opening PropertyMappingWindow");
                        // PropertyMappingWindow.Open is a static call. The window's lifetime is
                        // handled there.
                        PropertyMappingWindow.Open();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching Property Mapping window");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Opens Coordination Setup after the login check and the CoordinationSetup
                // entitlement check.
                case "ID_Tab_1_Panel_Settings_Button_1":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to open Coordination Setup without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"),
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.CoordinationSetup))
                        {
                            return 0;
                        }

                        Logger.Info("Opening CoordinationSetupWindow");
                        // The variable is typed as Window only to be handed to
                        // WindowInteropHelper.
                        Window window = new CoordinationSetupWindow();
                        // The owner is set to the Navisworks main window handle, so the modal
                        // dialog stays above the host window.
                        new WindowInteropHelper(window).Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                        window.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching Coordination Setup");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_1_Button_2":
                    // AI Models manager: needs a signed-in session, owned by the Navisworks main window.
                    try
                    {
                        // Opening AI Models needs a session and the ListAndUpdate entitlement, the
                        // same feature used for Property Mapping.
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to open AI Models without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"),
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.ListAndUpdate))
                        {
                            return 0;
                        }

                        Logger.Info("Opening ModelManagerWindow");
                        // The owner is the WPF application's main window, which may be null. This
                        // is the same call EnsureLocalAiReady uses.
                        LorleVan.LocalAi.Views.ModelManagerWindow.Show(System.Windows.Application.Current?.MainWindow);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error opening AI Models window");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Toggles the assistant dock pane. The dock pane plug-in is looked up by its
                // registered ID before login and entitlement are checked, so a missing plug-in is
                // reported even to a signed-out user.
                case "ID_Tab_1_Panel_ClashManagement_Button_0":
                    try
                    {
                        Logger.Debug("Attempting to show/hide chat panel");
                        // FindPlugin returns the plug-in record, or null when no plug-in with this
                        // ID is registered.
                        var dockPanePlugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorleVanDockPane.VelsaRo");

                        if (dockPanePlugin == null)
                        {
                            Logger.Error("IxlaZo Assistant plugin not found");
                            MessageBox.Show(LocalizationHelper.GetString("Error_AssistantNotInstalled"));
                            return 0;
                        }

                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to use chat without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"), 
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                            return 0;
                        }

                        // The assistant pane needs the WiseAssistant entitlement.
                        if (!EnsureFeatureEntitlement(FeatureName.WiseAssistant))
                        {
                            return 0;
                        }

                        // The record is loaded only when it is a dock pane record, is enabled and
                        // has not been loaded yet. A disabled record is left unloaded.
                        if (dockPanePlugin is DockPanePluginRecord && dockPanePlugin.IsEnabled && dockPanePlugin.LoadedPlugin == null)
                        {
                            Logger.Debug("Loading chat plugin");
                            dockPanePlugin.LoadPlugin();
                        }

                        // When loading gave no DockPanePlugin, the pattern cast yields null and
                        // the toggle is skipped without a message.
                        var plugin = dockPanePlugin.LoadedPlugin as DockPanePlugin;

                        if (plugin != null)
                        {
                            Logger.Info($"Toggling chat panel visibility. New state: {!plugin.Visible}");
                            // Each command flips visibility. A visible pane is hidden and a hidden
                            // one is shown.
                            plugin.Visible = !plugin.Visible;
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.Error(ex, "Error toggling chat panel");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_4_Button_0":
                    try
                    {
                        Logger.Info("Opening help documentation in browser");
                        // Opens the help page under the web base address. No login is needed.
                        Process.Start(ApiEndpoints.WebBaseUrl + "/help");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error opening help documentation");
                        // A browser launch failure is shown with the exception message formatted
                        // into the localized text.
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_OpenBrowserFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_4_Button_1":
                    try
                    {
                        Logger.Info("Opening Bug Report Window");
                        // The bug report dialog needs no login or entitlement and is shown
                        // modally.
                        var bugReportWindow = new BugReportWindow();
                        bugReportWindow.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching bug report window");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_BugReportFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_5_Button_1":
                    try
                    {
                        Logger.Debug("Attempting to reset settings");
                        // The reset runs only after the user answers Yes in the warning dialog. No
                        // and closing the dialog both leave the settings unchanged.
                        if (MessageBox.Show(
                            LocalizationHelper.GetString("Settings_ResetConfirmation"),
                            LocalizationHelper.GetString("Settings_ResetTitle"),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            Logger.Info("User confirmed settings reset");
                            // Reset restores the defaults and Save persists them. With the alias
                            // above, this covers the shared library's settings.
                            Properties.Settings.Default.Reset();
                            Properties.Settings.Default.Save();
                            // The success message is shown only after Save returns without an
                            // exception.
                            MessageBox.Show(
                                LocalizationHelper.GetString("Settings_ResetSuccess"), 
                                LocalizationHelper.GetString("Settings_ResetTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            Logger.Debug("User cancelled settings reset");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error resetting settings");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_ResetSettingsFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_2_SplitButton_1":

                    // ShowLoginAsync is started without being awaited. ExecuteCommand returns at
                    // its first await, and the method catches its own errors.
                    ShowLoginAsync();

                    break;

                case "ID_Tab_1_Panel_2_SplitButton_2":

                    try
                    {
                        Logger.Debug("Attempting to logout");
                        // Pending startup session attempts are cancelled before the login state is
                        // checked. A background attempt then cannot sign the user in again during
                        // logout.
                        IxlaZo.Shared.Global.CancelPendingSessionAttempts();

                        // Check if logged in
                        if (IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Info("Showing logout confirmation");
                            var logoutView = new LogoutView();
                            // LogoutView is modal, so the login state checked next is the state
                            // after the user confirmed or cancelled.
                            logoutView.ShowDialog();

                            // Only clear session if user actually logged out
                            if (!IxlaZo.Shared.Global.IsLoggedIn)
                            {
                                Logger.Info("User logged out, clearing session");
                                IxlaZo.Shared.Global.ClearSession();
                            }
                        }
                        else
                        {
                            Logger.Info("Logout cancelled any pending startup while no online session was active");
                            // Without an online session, the session is still cleared so the
                            // cancelled startup attempt leaves nothing behind. The user is then
                            // told they are not logged in.
                            IxlaZo.Shared.Global.ClearSession();
                            MessageBox.Show(LocalizationHelper.GetString("Login_NotLoggedIn"), 
                                LocalizationHelper.GetString("Login_StatusTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error during logout process");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }

                    break;

                case "ID_Tab_1_Panel_3_Button_1":

                    // Switches the active view to the front-right-top camera of the active
                    // document.
                    Logger.Debug("Setting view to Top Right");
                    Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.LookFromFrontRightTop();
                    break;

                // Hides everything except the selection, its ancestors and its descendants. For
                // each kept item it hides the siblings of that item, so only the branches leading
                // to the selection stay visible.
                case "ID_Tab_1_Panel_3_Button_2":
                    {
                        Logger.Debug("Hiding unselected items");
                        var itemsToHide = new ModelItemCollection();                 
                        var itemsToKeep = new ModelItemCollection();

                        // For each selected item, its ancestors, the item itself and its
                        // descendants are kept. Null collections are skipped.
                        foreach (var modelItem in Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.SelectedItems)
                        {
                            if (modelItem.AncestorsAndSelf != null)
                            {
                                itemsToKeep.AddRange(modelItem.AncestorsAndSelf);
                            }

                            if (modelItem.Descendants != null)
                            {
                                itemsToKeep.AddRange(modelItem.Descendants);
                            }
                        }

                        // The hide candidates start with the model's root items, so unselected
                        // roots are hidden too.
                        itemsToHide.AddRange(Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems);

                        // The children of each kept item's parent are its siblings. Those siblings
                        // become hide candidates along the whole path to the selection.
                        foreach (var modelItem in itemsToKeep)
                        {
                            if (modelItem.Parent != null)
                            {
                                itemsToHide.AddRange(modelItem.Parent.Children);
                            }
                        }

                        // Kept items are then removed from the candidates. For example, with roots
                        // A and B, A having children A1 and A2, and A1 selected, the candidates
                        // are A, B, A1 and A2, and only B and A2 are hidden.
                        foreach (var modelItem in itemsToKeep)
                        {
                            itemsToHide.Remove(modelItem);
                        }

                        // A single SetHidden call hides all remaining candidates. Hiding an item
                        // also hides its subtree.
                        Autodesk.Navisworks.Api.Application.ActiveDocument.Models.SetHidden(itemsToHide, true);
                        break;
                    }

                case "ID_Tab_1_Panel_3_Button_3":
                    Logger.Debug("Showing all hidden items");
                    Document visibleDoc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    // The native clash highlight is ended before the hidden state is reset, and
                    // the reset command below does the same.
                    NavMethods.EndClashNativeHighlight();
                    visibleDoc.Models.ResetAllHidden();
                    break;

                // Restores the whole model: it unhides everything, resets materials, frames the
                // model from the front-right-top and leaves nothing selected.
                case "ID_Tab_1_Panel_3_Button_4":
                    {
                        Logger.Debug("Resetting all view settings");
                        Document resetDoc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                        NavMethods.EndClashNativeHighlight();
                        resetDoc.Models.ResetAllHidden();

                        // inverted starts empty, so Invert fills it with the document's items
                        // outside an empty set. The result is used as the whole model below.
                        var inverted = new ModelItemCollection();
                        inverted.Invert(resetDoc);
                        // Those items are then set visible, on top of the ResetAllHidden call just
                        // before.
                        resetDoc.Models.SetHidden(inverted, false);

                        var itemsToReset = new ModelItemCollection();
                        // Each item and its descendants are collected so the material resets below
                        // reach every level, not only the top items.
                        foreach (var modelItem in inverted)
                        {
                            itemsToReset.Add(modelItem);
                            if (modelItem.Descendants != null)
                            {
                                itemsToReset.AddRange(modelItem.Descendants);
                            }
                        }

                        // Both temporary and permanent material overrides are reset on the
                        // collected items.
                        resetDoc.Models.ResetTemporaryMaterials(itemsToReset);
                        resetDoc.Models.ResetPermanentMaterials(itemsToReset);
                        // The selection is cleared before the camera change so the framing below
                        // starts from a known empty selection.
                        resetDoc.CurrentSelection.Clear();
                        resetDoc.ActiveView.LookFromFrontRightTop();
                        // FocusOnCurrentSelection frames whatever is selected, so the whole-model
                        // items are selected just to frame them. The selection is then cleared
                        // again.
                        resetDoc.CurrentSelection.CopyFrom(inverted);
                        resetDoc.ActiveView.FocusOnCurrentSelection();
                        resetDoc.CurrentSelection.Clear();
                        break;
                    }


                // Publishes a clash set. It needs a session, the WiseAssistant entitlement and an
                // installed assistant plug-in, checked in that order.
                case "ID_Tab_1_Panel_ClashManagement_Button_2":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to publish clashset without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"), 
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.WiseAssistant))
                        {
                            return 0;
                        }

                        // Only the record's presence is checked. Unlike the pane toggle, this path
                        // does not load the assistant plug-in.
                        var dockPanePlugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorleVanDockPane.VelsaRo");

                        if (dockPanePlugin == null)
                        {
                            Logger.Error("IxlaZo Assistant plugin not found");
                            MessageBox.Show(LocalizationHelper.GetString("Error_AssistantNotInstalled"));
                            return 0;
                        }

                        Logger.Info("Opening clashset publishing window");
                        // A new ClashSetService runs the publish flow. Errors from it land in the
                        // catch below.
                        new ClashSetService().PublishClashSet();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching clashset publishing");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Updates a clash set through the same gates as publishing: session, WiseAssistant
                // entitlement and an installed assistant plug-in.
                case "ID_Tab_1_Panel_ClashManagement_Button_3":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to update clashset without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"), 
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.WiseAssistant))
                        {
                            return 0;
                        }

                        var dockPanePlugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorleVanDockPane.VelsaRo");

                        if (dockPanePlugin == null)
                        {
                            Logger.Error("IxlaZo Assistant plugin not found");
                            MessageBox.Show(LocalizationHelper.GetString("Error_AssistantNotInstalled"));
                            return 0;
                        }

                        Logger.Info("Opening clashset update window");
                        // UpdateClashSet runs on a fresh ClashSetService. Errors from it land in
                        // the catch below.
                        new ClashSetService().UpdateClashSet();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching clashset update");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Opens clash grouping modally after the login check and the ListAndUpdate
                // entitlement check.
                case "ID_Tab_1_Panel_ClashManagement_Button_5":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to use clash grouping without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"), 
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.ListAndUpdate))
                        {
                            return 0;
                        }

                        Logger.Info("Opening ClashGroupingWindow");
                        var groupingWindow = new ClashGroupingWindow();
                        groupingWindow.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching clash grouping window");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Both the Search Sets button and the split button open the same single Search
                // Sets window. Global.OpenSearchSetWindow also runs this case through
                // ExecuteCommand.
                case "ID_Tab_1_Panel_ClashManagement_Button_6":
                case "ID_Tab_1_Panel_ClashManagement_SplitButton_SetsTests":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to use search sets without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"),
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.ListAndUpdate))
                        {
                            return 0;
                        }

                        Logger.Info("Opening SearchSetWindow");
                        // When the window is already open, it is refreshed for the active document
                        // and brought to the front instead of being created again.
                        if (_searchSetWindow != null)
                        {
                            _searchSetWindow.RefreshForActiveDocument();
                            _searchSetWindow.Activate();
                        }
                        else
                        {
                            _searchSetWindow = new SearchSetWindow();
                            // Clearing the static field on Closed lets the next command create a
                            // new window.
                            _searchSetWindow.Closed += (s, e) => _searchSetWindow = null;
                            // The window is modeless inside the Windows Forms host. Keyboard
                            // interop is enabled before Show so its inputs receive keys.
                            ElementHost.EnableModelessKeyboardInterop(_searchSetWindow);
                            _searchSetWindow.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching search set window");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_ClashManagement_Button_9":
                    try
                    {
                        // The short-circuit runs the entitlement check only when signed in. A
                        // missing login returns 0 with no message, while a denied entitlement
                        // shows the entitlement message.
                        if (!IxlaZo.Shared.Global.IsLoggedIn || !EnsureFeatureEntitlement(FeatureName.WiseAssistant)) return 0;
                        // The context models window is modal and owned by the Navisworks main
                        // window handle.
                        var window = new ContextModelsWindow();
                        new WindowInteropHelper(window).Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                        window.ShowDialog();
                    }
                    catch (Exception ex) { Logger.Error(ex, "Context library window failed"); MessageBox.Show(ex.Message, "Publish Context Models"); }
                    break;
                // Run & Publish is opened through Global.OpenRunPublish with default options, so
                // it follows that delegate's gate and single-window rules. No login check is done
                // here.
                case "ID_Tab_1_Panel_ClashManagement_Button_8":
                    var launch = IxlaZo.Shared.Global.OpenRunPublish;
                    // A null delegate makes the command do nothing, without a message.
                    if (launch == null) break;
                    launch(new RunPublishLaunchOptions());
                    break;

                // Opens the clash test manager modally after the login check and the ListAndUpdate
                // entitlement check.
                case "ID_Tab_1_Panel_ClashManagement_Button_7":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to manage clash tests without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"),
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.ListAndUpdate))
                        {
                            return 0;
                        }

                        Logger.Info("Opening ClashTestManagerWindow");
                        var manager = new ClashTestManagerWindow();
                        manager.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching clash test manager");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                // Syncs clashes through the same gates as publish and update: session,
                // WiseAssistant entitlement and an installed assistant plug-in.
                case "ID_Tab_1_Panel_ClashManagement_Button_4":
                    try
                    {
                        if (!IxlaZo.Shared.Global.IsLoggedIn)
                        {
                            Logger.Warn("User attempted to sync clashes without being logged in");
                            MessageBox.Show(LocalizationHelper.GetString("Error_LoginRequired"), 
                                LocalizationHelper.GetString("Error_LoginRequiredTitle"), 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Information);
                            return 0;
                        }

                        if (!EnsureFeatureEntitlement(FeatureName.WiseAssistant))
                        {
                            return 0;
                        }

                        var dockPanePlugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorleVanDockPane.VelsaRo");

                        if (dockPanePlugin == null)
                        {
                            Logger.Error("IxlaZo Assistant plugin not found");
                            MessageBox.Show(LocalizationHelper.GetString("Error_AssistantNotInstalled"));
                            return 0;
                        }

                        Logger.Info("Opening clash sync window");
                        // SyncClashSet runs on a fresh ClashSetService. Errors from it land in the
                        // catch below.
                        new ClashSetService().SyncClashSet();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error launching clash sync");
                        MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_PluginLaunchFailed"), ex.Message));
                    }
                    break;

                case "ID_Tab_1_Panel_Web_Button_1":
                    try
                    {
                        Logger.Info("Opening LorleVan dashboard in browser");
                        // Opens the dashboard page without a login check.
                        Process.Start("https://portal.example/my/dashboard");
                    }
                    catch (Exception ex)
                    {
                        // A dashboard launch failure is only logged. The user gets no message,
                        // unlike the help command.
                        Logger.Error(ex, "Error opening the LorleVan dashboard");
                    }
                    break;

                default:
                    // Unknown names are logged as warnings and still return 0.
                    Logger.Warn($"Unknown command executed: {name}");
                    break;
            }

            return 0;
        }

        // Answers whether the signed-in user may use a feature. A denial shows the decision's
        // message, and an evaluation error shows a generic failure message. Any result other than
        // an explicit allow returns false, so callers stop.
        private static bool EnsureFeatureEntitlement(FeatureName feature)
        {
            try
            {
                // A new gate is built on every call from the current Global.ApiClient, so a client
                // replaced after login is picked up.
                var gate = EntitlementGateFactory.Create(IxlaZo.Shared.Global.ApiClient);
                // The async evaluation runs on the thread pool and the caller blocks on it.
                // Continuations then do not need the blocked UI thread. The feature is passed by
                // enum name, for example FeatureName.WiseAssistant becomes "WiseAssistant".
                var decision = System.Threading.Tasks.Task.Run(() => gate.EvaluateAsync(feature.ToString())).GetAwaiter().GetResult();
                if (decision.Allowed)
                {
                    return true;
                }

                // The denial text comes from EntitlementMessages for this specific decision, so
                // different denial reasons can read differently.
                MessageBox.Show(
                    EntitlementMessages.ForDecision(decision),
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the gate factory, is logged with the feature
                // name. The feature is then treated as not allowed.
                Logger.Error(ex, "Error checking entitlement for {0}", feature);
                MessageBox.Show(
                    LocalizationHelper.GetString("ClashTestList_SubscriptionCheckFailed"),
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }
    }
}
