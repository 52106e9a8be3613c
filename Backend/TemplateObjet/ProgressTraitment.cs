using System.Collections.Generic;
using System.Threading;
using NetworkLayer.Utilitaires;
using TemplateObjet.Meth.Standard;

namespace TemplateObjet
{
    /// <summary>
    /// Progress and cancellation of one running job, with its log; cancelling it cancels the jobs
    /// registered under it.
    /// </summary>
    public class ProgressTraitment
    {
        private readonly CancellationTokenSource _Cancel = new CancellationTokenSource();
        private readonly Dictionary<ProgressTraitment, CancellationTokenRegistration> _Children = new Dictionary<ProgressTraitment, CancellationTokenRegistration>();

        public ProgressTraitment(UnifiedTraitment logs, string name = "")
        {
            Logs = logs;
            Name = name;
        }

        public UnifiedTraitment Logs { get; }

        public string Name { get; }

        public ProgressStats Stats { get; } = new ProgressStats();

        public void Register(ProgressTraitment child)
        {
            lock (_Children)
                _Children[child] = _Cancel.Token.Register(child.Cancel);
        }

        public void Unregister(ProgressTraitment child)
        {
            lock (_Children)
                if (_Children.ContainsKey(child))
                {
                    _Children[child].Dispose();
                    _Children.Remove(child);
                }
        }

        public void Cancel()
        {
            _Cancel.Cancel();
        }

        /// <summary>
        /// A token cancelled with the job; it can be asked for as often as needed, from any thread.
        /// </summary>
        public CancellationToken CreateCancelToken()
        {
            return _Cancel.Token;
        }

        public void CancelCheck()
        {
            if (_Cancel.IsCancellationRequested)
                throw new CancelException();
        }

        /// <summary>
        /// Enters the monitor of the object (the caller exits it), waiting as long as needed, but
        /// throws as soon as the job is cancelled.
        /// </summary>
        public void CancelableEnterMonitor(object syncObj)
        {
            while (!Monitor.TryEnter(syncObj, 100))
                CancelCheck();
        }

        /// <summary>
        /// Waits, but throws as soon as the job is cancelled.
        /// </summary>
        public void CancelableSleep(int milliseconds)
        {
            _Cancel.Token.WaitHandle.WaitOne(milliseconds);
            CancelCheck();
        }
    }
}
