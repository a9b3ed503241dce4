// Stand-in for the back end's Hangfire job filter that keeps a job from being queued twice: the
// creation of a job equal in type, method and arguments to one still waiting is cancelled, and
// the job is forgotten once it starts.
using System.Collections.Concurrent;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Newtonsoft.Json;

namespace GALREVAN.Framework.Hangfire
{
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly ConcurrentDictionary<string, byte> _queued = new ConcurrentDictionary<string, byte>();

        public void OnCreating(CreatingContext context)
        {
            context.Canceled = !_queued.TryAdd(Fingerprint(context.Job), 0);
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
            _queued.TryRemove(Fingerprint(context.BackgroundJob.Job), out _);
        }

        public void OnPerformed(PerformedContext context)
        {
        }

        private static string Fingerprint(Job job)
        {
            return $"{job.Type.FullName}.{job.Method.Name}{JsonConvert.SerializeObject(job.Args)}";
        }
    }
}
