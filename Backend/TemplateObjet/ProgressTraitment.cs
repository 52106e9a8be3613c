using System.Threading;
using NetworkLayer.Utilitaires;
using TemplateObjet.Meth.Standard;

namespace TemplateObjet
{
    /// <summary>
    /// Progress and cancellation of one running job, with its log.
    /// </summary>
    public class ProgressTraitment
    {
        private readonly CancellationTokenSource _Cancel = new CancellationTokenSource();

        public ProgressTraitment(UnifiedTraitment logs)
        {
            Logs = logs;
        }

        public UnifiedTraitment Logs { get; }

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
        /// Waits, but throws as soon as the job is cancelled.
        /// </summary>
        public void CancelableSleep(int milliseconds)
        {
            _Cancel.Token.WaitHandle.WaitOne(milliseconds);
            CancelCheck();
        }
    }
}
