using System.Collections.Generic;
using RepCommon;

namespace RepMetier
{
    /// <summary>
    /// What a row may do with each of its columns; RW unless forced.
    /// </summary>
    public class Comportement
    {
        private readonly Dictionary<string, TypeRW> _Modes = new Dictionary<string, TypeRW>();
        private TypeRW _Default = TypeRW.RW;

        public void Force(TypeRW mode, params string[] columns)
        {
            foreach (var column in columns)
                _Modes[column] = mode;
        }

        public void ForceAll(TypeRW mode)
        {
            _Modes.Clear();
            _Default = mode;
        }

        internal TypeRW Mode(string column)
        {
            TypeRW mode;
            return _Modes.TryGetValue(column, out mode) ? mode : _Default;
        }
    }
}
