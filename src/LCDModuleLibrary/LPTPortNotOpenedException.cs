/*
 * An exception type named for an LPT port not opened; it only forwards the three standard
 * Exception constructors and adds no state.
 */
namespace LCDModuleLibrary
{
    using System;

    public class LPTPortNotOpenedException : Exception
    {
        public LPTPortNotOpenedException()
        {
        }

        public LPTPortNotOpenedException(string message) : base(message)
        {
        }

        public LPTPortNotOpenedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
