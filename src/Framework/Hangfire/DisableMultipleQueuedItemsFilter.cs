using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// A job whose method and arguments match a job that is still waiting is not created. The mark
    /// set when the job is created is kept with the job and cleared once it has run, whether it
    /// succeeded or not.
    /// </summary>
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private const string KeyParameter = "QueuedItemKey";
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        public void OnCreating(CreatingContext context)
        {
            var key = GetKey(context.Job);
            using (context.Connection.AcquireDistributedLock(key + ":lock", LockTimeout))
            {
                if (context.Connection.GetAllEntriesFromHash(key) != null)
                {
                    context.Canceled = true;
                    return;
                }

                context.Connection.SetRangeInHash(key, new[] { new KeyValuePair<string, string>("queued", "1") });
                context.SetJobParameter(KeyParameter, key);
            }
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
        }

        public void OnPerformed(PerformedContext context)
        {
            var key = context.GetJobParameter<string>(KeyParameter);
            if (key == null) return;
            using var transaction = context.Connection.CreateWriteTransaction();
            transaction.RemoveHash(key);
            transaction.Commit();
        }

        private static string GetKey(Job job)
        {
            var text = $"{job.Type.FullName}.{job.Method.Name}:{JsonSerializer.Serialize(job.Args)}";
            return "queued-job:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
