using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        private readonly List<Usage> _Used = new List<Usage>();

        public UnifiedTraitment(ULog log, string logFolder = null)
        {
            _Log = log;
            LogFolder = logFolder;
        }

        /// <summary>
        /// Where the logs opened to be kept go; none keeps them in memory.
        /// </summary>
        public string LogFolder { get; }

        /// <summary>
        /// A new log for a piece of work, kept in a file of the log folder when asked.
        /// </summary>
        public ULog OpenLog(string name, ULog parent, bool debugMode, bool keep)
        {
            string path = null;
            if (keep && LogFolder != null)
            {
                Directory.CreateDirectory(LogFolder);
                foreach (var c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                path = Path.Combine(LogFolder, string.Format("{0}-{1:yyyyMMdd-HHmmss}.log", name, DateTime.Now));
            }
            return new ULog(path) { DebugMode = debugMode };
        }

        /// <summary>
        /// Lines go to the log too, or to it alone when exclusive, until the result is disposed.
        /// </summary>
        internal IDisposable Use(ULog log, bool exclusive)
        {
            var usage = new Usage(this, log, exclusive);
            lock (_Used)
                _Used.Add(usage);
            return usage;
        }

        private sealed class Usage : IDisposable
        {
            private readonly UnifiedTraitment _Owner;

            internal Usage(UnifiedTraitment owner, ULog log, bool exclusive)
            {
                _Owner = owner;
                Log = log;
                Exclusive = exclusive;
            }

            internal ULog Log { get; }

            internal bool Exclusive { get; }

            public void Dispose()
            {
                lock (_Owner._Used)
                    _Owner._Used.Remove(this);
            }
        }

        /// <summary>
        /// Writes a line to the log, unless a log in exclusive use takes it, and to the logs in use.
        /// </summary>
        internal void Write(string level, string text)
        {
            Usage[] used;
            lock (_Used)
                used = _Used.ToArray();
            if (!used.Any(u => u.Exclusive))
                _Log.Write(level, text);
            foreach (var usage in used)
                usage.Log.Write(level, text);
        }

        public LogProcess Do(string format, params object[] args)
        {
            var title = string.Format(format, args);
            var process = new LogProcess(this, title);
            lock (_Processes)
                _Processes.Add(process);
            Write("DO", title);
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
                Write("STEP", string.Format(format, args));
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public void Warning(string format, params object[] args)
        {
            Write("WARNING", string.Format(format, args));
        }

        public void Warning(Exception ex, string format = null, params object[] args)
        {
            Write("WARNING", (format == null ? "" : string.Format(format, args) + " : ") + ex.Message);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public void Error(Exception ex, string format, params object[] args)
        {
            Write("ERROR", FormatException(ex, args.Length == 0 ? format : string.Format(format, args)));
        }

        /// <summary>
        /// The exception as a text for a report: the context, then each message down to the first
        /// cause.
        /// </summary>
        public string FormatException(Exception ex, string context)
        {
            var text = new System.Text.StringBuilder(context);
            for (var e = ex; e != null; e = e.InnerException)
                text.Append(" : ").Append(e.Message);
            return text.ToString();
        }
    }
}
