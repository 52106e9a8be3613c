using System.Collections.Generic;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// The settings the plugins offer, by key.
    /// </summary>
    public class ParamsSet
    {
        private readonly Dictionary<string, Param> _Params = new Dictionary<string, Param>();

        public void AddParam(Param param)
        {
            _Params[param.Key] = param;
        }
    }
}
