/*
 * Blocks the caller until an async delegate finishes by installing a private
 * SynchronizationContext whose queue the caller's own thread drains. RunSync posts the delegate
 * into that queue. Every await inside it that resumes on the current context posts its
 * continuation to the same queue. The delegate's finally then posts a stop marker that ends the
 * loop. After the loop the previous context is restored and any captured exception is rethrown,
 * while items arriving after the stop go to the previous context, or to the thread pool when there
 * was none.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace midafen
{
    /// <summary>
    /// Runs an async delegate to completion on the calling thread. The continuations it posts are
    /// pumped here, so a call from the UI thread does not deadlock.
    /// </summary>
    public static class AsyncHelpers
    {
        public static void RunSync(Func<Task> task)
        {
            // Wraps the delegate so it yields null, letting one generic loop serve both overloads;
            // the null result is discarded.
            RunSync<object>(async () =>
            {
                await task();
                return null;
            });
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            var oldContext = SynchronizationContext.Current;
            var synch = new ExclusiveSynchronizationContext(oldContext);
            SynchronizationContext.SetSynchronizationContext(synch);
            T result = default(T);
            try
            {
                // Posting rather than calling starts the delegate inside the loop on this thread.
                // The callback is async void, so every exception must be caught inside it, and the
                // finally queues the stop marker even when the delegate throws.
                synch.Post(async _ =>
                {
                    try
                    {
                        result = await task();
                    }
                    catch (Exception e)
                    {
                        synch.InnerException = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        synch.EndMessageLoop();
                    }
                }, null);
                // Blocks this thread, running queued items in order, until the stop marker runs;
                // an exception from a queued callback leaves through here.
                synch.BeginMessageLoop();
            }
            finally
            {
                // Restored in finally so an exception escaping a queued callback still leaves the
                // caller's context as it was.
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
            // Rethrown only after the context is restored; ExceptionDispatchInfo keeps the
            // original stack trace.
            synch.InnerException?.Throw();
            return result;
        }

        class ExclusiveSynchronizationContext : SynchronizationContext
        {
            readonly SynchronizationContext _outer;
            /// <summary>
            /// Signalled by Post so an idle loop wakes; a signal set while the loop is between its
            /// empty check and WaitOne stays set, so that wake-up is not lost.
            /// </summary>
            readonly AutoResetEvent _workItemsWaiting = new AutoResetEvent(false);
            readonly Queue<Tuple<SendOrPostCallback, object>> _items = new Queue<Tuple<SendOrPostCallback, object>>();
            /// <summary>
            /// _done is written only by the stop marker, which runs on the loop thread; _closed is
            /// guarded by the lock on _items.
            /// </summary>
            bool _done;
            bool _closed;

            public ExclusiveSynchronizationContext(SynchronizationContext outer)
            {
                _outer = outer;
            }

            public ExceptionDispatchInfo InnerException { get; set; }

            public override void Send(SendOrPostCallback d, object state)
            {
                // A synchronous Send would wait on the thread that is already running the loop, so
                // it is refused.
                throw new NotSupportedException("We cannot send to our same thread");
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (_items)
                {
                    if (!_closed)
                    {
                        _items.Enqueue(Tuple.Create(d, state));
                        _workItemsWaiting.Set();
                        return;
                    }
                }
                // Continuations that come after the loop has ended go to the caller's context.
                Forward(d, state);
            }

            public void EndMessageLoop()
            {
                // Queued rather than set directly, so every item posted before it still runs
                // first: continuations A and B queued before the marker both run, one queued after
                // it is forwarded.
                Post(_ => _done = true, null);
            }

            public void BeginMessageLoop()
            {
                while (!_done)
                {
                    Tuple<SendOrPostCallback, object> item = null;
                    lock (_items)
                    {
                        if (_items.Count > 0)
                        {
                            item = _items.Dequeue();
                        }
                    }
                    if (item != null)
                    {
                        item.Item1(item.Item2);
                    }
                    else
                    {
                        _workItemsWaiting.WaitOne();
                    }
                }
                List<Tuple<SendOrPostCallback, object>> rest;
                lock (_items)
                {
                    // Closing under the same lock as Post means each item either lands in rest
                    // here or takes Post's forwarding branch, so none is dropped.
                    _closed = true;
                    rest = new List<Tuple<SendOrPostCallback, object>>(_items);
                    _items.Clear();
                }
                // Leftover items are forwarded in their queue order.
                foreach (var item in rest)
                {
                    Forward(item.Item1, item.Item2);
                }
            }

            void Forward(SendOrPostCallback d, object state)
            {
                if (_outer != null)
                {
                    _outer.Post(d, state);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(s => d(s), state);
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                // Returning the same instance keeps code that copies the context posting into this
                // one queue.
                return this;
            }
        }
    }
}
