using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Motif
{
    /// <summary>
    /// Hands work to the Revit thread: Revit only takes API calls inside its own callbacks, so each
    /// piece of work is queued and an external event asks Revit to call <see cref="Execute" />.
    /// </summary>
    internal sealed class RevitQueue : IExternalEventHandler, IDisposable
    {
        private readonly ConcurrentQueue<Tuple<Func<UIApplication, object>, TaskCompletionSource<object>>> pending =
                new ConcurrentQueue<Tuple<Func<UIApplication, object>, TaskCompletionSource<object>>>();
        private ExternalEvent externalEvent;

        private RevitQueue() { }

        /// <summary>Must run on the Revit thread, which is where an external event can be made.</summary>
        public static RevitQueue Create()
        {
            var queue = new RevitQueue();
            queue.externalEvent = ExternalEvent.Create(queue);
            return queue;
        }

        /// <returns>A task that completes with the work's result, or faults with what it threw.</returns>
        public Task<object> Run(Func<UIApplication, object> work)
        {
            var done = new TaskCompletionSource<object>();
            pending.Enqueue(Tuple.Create(work, done));
            externalEvent.Raise();
            return done.Task;
        }

        public void Execute(UIApplication app)
        {
            while (pending.TryDequeue(out Tuple<Func<UIApplication, object>, TaskCompletionSource<object>> item))
            {
                try
                {
                    item.Item2.SetResult(item.Item1(app));
                }
                catch (Exception error)
                {
                    item.Item2.SetException(error);
                }
            }
        }

        public string GetName() { return "Motif"; }

        public void Dispose()
        {
            externalEvent?.Dispose();
            externalEvent = null;
        }
    }
}
