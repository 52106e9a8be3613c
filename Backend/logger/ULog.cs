using System;
using System.Globalization;
using System.IO;

namespace logger
{
    /// <summary>
    /// A log stream: dated lines written to its text outputs, or kept in a file. It counts its
    /// entries, errors and warnings. Debug lines are written only in debug mode.
    /// </summary>
    public class ULog
    {
        private readonly TextWriter[] _Outputs;
        private readonly object _Lock = new object();

        public ULog(params TextWriter[] outputs)
        {
            _Outputs = outputs;
        }

        /// <param name="path">the file the log is kept in; null for none</param>
        public ULog(string path)
        {
            _Outputs = new TextWriter[0];
            Path = path;
        }

        public string Path { get; }

        public bool DebugMode { get; set; }

        public int NbEntries { get; private set; }

        public bool HasErrors { get; private set; }

        public bool HasWarning { get; private set; }

        public void Debug(string format, params object[] args)
        {
            if (DebugMode)
                Write("DEBUG", string.Format(format, args));
        }

        internal void Write(string level, string text)
        {
            var line = string.Format("{0} {1,-7} {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), level, text);
            lock (_Lock)
            {
                NbEntries++;
                HasErrors |= level == "ERROR";
                HasWarning |= level == "WARNING";
                foreach (var output in _Outputs)
                {
                    output.WriteLine(line);
                    output.Flush();
                }
                if (Path != null)
                    File.AppendAllText(Path, line + Environment.NewLine);
            }
        }
    }
}
