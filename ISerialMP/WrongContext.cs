/*
 * SynchronizationContext whose Post, Send and Wait overrides only forward to the base: Post queues
 * the callback on the thread pool and Send runs it on the calling thread.
 */
using System.Threading;

namespace ISerialMP
{
    public class WrongContext : SynchronizationContext
    {
        private string message;

        public WrongContext(string message_ = "No sender")
        {
            this.message = message_;
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            base.Post(d, state);
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            base.Send(d, state);
        }

        public override int Wait(nint[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            return base.Wait(waitHandles, waitAll, millisecondsTimeout);
        }
    }
}
