/*
 * Declares two exception types: one carrying a flag that only this assembly can set, and one built
 * from an existing VBARuntimeException.
 */
using System;

namespace VBARuntime.Runtime
{
    public class VBARuntimeEndException : Exception
    {
        /// <summary>
        /// Starts false from the constructor; because the setter is internal, outside callers can
        /// read it but not change it.
        /// </summary>
        public bool NeedCleanProject { get; internal set; }

        public VBARuntimeEndException()
        {
            NeedCleanProject = false;
        }
    }

    public class VBABreakException : VBARuntimeException
    {
        public VBABreakException(VBARuntimeException baseEx)
            : base(baseEx)
        {

        }
    }
}
