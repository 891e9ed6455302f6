// Stand-in for Android.OS.Looper: the one main-thread loop of the device, which the host runs.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper : SynchronizationContext
    {
        public static Looper MainLooper { get; } = new Looper();
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        bool _quit;

        public Thread Thread { get; private set; }
        public bool IsCurrentThread => Thread.CurrentThread == Thread;

        /// <summary>Makes the calling thread the main thread.</summary>
        public static void PrepareMainLooper()
        {
            MainLooper.Thread = Thread.CurrentThread;
            SetSynchronizationContext(MainLooper);
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrentThread) { d(state); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                done.Wait();
            }
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the main loop on the main thread until Quit; an exception thrown by posted work ends it, as a crash would.</summary>
        public static void Loop()
        {
            while (!MainLooper._quit) MainLooper._queue.Take()();
            MainLooper._quit = false;
        }

        /// <summary>Runs posted work on the main thread until none arrives for <paramref name="quiet"/>; returns how many ran.</summary>
        public int Pump(TimeSpan quiet)
        {
            int n = 0;
            while (_queue.TryTake(out var a, quiet)) { a(); n++; }
            return n;
        }

        public void Quit() { _queue.Add(() => _quit = true); }
    }
}
