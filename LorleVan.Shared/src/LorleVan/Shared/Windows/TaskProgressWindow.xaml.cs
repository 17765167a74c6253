/*
 * Drives a progress window for a long task, with each control mirrored in an expanded and a
 * compact layout. Callers declare named steps, then advance them and set status, progress and
 * lifecycle outcome. Every public update goes through OnUi, so it can be called from worker
 * threads. Lifecycle, view mode and the primary action are held in _state. After each change,
 * ApplyLifecyclePresentation redraws the accent colour, glyph and button from that state. The
 * button click and window closing are turned into Cancelled or Detached events depending on the
 * lifecycle at that moment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using IxlaZo.Shared;
using Screen = System.Windows.Forms.Screen;

namespace LorleVan.Shared.Windows;

public partial class TaskProgressWindow : Window
{
    /// <summary>
    /// Widths applied by ApplyViewMode when switching layouts.
    /// </summary>
    private const double ExpandedWidth = 460, CompactWidth = 360;
    private readonly ObservableCollection<ProgressStep> _steps = new();
    private readonly TaskProgressWindowState _state = new();
    /// <summary>
    /// _baseStatusText keeps the status without decorations, so the "…" from BeginStep and the
    /// remaining-time suffix are rebuilt from it and never stack up.
    /// </summary>
    private string _baseStatusText, _openInWebUrl;
    /// <summary>
    /// _primaryActionVisible lets callers hide the button whatever the state says. _detachRaised
    /// ensures Detached fires at most once.
    /// </summary>
    private bool _primaryActionVisible = true, _detachRaised;
    public bool IsCancelled { get; private set; }
    public bool IsDetached { get; private set; }
    public TaskProgressLifecycleState LifecycleState => _state.Lifecycle;
    public TaskProgressViewMode ViewMode => _state.ViewMode;
    public event EventHandler Cancelled, Detached;

    public TaskProgressWindow()
    {
        // Both lists bind to the same collection, so step changes appear in both layouts.
        InitializeComponent(); stepsList.ItemsSource = compactStepsList.ItemsSource = _steps;
        SetNavisworksOwner(); ApplyLifecyclePresentation();
    }
    /// <summary>
    /// Gives the window the current process's main window as owner so it stays with that window.
    /// Any failure is ignored and leaves the window unowned.
    /// </summary>
    private void SetNavisworksOwner()
    { try { var ownerHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; if (ownerHandle != IntPtr.Zero) new WindowInteropHelper(this).Owner = ownerHandle; } catch { } }

    public void DefineSteps(IEnumerable<(string Key, string Title)> steps) => OnUi(() =>
    { _steps.Clear(); foreach (var (key, title) in steps) _steps.Add(new() { Key = key, Title = title });
      // When no steps are defined, every step panel and counter is collapsed.
      var v = _steps.Count > 0 ? Visibility.Visible : Visibility.Collapsed; stepsCard.Visibility = stepsList.Visibility = stepCounterLabel.Visibility = compactStepsList.Visibility = compactStepCounterText.Visibility = v; UpdateStepCounter(); });
    /// <summary>
    /// Every earlier step still Pending or Running becomes Done, so callers that skip CompleteStep
    /// still get a consistent list. If key is unknown, the loop never breaks, so all pending and
    /// running steps become Done and no step starts.
    /// </summary>
    public void BeginStep(string key) => OnUi(() =>
    { foreach (var existing in _steps) { if (existing.Key == key) break; if (existing.State is ProgressStepState.Pending or ProgressStepState.Running) existing.State = ProgressStepState.Done; }
      // The status shows "…" after the title while _baseStatusText keeps the bare title. The bar
      // becomes indeterminate until the next SetProgress.
      if (FindStep(key) is { } step) { step.State = ProgressStepState.Running; _baseStatusText = step.Title; SetStatusCore(step.Title + "…"); SetIndeterminateCore(true); } UpdateStepCounter(); });
    public void CompleteStep(string key, string detail = null) => SetStepState(key, ProgressStepState.Done, detail);
    public void SkipStep(string key, string reason = null) => SetStepState(key, ProgressStepState.Skipped, reason);
    public void FailStep(string key, string note = null) => SetStepState(key, ProgressStepState.Failed, note);
    /// <summary>
    /// Only the first Running step is changed; with none running this does nothing.
    /// </summary>
    public void MarkRunningStepFailed(string note = null) => OnUi(() =>
    { if (_steps.FirstOrDefault(s => s.State == ProgressStepState.Running) is not { } running) return; running.State = ProgressStepState.Failed; if (!string.IsNullOrEmpty(note)) running.Detail = note; UpdateStepCounter(); });
    private void SetStepState(string key, ProgressStepState state, string detail) => OnUi(() =>
    { if (FindStep(key) is not { } step) return; step.State = state; if (detail != null) step.Detail = detail; UpdateStepCounter(); });
    private ProgressStep FindStep(string key) => _steps.FirstOrDefault(s => s.Key == key);
    private void UpdateStepCounter()
    {
        if (_steps.Count == 0) { stepCounterLabel.Text = compactStepCounterText.Text = string.Empty; return; }
        // For example, a running third step of five passes 3 and 5 to the format.
        if (_steps.FirstOrDefault(s => s.State == ProgressStepState.Running) is { } running)
        { var counter = string.Format(LocalizationHelper.GetString("PublishProgress_StepCounter"), _steps.IndexOf(running) + 1, _steps.Count); stepCounterLabel.Text = compactStepCounterText.Text = counter; return; }
        // With no running step and some still Pending, the counter keeps its last text; it is
        // cleared only once nothing is pending.
        if (_steps.All(s => s.State != ProgressStepState.Pending)) stepCounterLabel.Text = compactStepCounterText.Text = string.Empty;
    }
    /// <summary>
    /// The suffix is appended to every title, and a null title leaves just the suffix.
    /// </summary>
    public void SetTitle(string title) => OnUi(() => { var t = (title ?? string.Empty) + ApiEndpoints.NonProdTitleSuffix; titleLabel.Text = compactTitleText.Text = t; compactTitleText.ToolTip = t; });
    public void SetStatus(string status) => OnUi(() => { _baseStatusText = status; SetStatusCore(status); });
    private void SetStatusCore(string status) { statusText.Text = compactStatusText.Text = status ?? string.Empty; compactStatusText.ToolTip = status ?? string.Empty; }
    /// <summary>
    /// Clamps to 0–100 and always leaves indeterminate mode.
    /// </summary>
    public void SetProgress(double value) => OnUi(() => { var v = Math.Max(0, Math.Min(100, value)); SetIndeterminateCore(false); progressBar.Value = compactProgressBar.Value = v; });
    /// <summary>
    /// For example, 30 of 120 gives 25. A negative processed counts as 0, a total of 0 or less
    /// switches to indeterminate, and more than total is capped at 100 by the other overload.
    /// </summary>
    public void SetProgress(int processed, int total) { if (total <= 0) { SetIndeterminate(true); return; } SetProgress(Math.Max(0, processed) * 100.0 / total); }
    public void SetIndeterminate(bool isIndeterminate) => OnUi(() => SetIndeterminateCore(isIndeterminate));
    private void SetIndeterminateCore(bool isIndeterminate) => progressBar.IsIndeterminate = compactProgressBar.IsIndeterminate = isIndeterminate;
    /// <summary>
    /// The state changes only from Running, but the notice text and its visibility are updated in
    /// any state.
    /// </summary>
    public void EnterCloudContinuationMode(string notice) => OnUi(() => { if (_state.Lifecycle == TaskProgressLifecycleState.Running) _state.EnterCloudContinuation(); cloudWorkNotice.Text = notice ?? string.Empty; cloudWorkNoticeBorder.Visibility = string.IsNullOrWhiteSpace(notice) ? Visibility.Collapsed : Visibility.Visible; ApplyLifecyclePresentation(); });
    /// <summary>
    /// The terminal guards in the Mark methods mean the first outcome recorded wins and later ones
    /// only redraw.
    /// </summary>
    public void MarkSucceeded(bool withWarnings = false) => OnUi(() => { if (!_state.IsTerminal) _state.MarkSucceeded(withWarnings); ApplyLifecyclePresentation(); });
    public void MarkCloudUnconfirmed() => OnUi(() => { if (_state.Lifecycle == TaskProgressLifecycleState.RunningCloud) _state.MarkCloudUnconfirmed(); ApplyLifecyclePresentation(); });
    public void MarkFailed() => OnUi(() => { if (!_state.IsTerminal) _state.MarkFailed(); ApplyLifecyclePresentation(); });
    /// <summary>
    /// `is A or B` binds before `&amp;&amp;`, so cancellation is recorded only from Running or
    /// Stopping.
    /// </summary>
    public void MarkCancelled() => OnUi(() => { if (!_state.IsTerminal && _state.Lifecycle is TaskProgressLifecycleState.Running or TaskProgressLifecycleState.Stopping) _state.MarkCancelled(); ApplyLifecyclePresentation(); });
    public void HideCancelButton() => OnUi(() => { _primaryActionVisible = false; ApplyLifecyclePresentation(); });
    public void ShowCancelButton() => OnUi(() => { _primaryActionVisible = true; ApplyLifecyclePresentation(); });
    /// <summary>
    /// This sets the accent directly, so the next ApplyLifecyclePresentation replaces it with the
    /// lifecycle colour.
    /// </summary>
    public void SetProgressBarErrorColor(bool isError) => OnUi(() => SetAccent(FindBrush(isError ? "ProgressErrorBrush" : "CwActionBlueBrush")));
    /// <summary>
    /// Minutes come from TotalMinutes, so hours fold into them, e.g. 1 h 5 min 30 s shows "65:30".
    /// </summary>
    public void SetRemainingTime(TimeSpan remainingTime) => OnUi(() => SetStatusCore($"{_baseStatusText} (Remaining: {(int)remainingTime.TotalMinutes:D2}:{remainingTime.Seconds:D2})"));
    private void CompactModeButton_Click(object sender, RoutedEventArgs e) { _state.ShowCompact(); ApplyViewMode(); }
    private void ExpandModeButton_Click(object sender, RoutedEventArgs e) { _state.ShowExpanded(); ApplyViewMode(); }
    private void ApplyViewMode()
    {
        // The right edge is captured before the width changes so the window resizes leftward. For
        // example, Left 1000 and width 460 give an edge of 1460; switching to compact width 360
        // moves Left to 1100.
        var rightEdge = IsLoaded && !double.IsNaN(Left) ? Left + ActualWidth : double.NaN;
        bool compact = _state.ViewMode == TaskProgressViewMode.Compact;
        expandedChrome.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        compactChrome.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        Width = compact ? CompactWidth : ExpandedWidth;
        // Deferred to Loaded priority so ActualWidth reflects the new Width before repositioning
        // and clamping.
        Dispatcher.BeginInvoke(new Action(() => { UpdateLayout(); if (!double.IsNaN(rightEdge)) Left = rightEdge - ActualWidth; ClampToWorkingArea(); }), DispatcherPriority.Loaded);
    }
    /// <summary>
    /// DragMove throws InvalidOperationException when the left button is not actually down; that
    /// case is swallowed.
    /// </summary>
    private void DragSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed) return; try { DragMove(); } catch (InvalidOperationException) { } }
    private void ClampToWorkingArea()
    {
        if (!IsLoaded || double.IsNaN(Left) || double.IsNaN(Top)) return;
        try { var area = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            // WorkingArea is in device pixels. TransformFromDevice converts it to WPF units,
            // falling back to identity when there is no presentation source.
            var toDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var lo = toDevice.Transform(new System.Windows.Point(area.Left, area.Top)); var hi = toDevice.Transform(new System.Windows.Point(area.Right, area.Bottom));
            // The inner Max pins a window wider or taller than the working area to the area's left
            // or top edge instead of pushing it off-screen.
            Left = Math.Max(lo.X, Math.Min(Left, Math.Max(lo.X, hi.X - ActualWidth))); Top = Math.Max(lo.Y, Math.Min(Top, Math.Max(lo.Y, hi.Y - ActualHeight)));
        } catch { }
    }
    private void ApplyLifecyclePresentation()
    {
        var state = _state.Lifecycle; Brush accent; string glyph;
        switch (state)
        { case TaskProgressLifecycleState.Succeeded: accent = FindBrush("ProgressSuccessBrush"); glyph = "✓"; break;
          case TaskProgressLifecycleState.SucceededWithWarnings: accent = FindBrush("ProgressWarningBrush"); glyph = "!"; break;
          case TaskProgressLifecycleState.Failed: accent = FindBrush("ProgressErrorBrush"); glyph = "×"; break;
          case TaskProgressLifecycleState.Cancelled: accent = FindBrush("CwSteelBrush"); glyph = "—"; break;
          case TaskProgressLifecycleState.Stopping: accent = FindBrush("ProgressWarningBrush"); glyph = "…"; break;
          // Running, cloud states and any other unlisted state use the blue accent and a dot.
          default: accent = FindBrush("CwActionBlueBrush"); glyph = "●"; break; }
        SetAccent(accent); lifecycleGlyph.Text = compactLifecycleGlyph.Text = glyph;
        switch (_state.PrimaryAction)
        { case TaskProgressPrimaryAction.Cancel: cancelButton.Content = LocalizationHelper.GetString("Button_Cancel"); cancelButton.IsEnabled = true; break;
          // Detach and Close share the Close label but behave differently in CancelButton_Click.
          case TaskProgressPrimaryAction.Detach: case TaskProgressPrimaryAction.Close: cancelButton.Content = LocalizationHelper.GetString("Button_Close"); cancelButton.IsEnabled = true; break;
          // Any other action, including None, shows a disabled stopping label.
          default: cancelButton.Content = LocalizationHelper.GetString("ProgressWindow_StoppingButton_Content"); cancelButton.IsEnabled = false; break; }
        cancelButton.Visibility = _primaryActionVisible && _state.PrimaryAction != TaskProgressPrimaryAction.None ? Visibility.Visible : Visibility.Collapsed;
        // The footer stays visible if either the primary button or the open-in-web button is
        // shown.
        footerPanel.Visibility = cancelButton.Visibility == Visibility.Visible || openInWebButton.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
    }
    private Brush FindBrush(string key) => (Brush)FindResource(key);
    private void SetAccent(Brush accent) { progressBar.Foreground = compactProgressBar.Foreground = accent; lifecycleGlyph.Foreground = compactLifecycleGlyph.Foreground = accent; compactChrome.BorderBrush = accent; }
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    { switch (_state.PrimaryAction)
      { case TaskProgressPrimaryAction.Cancel: IsCancelled = true; _state.MarkStopping(); ApplyLifecyclePresentation(); Cancelled?.Invoke(this, EventArgs.Empty); Close(); break;
        case TaskProgressPrimaryAction.Detach: MarkDetached(); Close(); break;
        case TaskProgressPrimaryAction.Close: Close(); break; } }
    protected override void OnClosing(CancelEventArgs e)
    { if (_state.Lifecycle == TaskProgressLifecycleState.RunningCloud) { e.Cancel = true; return; }
      if (_state.Lifecycle == TaskProgressLifecycleState.RunningCloudUnconfirmed) MarkDetached();
      else if (_state.Lifecycle == TaskProgressLifecycleState.Running) { IsCancelled = true; _state.MarkStopping(); Cancelled?.Invoke(this, EventArgs.Empty); }
      base.OnClosing(e); }
    /// <summary>
    /// The guard keeps Detached to a single raise even when both the button and OnClosing reach it.
    /// </summary>
    private void MarkDetached() { if (_detachRaised) return; _detachRaised = true; IsDetached = true; Detached?.Invoke(this, EventArgs.Empty); }
    public void ShowOpenInWebCta(string url, string label)
    { if (string.IsNullOrWhiteSpace(url)) return; OnUi(() => { _openInWebUrl = url; if (!string.IsNullOrWhiteSpace(label)) openInWebButton.Content = label; openInWebButton.Visibility = Visibility.Visible; footerPanel.Visibility = Visibility.Visible; }); }
    private void OpenInWebButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_openInWebUrl)) return;
        // UseShellExecute makes the shell open the URL with its default handler. The window closes
        // only after the launch succeeds; a failure shows a message and leaves it open.
        try { Process.Start(new ProcessStartInfo { FileName = _openInWebUrl, UseShellExecute = true }); Close(); }
        catch (Exception ex) { MessageBox.Show(LocalizationHelper.GetFormattedString("TaskProgress_OpenBrowserFailed", ex.Message), LocalizationHelper.GetString("TaskProgress_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Runs inline on the UI thread; from other threads it is queued without waiting, so callers
    /// return before the UI updates. Exceptions thrown while running inline are swallowed.
    /// </summary>
    private void OnUi(Action action)
    { try { if (Dispatcher.CheckAccess()) action(); else Dispatcher.InvokeAsync(action); } catch { } }
}
