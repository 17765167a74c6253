using System;
using System.Threading.Tasks;

namespace LorleVan.Shared.Services
{
    /// <summary>A title provider that can tell whether a clash was renamed before, and its first title.</summary>
    public interface ITitleHistoryProvider
    {
        Task<TitleHistorySnapshot> GetHistoryAsync(Guid guid);
    }

    /// <summary>A local provider pinned to one model for a whole batch (null or empty when not pinned).</summary>
    public interface ILocalBatchTitleProvider
    {
        string BatchModelId { get; }
    }
}
