/*
 * Declares OnError, a void callback type that receives one Exception.
 */
namespace Launchie
{
    using System;

    public delegate void OnError(Exception ex);
}
