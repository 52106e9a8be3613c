using System.Windows.Forms;

namespace AvForm
{
    /// <summary>
    /// The windows of the program: its main window owns the message boxes of the others.
    /// </summary>
    public class WindowsManager
    {
        private static readonly WindowsManager _Manager = new WindowsManager();

        /// <summary>
        /// The program's one manager.
        /// </summary>
        public static WindowsManager Manager => _Manager;

        /// <summary>
        /// The program's main window, registered by the program when it opens it; null before.
        /// </summary>
        public Form MainWindow { get; set; }
    }
}
