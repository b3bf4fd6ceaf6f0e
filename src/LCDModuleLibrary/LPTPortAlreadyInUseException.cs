/*
 * An exception type named for an LPT port already in use; it only forwards the three standard
 * Exception constructors and adds no state.
 */
namespace LCDModuleLibrary
{
    using System;

    public class LPTPortAlreadyInUseException : Exception
    {
        public LPTPortAlreadyInUseException()
        {
        }

        public LPTPortAlreadyInUseException(string message) : base(message)
        {
        }

        public LPTPortAlreadyInUseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
