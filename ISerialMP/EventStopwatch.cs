/*
 * Raises Elapsed once Timeout milliseconds pass without another Restart. The first Restart on an
 * idle stopwatch starts a background poll that checks every 10 ms. Later Restarts only reset the
 * elapsed time under sw_lock, which the poll also takes. Stop resets the stopwatch, so the poll
 * ends without raising the event.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ISerialMP
{
    public class EventStopwatch
    {
        public event EventHandler? Elapsed;

        protected void OnElapsed(EventArgs args) => Elapsed?.Invoke(this, args);
        private Stopwatch sw = new();
        public int Timeout { get; set; } = 100;
        private object sw_lock = new();
        public EventStopwatch() { }
        public EventStopwatch(int tout) => Timeout = tout;
        public void Restart(int tout)
        {
            lock (sw_lock)
            {
                Timeout = tout;
                if (!sw.IsRunning)
                    checkSW();
                sw.Restart();
            }
        }
        public void Stop() => sw.Reset();
        protected async void checkSW()
        {
            sw.Restart();
            await Task.Run(() =>
            {
                long elapsed = 0;
                bool running = false;
                do
                {
                    lock (sw_lock)
                    {
                        elapsed = sw.ElapsedMilliseconds;
                        running = sw.IsRunning;
                    }
                    Thread.Sleep(10);
                } while (elapsed < Timeout && running);
                lock (sw_lock)
                {
                    if (sw.IsRunning && sw.ElapsedMilliseconds < Timeout) { checkSW(); return; } // restarted since the last poll: keep polling
                    // If the stopwatch is still running here, Timeout passed with no Stop, so the
                    // event fires. Stopping it afterwards lets the next Restart launch a new poll.
                    if (sw.IsRunning) OnElapsed(EventArgs.Empty);
                    sw.Stop();
                }
            });
        }
    }
}
