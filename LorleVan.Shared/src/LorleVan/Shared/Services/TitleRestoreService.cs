using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LorleVan.Shared.Services
{
    /// <summary>The clashes whose first recorded title can be put back, and those without a record.</summary>
    public sealed class RestorePlan
    {
        public List<(Guid Guid, string OriginalTitle)> Restorable { get; } = new List<(Guid, string)>();
        public List<Guid> NoRecord { get; } = new List<Guid>();
    }

    /// <summary>Builds a restore plan from the title history (original title by clash GUID).</summary>
    public sealed class TitleRestoreService
    {
        private readonly Func<string, Task<string>> _originalTitleLookup;

        public TitleRestoreService(Func<string, Task<string>> originalTitleLookup) =>
            _originalTitleLookup = originalTitleLookup ?? throw new ArgumentNullException(nameof(originalTitleLookup));

        public async Task<RestorePlan> BuildPlanAsync(IEnumerable<Guid> clashGuids)
        {
            var plan = new RestorePlan();
            foreach (var guid in clashGuids.Distinct())
            {
                var original = await _originalTitleLookup(guid.ToString());
                if (string.IsNullOrEmpty(original)) plan.NoRecord.Add(guid);
                else plan.Restorable.Add((guid, original));
            }
            return plan;
        }
    }
}
