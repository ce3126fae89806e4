using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GALMEDOR;
using MadWizard.WinUSBNet;
using Xunit;

namespace WELVIRIO.Tests
{
    // Joins WELVIRIO to the simulated looper as WELVIRIO.Initialize, MainWindow and the notifier's Arrival do,
    // without the window that can't be made here: one main thread, the delegate, the notifier and a first Plugged.
    static class Connection
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        // The looper's stage at each Unplugged and Plugged, and each status, in the order they came.
        public static readonly BlockingCollection<GALMEDORStage> Stages = new BlockingCollection<GALMEDORStage>();
        public static readonly BlockingCollection<Dictionary<string, object>> Statuses = new BlockingCollection<Dictionary<string, object>>();

        // The main thread that WELVIRIO sends and posts to.
        public static MainThread Main;

        // Joined once the type is initialised: the main thread's callbacks read the fields above.
        static readonly Lazy<GALMEDOR.WELVIRIO> Joined = new Lazy<GALMEDOR.WELVIRIO>(Join);

        public static GALMEDOR.WELVIRIO Looper { get { return Joined.Value; } }

        static GALMEDOR.WELVIRIO Join()
        {
            var looper = GALMEDOR.WELVIRIO.Looper;
            var type = typeof(GALMEDOR.WELVIRIO);
            var context = new MainThread();
            Main = context;

            type.GetField("MainThreadContext", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, context);
            type.GetField("Delegate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(looper, new WELVIRIODelegate(
                connected => { Stages.Add(connected.Stage); GALMEDOR.WELVIRIO.Refresh(); },
                () => Stages.Add(looper.Stage),
                status => Statuses.Add(status),
                version => { }));

            var plugged = Handler(looper, "Plugged");
            context.Send(state =>
            {
                var notifier = new USBNotifier(IntPtr.Zero, null);
                notifier.Arrival += plugged;
                notifier.Removal += Handler(looper, "Unplugged");
                plugged(notifier, new USBEvent());
            }, null);

            Assert.Equal(GALMEDORStage.Main1440, Next(Stages));
            return looper;
        }

        static USBEventHandler Handler(GALMEDOR.WELVIRIO looper, string name)
        {
            return (USBEventHandler)Delegate.CreateDelegate(typeof(USBEventHandler), looper,
                typeof(GALMEDOR.WELVIRIO).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance));
        }

        public static T Next<T>(BlockingCollection<T> events)
        {
            T item;
            Assert.True(events.TryTake(out item, Timeout));
            return item;
        }

        public static T Wait<T>(TaskCompletionSource<T> completion)
        {
            Assert.True(completion.Task.Wait(Timeout));
            return completion.Task.Result;
        }

        // The loops of the first status that a Refresh brings after what came before it.
        public static Dictionary<int, object> Loops()
        {
            Dictionary<string, object> stale;
            while (Statuses.TryTake(out stale)) { }

            GALMEDOR.WELVIRIO.Refresh();
            return (Dictionary<int, object>)Next(Statuses)["loops"];
        }

        // The window's dispatcher, as WELVIRIO uses it: one thread that runs what is posted or sent to it in order,
        // and what it sends to itself at once.
        internal class MainThread : SynchronizationContext
        {
            readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            readonly Thread Thread;

            // What is posted or sent to it and not yet begun.
            public int Pending { get { return Queue.Count; } }

            public MainThread()
            {
                Thread = new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (var action in Queue.GetConsumingEnumerable()) action();
                }) { IsBackground = true };
                Thread.Start();
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                Queue.Add(() => callback(state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                if (System.Threading.Thread.CurrentThread == Thread)
                {
                    callback(state);
                    return;
                }

                using (var done = new ManualResetEventSlim())
                {
                    Queue.Add(() => { try { callback(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }
        }
    }
}
