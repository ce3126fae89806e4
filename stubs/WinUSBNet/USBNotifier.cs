// Stand-in for WinUSBNet's device notifier: raises Removal, then Arrival, whenever the simulated looper restarts
// (into its bootloader or back into its main program), on the thread that created the notifier, through that
// thread's SynchronizationContext, as the real one raises them from the window's message loop. Like a 1440, which
// answers the request that restarts it before it leaves the bus, they come a moment after that request.
using System;
using System.Threading;

namespace MadWizard.WinUSBNet
{
    public class USBEvent : EventArgs
    {
    }

    public delegate void USBEventHandler(object sender, USBEvent e);

    public class USBNotifier
    {
        private const int RESTARTDELAY = 1000;

        private readonly SynchronizationContext Context;

        // The pending restart: held here, so that the timer is not collected before it fires.
        private Timer Restart;

        public event USBEventHandler Arrival;
        public event USBEventHandler Removal;

        public USBNotifier(IntPtr windowHandle, string guid)
        {
            Context = SynchronizationContext.Current ?? new SynchronizationContext();

            Looper1440.Listen(this);
        }

        internal void Restarted()
        {
            Restart = new Timer(ignore =>
            {
                Context.Post(state => { USBEventHandler removal = Removal; if (removal != null) removal(this, new USBEvent()); }, null);
                Context.Post(state => { USBEventHandler arrival = Arrival; if (arrival != null) arrival(this, new USBEvent()); }, null);
            }, null, RESTARTDELAY, Timeout.Infinite);
        }
    }
}
