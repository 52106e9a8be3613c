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

        public int Code { get; }
    }
}
