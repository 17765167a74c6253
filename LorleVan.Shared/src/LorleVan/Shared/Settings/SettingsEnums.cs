namespace LorleVan.Shared.Settings
{
    /// <summary>The subscription tier the server reports at sign-in (subscriptionTier, parsed by name).</summary>
    public enum SubscriptionTier { Unknown, None, Workflow }

    /// <summary>Where clash titles are generated; this build generates them on the device.</summary>
    public enum ExecutionMode { Local, Server }
}
