/*
 * Reports one open process of its owner: each step change writes a STEP line "title : step", and
 * Dispose writes an END line with the elapsed seconds. The step format and its arguments are read
 * and replaced under one lock. So SetStep and the StepArgs setter can run on different threads
 * without a step being formatted from a format and arguments that do not belong together.
 * Formatting happens inside the lock and the owner's Write outside it. Dispose takes the owner's
 * process collection as its lock before removing itself.
 */
using System;
using System.Diagnostics;
using NetworkLayer.Utilitaires;

namespace logger
{
    /// <summary>
    /// One open process. Its step text keeps its format, and StepArgs may replace the
    /// arguments from another thread; each change writes the step again.
    /// </summary>
    public class LogProcess : IDisposable
    {
        private readonly UnifiedTraitment _Owner;
        private readonly string _Title;
        /// <summary>
        /// Started at construction, so the END line counts from the moment the process was opened.
        /// </summary>
        private readonly Stopwatch _Watch = Stopwatch.StartNew();
        private readonly object _Lock = new object();
        private string _StepFormat;
        private object[] _StepArgs;

        internal LogProcess(UnifiedTraitment owner, string title)
        {
            _Owner = owner;
            _Title = title;
        }

        public object[] StepArgs
        {
            get
            {
                lock (_Lock)
                    return _StepArgs;
            }
            set
            {
                lock (_Lock)
                    _StepArgs = value;
                // Replacing only the arguments writes the step again with the format already set;
                // before any SetStep the format is null and nothing is written.
                WriteStep();
            }
        }

        internal void SetStep(string format, object[] args)
        {
            lock (_Lock)
            {
                _StepFormat = format;
                _StepArgs = args;
            }
            WriteStep();
        }

        private void WriteStep()
        {
            string step;
            // Null arguments format as an empty array, so a format without placeholders still
            // writes.
            lock (_Lock)
                step = _StepFormat == null ? null : string.Format(_StepFormat, _StepArgs ?? new object[0]);
            if (step != null)
                _Owner.Write("STEP", _Title + " : " + step);
        }

        public void Dispose()
        {
            lock (_Owner._Processes)
                _Owner._Processes.Remove(this);
            // Elapsed time uses three decimals, e.g. 1.23456 s prints as "1.235 s".
            _Owner.Write("END", string.Format("{0} ({1:0.000} s)", _Title, _Watch.Elapsed.TotalSeconds));
        }
    }
}
