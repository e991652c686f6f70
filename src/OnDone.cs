/*
 * Declares OnDone, a void callback type that takes no arguments.
 */
namespace Launchie
{
    public delegate void OnDone();
}
