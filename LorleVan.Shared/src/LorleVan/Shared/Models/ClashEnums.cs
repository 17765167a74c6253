namespace LorleVan.Shared.Models
{
    /// <summary>A clash's workflow status, as the host's result statuses.</summary>
    public enum ClashStatus { New, Active, Reviewed, Approved, Resolved }

    /// <summary>Ordered as the host's priority numbers 0, 1, 2.</summary>
    public enum ClashPriority { Low, Medium, High }
}
