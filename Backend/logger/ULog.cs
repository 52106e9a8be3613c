using System;
using System.Globalization;
using System.IO;

namespace logger
{
    /// <summary>
    /// A log stream: dated lines written to a text output. Debug lines are written only in debug
    /// mode.
    /// </summary>
    public class ULog
    {
        private readonly TextWriter _Output;
        private readonly object _Lock = new object();

        public ULog(TextWriter output)
        {
            _Output = output;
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
                _Output.WriteLine("{0} {1,-7} {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), level, text);
                _Output.Flush();
            }
        }
    }
}
