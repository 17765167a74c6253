namespace IxlaZo.Chat.Services
{
    /// <summary>The chat pane's "Publish", "Update" and "Sync" clash set commands.</summary>
    public interface IClashSetService
    {
        void SyncClashSet();
        void UpdateClashSet();
        void PublishClashSet();
    }
}
