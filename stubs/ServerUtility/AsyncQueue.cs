// Replacement for the maker's ServerUtility library, which can't be had: callbacks handed to the main loop.
using System;
using System.Collections;
using System.Collections.Concurrent;

namespace ServerUtility
{
    /// <summary>
    /// Callbacks that other threads hand to the main loop, run there by Schedule
    /// </summary>
    public class AsyncQueue
    {
        public static readonly AsyncQueue Instance = new AsyncQueue();

        private ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        /// <summary>
        /// Hands a callback to the main loop; any thread may call it
        /// </summary>
        public void Enqueue(Action callback)
        {
            _queue.Enqueue(callback);
        }

        /// <summary>
        /// Runs the queued callbacks on the caller's thread, adding what they throw to exList
        /// </summary>
        public void Schedule(ArrayList exList, Action<string> printMemoryFlux)
        {
            while (_queue.TryDequeue(out Action callback))
                Run(callback, exList, printMemoryFlux, "AsyncQueue");
        }

        /// <summary>
        /// Runs one callback between two printMemoryFlux calls, adding what it throws to exList
        /// </summary>
        internal static void Run(Action callback, ArrayList exList, Action<string> printMemoryFlux, string place)
        {
            printMemoryFlux("Before" + place);
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                exList.Add(ex);
            }
            printMemoryFlux("After" + place);
        }
    }
}
