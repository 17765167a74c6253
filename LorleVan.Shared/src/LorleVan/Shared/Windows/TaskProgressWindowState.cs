namespace LorleVan.Shared.Windows
{
    /// <summary>A progress step's state; the step templates' triggers key on Running, Done, Skipped and Failed.</summary>
    public enum ProgressStepState { Pending, Running, Done, Skipped, Failed }

    /// <summary>Where a progress window's job stands: running here, handed to the cloud, stopping, or finished.</summary>
    public enum TaskProgressLifecycleState { Running, RunningCloud, RunningCloudUnconfirmed, Stopping, Succeeded, SucceededWithWarnings, Failed, Cancelled }

    public enum TaskProgressViewMode { Expanded, Compact }

    /// <summary>What the window's one footer button does in the current state.</summary>
    public enum TaskProgressPrimaryAction { None, Cancel, Detach, Close }

    /// <summary>
    /// The lifecycle behind TaskProgressWindow. A finished job stays finished; only a local run
    /// can be stopped or moved to the cloud, and only a cloud run can become unconfirmed.
    /// </summary>
    public sealed class TaskProgressWindowState
    {
        public TaskProgressLifecycleState Lifecycle { get; private set; } = TaskProgressLifecycleState.Running;
        public TaskProgressViewMode ViewMode { get; private set; } = TaskProgressViewMode.Expanded;

        public bool IsTerminal => Lifecycle >= TaskProgressLifecycleState.Succeeded;

        /// <summary>
        /// A local run can be cancelled, an unconfirmed cloud run can be left to finish on its own,
        /// a finished job closes. A confirmed cloud run and a stopping one offer nothing.
        /// </summary>
        public TaskProgressPrimaryAction PrimaryAction
        {
            get
            {
                if (IsTerminal) return TaskProgressPrimaryAction.Close;
                switch (Lifecycle)
                {
                    case TaskProgressLifecycleState.Running: return TaskProgressPrimaryAction.Cancel;
                    case TaskProgressLifecycleState.RunningCloudUnconfirmed: return TaskProgressPrimaryAction.Detach;
                    default: return TaskProgressPrimaryAction.None;
                }
            }
        }

        public void EnterCloudContinuation() => Move(TaskProgressLifecycleState.RunningCloud, Lifecycle == TaskProgressLifecycleState.Running);
        public void MarkCloudUnconfirmed() => Move(TaskProgressLifecycleState.RunningCloudUnconfirmed, Lifecycle == TaskProgressLifecycleState.RunningCloud);
        public void MarkStopping() => Move(TaskProgressLifecycleState.Stopping, Lifecycle == TaskProgressLifecycleState.Running);
        public void MarkCancelled() => Move(TaskProgressLifecycleState.Cancelled, Lifecycle == TaskProgressLifecycleState.Running || Lifecycle == TaskProgressLifecycleState.Stopping);
        public void MarkSucceeded(bool withWarnings) => Move(withWarnings ? TaskProgressLifecycleState.SucceededWithWarnings : TaskProgressLifecycleState.Succeeded, !IsTerminal);
        public void MarkFailed() => Move(TaskProgressLifecycleState.Failed, !IsTerminal);
        public void ShowCompact() => ViewMode = TaskProgressViewMode.Compact;
        public void ShowExpanded() => ViewMode = TaskProgressViewMode.Expanded;

        private void Move(TaskProgressLifecycleState next, bool allowed) { if (allowed) Lifecycle = next; }
    }
}
