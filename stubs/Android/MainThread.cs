// Part of the Android stand-in: the phone's main (UI) thread, one thread that runs posted work in
// order and brings awaited work back to itself, as Android's main looper does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Thread thread = new Thread(Loop) { IsBackground = true, Name = "main" };

        /// <summary>Exceptions that escaped work on the main thread (a crash on a phone).</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();

        static MainThread() => thread.Start();

        public static bool IsMain => Thread.CurrentThread == thread;

        public static void Post(Action action) => queue.Add(action);

        public static T Invoke<T>(Func<T> work)
        {
            if (IsMain) return work();
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { result.SetResult(work()); }
                catch (Exception e) { result.SetException(e); }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        public static void Invoke(Action work) => Invoke(() => { work(); return true; });

        /// <summary>Waits, checking on the main thread, until the condition holds; false on timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!Invoke(condition))
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e)
                {
                    lock (Errors) Errors.Add(e);
                    Console.Error.WriteLine("[main thread] " + e);
                }
            }
        }

        class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
