using System;
using System.Collections.Generic;
using System.Diagnostics;
using logger;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Nested activity log of a job: Do opens a timed process that Dispose closes, DoStep tells
    /// the current step of the innermost process, and Info, Warning and Error write log lines.
    /// Every line goes to the job's log stream.
    /// </summary>
    public class UnifiedTraitment
    {
        /// <summary>
        /// One open process. Its step text keeps its format, and StepArgs may replace the
        /// arguments from another thread; each change writes the step again.
        /// </summary>
        public class LogProcess : IDisposable
        {
            private readonly UnifiedTraitment _Owner;
            private readonly string _Title;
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
                lock (_Lock)
                    step = _StepFormat == null ? null : string.Format(_StepFormat, _StepArgs ?? new object[0]);
                if (step != null)
                    _Owner._Log.Write("STEP", _Title + " : " + step);
            }

            public void Dispose()
            {
                lock (_Owner._Processes)
                    _Owner._Processes.Remove(this);
                _Owner._Log.Write("END", string.Format("{0} ({1:0.000} s)", _Title, _Watch.Elapsed.TotalSeconds));
            }
        }

        private readonly ULog _Log;
        private readonly List<LogProcess> _Processes = new List<LogProcess>();

        public UnifiedTraitment(ULog log)
        {
            _Log = log;
        }

        public LogProcess Do(string format, params object[] args)
        {
            var title = string.Format(format, args);
            var process = new LogProcess(this, title);
            lock (_Processes)
                _Processes.Add(process);
            _Log.Write("DO", title);
            return process;
        }

        /// <summary>
        /// Like Do, and the title also stays in the log as an information line.
        /// </summary>
        public LogProcess DoAndLog(string format, params object[] args)
        {
            Info(format, args);
            return Do(format, args);
        }

        public void DoStep(string format, params object[] args)
        {
            LogProcess current = null;
            lock (_Processes)
                if (_Processes.Count > 0)
                    current = _Processes[_Processes.Count - 1];
            if (current != null)
                current.SetStep(format, args);
            else
                _Log.Write("STEP", string.Format(format, args));
        }

        public void Info(string format, params object[] args)
        {
            _Log.Write("INFO", string.Format(format, args));
        }

        public void Warning(Exception ex, string format = null, params object[] args)
        {
            _Log.Write("WARNING", (format == null ? "" : string.Format(format, args) + " : ") + ex.Message);
        }

        public void Error(string format, params object[] args)
        {
            _Log.Write("ERROR", string.Format(format, args));
        }
    }
}
