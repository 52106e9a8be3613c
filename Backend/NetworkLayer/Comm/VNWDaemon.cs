using System;
using System.Threading;

namespace NetworkLayer.Comm
{
    /// <summary>
    /// A service process: it does its rounds until it is stopped.
    /// </summary>
    public abstract class VNWDaemon
    {
        private readonly ManualResetEvent _Stop = new ManualResetEvent(false);

        /// <summary>
        /// Does a round every period, until Stop.
        /// </summary>
        public void Run(TimeSpan period)
        {
            do
                OnRound();
            while (!_Stop.WaitOne(period));
        }

        public void Stop()
        {
            _Stop.Set();
            OnStop();
        }

        protected virtual void OnStop()
        {
        }

        protected abstract void OnRound();
    }
}
