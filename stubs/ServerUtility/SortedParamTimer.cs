// Replacement for the maker's ServerUtility library, which can't be had: timers run by the main loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace ServerUtility
{
    /// <summary>
    /// A timer's callback: how many times it ran, ms since its last run (or its start), its id and its param
    /// </summary>
    public delegate void ParamTimerCallback(int times, long elapsed, long nTimerID, object param);

    /// <summary>
    /// Timers sorted by due time, run on the caller's thread by Schedule
    /// </summary>
    public class SortedParamTimer
    {
        private class ParamTimer
        {
            public ParamTimerCallback Callback;
            public int Interval;
            public int Count;
            public object Param;
            public long TimerID;
            public int Times = 0;
            public long LastTime;
        }

        private static SortedParamTimer _instance = new SortedParamTimer();

        private PriorityQueue<ParamTimer, long> _timers = new PriorityQueue<ParamTimer, long>();
        private Stopwatch _clock = Stopwatch.StartNew();
        private long _lastTimerID = 0;

        public static SortedParamTimer GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Runs callback every intervalMs, count times (-1 = for ever)
        /// </summary>
        public void AddTimer(ParamTimerCallback callback, int intervalMs, int count, object param)
        {
            long now = _clock.ElapsedMilliseconds;
            ParamTimer timer = new ParamTimer { Callback = callback, Interval = intervalMs, Count = count, Param = param, TimerID = ++_lastTimerID, LastTime = now };
            _timers.Enqueue(timer, now + intervalMs);
        }

        /// <summary>
        /// Runs each timer whose time has come, earliest first, adding what they throw to exList
        /// </summary>
        public void Schedule(ArrayList exList, Action<string> printMemoryFlux)
        {
            long now = _clock.ElapsedMilliseconds;
            while (_timers.TryPeek(out ParamTimer timer, out long due) && due <= now)
            {
                _timers.Dequeue();
                timer.Times++;
                if (timer.Count < 0 || timer.Times < timer.Count)
                    _timers.Enqueue(timer, now + timer.Interval);
                AsyncQueue.Run(() => timer.Callback(timer.Times, now - timer.LastTime, timer.TimerID, timer.Param), exList, printMemoryFlux, "Timer");
                timer.LastTime = now;
            }
        }
    }
}
