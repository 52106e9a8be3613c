using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// The instructions of one replication job, applied in order.
    /// </summary>
    public class Instructions : List<Instruction>
    {
    }
}
