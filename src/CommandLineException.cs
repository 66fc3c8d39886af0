using System;

namespace Tornetec.Common.Tools
{
    /// <summary>
    /// Thrown by TypelibRegistrar.ParseCommandLine for an argument it cannot accept; Program prints
    /// the message, then the usage text.
    /// </summary>
    public class CommandLineException : Exception
    {
        public CommandLineException( string message )
            : base( message )
        {
        } // CommandLineException
    } // CommandLineException
} // Tornetec.Common.Tools
