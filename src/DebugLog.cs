using System;

namespace Sentrion.Tools
{
    /// <summary>
    /// Writes one line for each message, its level first, to standard error.
    /// </summary>
    public static class DebugLog
    {
        public static void Debug( string format, params object[] args )
        {
            Console.Error.WriteLine( "DEBUG " + string.Format( format, args ) );
        }

        public static void Error( string format, params object[] args )
        {
            Console.Error.WriteLine( "ERROR " + string.Format( format, args ) );
        }
    }
}
