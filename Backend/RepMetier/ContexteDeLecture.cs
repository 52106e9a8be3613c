using System;

namespace RepMetier
{
    /// <summary>
    /// One load of a business object; its rows can tell it each time one of them is read.
    /// </summary>
    public class ContexteDeLecture
    {
        public class ContexteDeLectureEventArgs : EventArgs
        {
            internal ContexteDeLectureEventArgs(ContexteDeLecture contexteDeLecture)
            {
                ContexteDeLecture = contexteDeLecture;
            }

            public ContexteDeLecture ContexteDeLecture { get; }
        }

        public event EventHandler EvContexteDeLecture;

        public void OnEvContexteDeLecture()
        {
            EvContexteDeLecture?.Invoke(this, EventArgs.Empty);
        }
    }
}
