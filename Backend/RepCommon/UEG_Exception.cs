/*
 * Carries an application error with a numeric code; the UPCError constructor also builds the
 * message by translating a text chosen from that code.
 */
using System;

namespace RepCommon
{
    /// <summary>
    /// Application error with a numeric code.
    /// </summary>
    public class UEG_Exception : Exception
    {
        public UEG_Exception(int code, string message)
            : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Only CronTabNotAllowed gets the licence text; any other UPCError gets the
        /// inconsistent-data text. Code keeps the enum value, e.g. 0x01000002.
        /// </summary>
        public UEG_Exception(UPCError code)
            : base(LoadResources.LoadPack.Translate(code == UPCError.CronTabNotAllowed ? "L'exécution de cette tâche n'est pas permise par la licence ou les droits" : "Données de réplication incohérentes"))
        {
            Code = (int)code;
        }

        public int Code { get; }
    }
}
