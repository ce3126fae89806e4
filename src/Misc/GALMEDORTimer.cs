/*
 * Runs a handler after a delay, once or repeatedly, on the synchronization context that was
 * current when the timer was created rather than on the thread-pool thread where
 * System.Timers.Timer raises Elapsed.
 */
using System;
using System.Threading;
using System.Timers;

namespace GALMEDOR.Misc
{
    
    
    public class GALMEDORTimer
    {
        private SynchronizationContext Context;
        private ElapsedEventHandler Handler;
        private System.Timers.Timer Core;

        /// <summary>
        /// Send blocks the timer thread until the handler returns on the captured context; the
        /// handler receives this wrapper as sender.
        /// </summary>
        private void Intermediary(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            Context.Send(new System.Threading.SendOrPostCallback(o =>
            {
                this.Handler(this, e);

            }), null);
        }

        private GALMEDORTimer()
        {

        }

        private GALMEDORTimer(double seconds)
        {
            // Converts seconds to the milliseconds Timer expects: 1.5 becomes 1500.
            Core = new System.Timers.Timer(seconds * 1000);
            Context = SynchronizationContext.Current;
        }

        public static GALMEDORTimer Timer(double seconds, ElapsedEventHandler handler, bool repeats = false)
        {
            if (seconds <= 0 || handler == null)
            {
                return null;
            }

            var result = new GALMEDORTimer(seconds);

            if (result == null)
            {
                return null;
            }

            result.Handler = handler;
            result.Core.Elapsed += result.Intermediary;
            result.Core.AutoReset = repeats;
            result.Core.Enabled = true;

            return result;
        }
    }
}
