using System;
using System.Linq;

namespace Launchie.Exceptions
{
    /// <summary>
    /// Exception thrown when the system doesn't have Java installed.
    /// </summary>
    public class MissingJavaException : Exception
    {
        /// <summary>
        /// Message is fixed text, so any message given elsewhere is never shown.
        /// </summary>
        public override string Message
        {
            get
            {
                return "ERROR! Missing Java JRE. Required 1.7 or higher. Please install it from http://www.oracle.com.";
            }
        }
    }
}
