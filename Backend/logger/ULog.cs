using System;
using System.Globalization;
using System.IO;

namespace logger
{
    /// <summary>
    /// A log stream: dated lines written to its text outputs. Debug lines are written only in debug
    /// mode.
    /// </summary>
    public class ULog
    {
        private readonly TextWriter[] _Outputs;
        private readonly object _Lock = new object();

        public ULog(params TextWriter[] outputs)
        {
            _Outputs = outputs;
        }

        public bool DebugMode { get; set; }

        public void Debug(string format, params object[] args)
        {
            if (DebugMode)
                Write("DEBUG", string.Format(format, args));
        }

        internal void Write(string level, string text)
        {
            lock (_Lock)
            {
                foreach (var output in _Outputs)
                {
                    output.WriteLine("{0} {1,-7} {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), level, text);
                    output.Flush();
                }
            }
        }
    }
}
