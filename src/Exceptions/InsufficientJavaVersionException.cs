using System;
using System.Linq;

namespace Launchie.Exceptions
{
    /// <summary>
    /// Exception thrown when the system doesn't have sufficient Java installed to run the launcher
    /// </summary>
    public class InsufficientJavaVersionException : Exception
    {
        /// <summary>
        /// Message is fixed text, so any message given elsewhere is never shown; the required
        /// minimum is 1.7.
        /// </summary>
        public override string Message
        {
            get
            {
                return "ERROR! Insufficient Java JRE version. Required 1.7 or higher. Please install it from http://www.oracle.com.";
            }
        }
    }
}
