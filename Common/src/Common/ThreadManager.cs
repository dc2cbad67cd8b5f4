/*
 * Starts named worker threads and gives each one a deadline; one background watcher, started by
 * the first GetThread call, checks every second and ends threads that are past it. Entries live in
 * the shared Threads list under its lock: finished threads are dropped, and overdue ones are
 * removed and then ended outside the lock. A thread is ended through its Abort callback, or with
 * Thread.Abort when none was given. Stop ends everything still registered at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Starts worker threads and ends, through their abort callback, any that outlive their time.
    /// </summary>
    public static class ThreadManager
    {
        class Entry
        {
            public Thread TH;
            public ThreadStart Abort;
            public DateTime EndTime;
        }
        static List<Entry> Threads = new List<Entry>();
        static Thread Watcher = null;

        /// <summary>
        /// Passes no abort callback, so an overdue thread gets Thread.Abort.
        /// </summary>
        public static Thread GetThread(ThreadStart Run, ThreadPriority Priority, int Seconds, bool IsBackground, string Name)
        {
            return GetThread(Run, null, Priority, Seconds, IsBackground, Name);
        }

        public static Thread GetThread(ThreadStart Run, ThreadStart Abort, ThreadPriority Priority, int Seconds, bool IsBackground, string Name)
        {
            Thread TH = new Thread(Run);
            TH.Priority = Priority;
            TH.IsBackground = IsBackground;
            TH.Name = Name;
            lock (Threads)
            {
                // Seconds counts from now; with 0 or less the thread is ended on the watcher's
                // next pass, within about a second.
                Threads.Add(new Entry { TH = TH, Abort = Abort, EndTime = DateTime.Now.AddSeconds(Seconds) });
                if (Watcher == null)
                {
                    Watcher = new Thread(Watch);
                    Watcher.IsBackground = true;
                    Watcher.Start();
                }
            }
            // Registered before it starts, so even a very short thread is tracked and later
            // dropped as finished.
            TH.Start();
            return TH;
        }

        static void Watch()
        {
            while (true)
            {
                Thread.Sleep(1000);
                List<Entry> Late = new List<Entry>();
                lock (Threads)
                {
                    Threads.RemoveAll(E => !E.TH.IsAlive);
                    foreach (Entry E in Threads) if (DateTime.Now > E.EndTime) Late.Add(E);
                    foreach (Entry E in Late) Threads.Remove(E);
                }
                // Called after the lock is released, so a slow callback does not hold up
                // GetThread.
                foreach (Entry E in Late) End(E);
            }
        }

        static void End(Entry E)
        {
            try
            {
                // Errors from the callback or from Thread.Abort are swallowed.
                if (E.Abort != null) E.Abort();
                else E.TH.Abort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ends every thread still running.
        /// </summary>
        public static void Stop()
        {
            List<Entry> All;
            lock (Threads)
            {
                All = new List<Entry>(Threads);
                Threads.Clear();
            }
            // Skips the calling thread, so a managed thread can call Stop without ending itself.
            foreach (Entry E in All) if (E.TH.IsAlive && E.TH != Thread.CurrentThread) End(E);
        }
    }
}
