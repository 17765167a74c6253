using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services
{
    public static class SlidingWindowRunner
    {
        /// <summary>
        /// Runs <paramref name="body"/> over the items with at most <paramref name="parallelism"/>
        /// in flight; the next item starts as soon as any finishes. After each completion
        /// <paramref name="completed"/> gets the number finished so far. Cancellation stops new
        /// starts; the running ones are awaited.
        /// </summary>
        public static async Task RunAsync<T>(IEnumerable<T> items, int parallelism, Func<T, Task> body,
            Action<int> completed, CancellationToken token)
        {
            var running = new List<Task>();
            int done = 0;
            using (var pending = items.GetEnumerator())
            {
                while (true)
                {
                    while (running.Count < Math.Max(1, parallelism) && !token.IsCancellationRequested && pending.MoveNext())
                        running.Add(body(pending.Current));
                    if (running.Count == 0) break;
                    var finished = await Task.WhenAny(running);
                    running.Remove(finished);
                    await finished;
                    completed?.Invoke(++done);
                }
            }
        }
    }

    public static class GroupPromptReducer
    {
        /// <summary>
        /// Keeps the first <paramref name="max"/> distinct elements of a group's clash items, so a
        /// large group gives a bounded prompt that still names every kind of element it can.
        /// </summary>
        public static List<ClashModelItem> Reduce(List<ClashModelItem> items, int max) =>
            (items ?? new List<ClashModelItem>()).Where(i => i != null)
                .GroupBy(i => string.Join("\u001F", i.Name, i.Type, i.Category, i.Layer, i.Discipline, i.SourceFile))
                .Select(g => g.First()).Take(Math.Max(0, max)).ToList();
    }
}
