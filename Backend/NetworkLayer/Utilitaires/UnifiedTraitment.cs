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
        internal readonly ULog _Log;
        internal readonly List<LogProcess> _Processes = new List<LogProcess>();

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

        public void Warning(string format, params object[] args)
        {
            _Log.Write("WARNING", string.Format(format, args));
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
